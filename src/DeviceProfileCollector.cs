/*
 * Gathers the machine, launcher and game facts for the device profile from the registry, the
 * firmware SMBIOS table, network adapters, the Win32 memory status and file hashes. Collect reads
 * each source through a helper that catches failures and returns null, so one unreadable value
 * leaves one null field instead of aborting. Only a missing machine GUID stops it, with
 * DeviceProfileSkipException. The machine GUID with the SMBIOS UUID, the install GUID, and the MAC
 * set reach the fields only through DeviceProfile's DeviceFingerprint, InstallationIdHmac and
 * MacSetHmac.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace TorriTec.Launcher
{
    /// <summary>
    /// Reads the device profile fields of this machine, the launcher and the installed game.
    /// </summary>
    internal static class DeviceProfileCollector
    {
        /// <summary>'RSMB', the raw SMBIOS table provider.</summary>
        private const uint RawSmbiosProvider = 0x52534D42;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[] buffer, uint size);

        /// <summary>
        /// A class rather than a struct, so passing it [In, Out] lets the call write the totals
        /// back into this object. The field order must match the Win32 MEMORYSTATUSEX layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private sealed class MemoryStatusEx
        {
            /// <summary>
            /// The call needs Length set to the structure size before it runs: two uints plus seven
            /// ulongs, 8 + 56 = 64 bytes.
            /// </summary>
            internal uint Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
            internal uint MemoryLoad;
            internal ulong TotalPhysical;
            internal ulong AvailablePhysical;
            internal ulong TotalPageFile;
            internal ulong AvailablePageFile;
            internal ulong TotalVirtual;
            internal ulong AvailableVirtual;
            internal ulong AvailableExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx status);

        /// <summary>
        /// Throws DeviceProfileSkipException when the machine has no GUID. Any other value that
        /// cannot be read stays null.
        /// </summary>
        internal static DeviceProfileFields Collect(string gameRoot, string dataDirectory, string launcherPath)
        {
            string machineGuid = RegistryText(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            if (string.IsNullOrEmpty(machineGuid))
                throw new DeviceProfileSkipException("no-machine-guid");

            // Starts as an empty string rather than null, so DeviceFingerprint still gets a
            // non-null second input when no firmware table could be read; manufacturer and product
            // stay null in that case.
            string smbiosUuid = "";
            string manufacturer = null;
            string product = null;
            byte[] smbios = SmbiosTable();
            if (smbios != null)
                DeviceProfile.ParseSmbiosSystem(smbios, out smbiosUuid, out manufacturer, out product);

            string installState;
            string installGuid = DeviceProfile.LoadOrCreateInstallGuid(dataDirectory, out installState);
            // Every interface the OS lists, loopback included, goes to SummarizeAdapters, which
            // produces the counts, the MAC set and the virtual-machine OUI flag used below.
            AdapterSummary adapters = DeviceProfile.SummarizeAdapters(Adapters());

            DeviceProfileFields fields = new DeviceProfileFields();
            fields.DeviceFingerprint = DeviceProfile.DeviceFingerprint(machineGuid, smbiosUuid);
            fields.InstallationIdHmac = DeviceProfile.InstallationIdHmac(installGuid);
            fields.MacSetHmac = DeviceProfile.MacSetHmac(adapters.Macs);
            fields.NetworkAdapterCount = adapters.NetworkAdapterCount;
            fields.PhysicalAdapterCount = adapters.PhysicalAdapterCount;
            // Either signal marks a virtual machine: an adapter OUI flagged by SummarizeAdapters,
            // or an SMBIOS manufacturer and product that IsVirtualMachineVendor accepts.
            fields.VirtualMachine = adapters.VirtualMachineOui
                || DeviceProfile.IsVirtualMachineVendor(manufacturer, product);
            const string windows = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            fields.OsEdition = RegistryText(windows, "EditionID");
            fields.OsVersion = RegistryText(windows, "DisplayVersion");
            fields.OsBuild = RegistryText(windows, "CurrentBuildNumber");
            // OSArchitecture describes the OS, not this process, so a 32-bit launcher on 64-bit
            // Windows still reports "x64" here.
            fields.OsArch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            const string processor = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
            fields.CpuVendor = RegistryText(processor, "VendorIdentifier");
            fields.CpuModel = RegistryText(processor, "ProcessorNameString");
            // Under WOW64 a 32-bit process sees PROCESSOR_ARCHITECTURE as x86, so CpuArch can
            // differ from OsArch on the same machine.
            fields.CpuArch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            fields.CpuLogicalCores = Environment.ProcessorCount;
            fields.MemoryBytes = TotalMemory();
            // InstalledUICulture is the language of the installed OS and CurrentUICulture is the
            // one this thread uses, so the two can differ.
            fields.SystemLocale = CultureInfo.InstalledUICulture.Name;
            fields.UiLanguage = CultureInfo.CurrentUICulture.Name;
            fields.TimezoneId = TimeZoneInfo.Local.Id;
            // The running launcher assembly's four-part version, for example 1.2.0.0.
            fields.LauncherVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            fields.LauncherBuildSha256 = FileSha256(launcherPath);
            // With no game root, all three game hashes and the client version are null; a missing
            // file also gives null, through FileSha256 and the File.Exists test.
            string client = gameRoot == null ? null : Path.Combine(gameRoot, "client.exe");
            fields.ClientExecutableSha256 = FileSha256(client);
            fields.ClientManifestSha256 = FileSha256(gameRoot == null ? null : Path.Combine(gameRoot, "manifest.json"));
            // FileVersion can itself be null when the executable has no version resource.
            fields.ClientVersion = client != null && File.Exists(client)
                ? FileVersionInfo.GetVersionInfo(client).FileVersion : null;
            return fields;
        }

        /// <summary>
        /// Opens a key under HKEY_LOCAL_MACHINE and converts the value to text with the invariant
        /// culture, so a DWORD becomes its decimal digits. A missing key, a missing value, or any
        /// exception such as denied access gives null.
        /// </summary>
        private static string RegistryText(string path, string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    object value = key == null ? null : key.GetValue(name);
                    return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Null where the firmware table cannot be read, as on a system without the call.
        /// </summary>
        private static byte[] SmbiosTable()
        {
            try
            {
                // Called twice: with a null buffer and size 0 the call returns the size it needs,
                // and a second call fills a buffer of that size; 0 on the first call means no
                // table.
                uint size = GetSystemFirmwareTable(RawSmbiosProvider, 0, null, 0);
                if (size == 0)
                    return null;
                byte[] table = new byte[size];
                // The second call must report the same size. Any other count, including 0 for a
                // failed call, gives null rather than a partial table.
                return GetSystemFirmwareTable(RawSmbiosProvider, 0, table, size) == size ? table : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Null when the call reports failure or throws, for example where kernel32 lacks the entry
        /// point.
        /// </summary>
        private static long? TotalMemory()
        {
            try
            {
                MemoryStatusEx status = new MemoryStatusEx();
                // TotalPhysical is a ulong cast to long; for 16 GiB it is 17,179,869,184, far
                // below long's limit.
                return GlobalMemoryStatusEx(status) ? (long?)status.TotalPhysical : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// No filtering is done here. Each interface's type, raw MAC bytes (empty for one without
        /// an address, such as loopback) and description are passed on as they are.
        /// </summary>
        private static List<AdapterProbe> Adapters()
        {
            List<AdapterProbe> adapters = new List<AdapterProbe>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                adapters.Add(new AdapterProbe
                {
                    Type = adapter.NetworkInterfaceType,
                    Mac = adapter.GetPhysicalAddress().GetAddressBytes(),
                    Description = adapter.Description
                });
            }
            return adapters;
        }

        /// <summary>
        /// A null or empty path, or a file that does not exist, gives null; otherwise the SHA-256
        /// of the whole file goes through DeviceProfile.Hex. A file that exists but cannot be
        /// opened still throws, unlike the other readers here.
        /// </summary>
        private static string FileSha256(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return DeviceProfile.Hex(sha.ComputeHash(stream));
        }
    }
}
