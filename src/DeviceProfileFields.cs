namespace TorriTec.Launcher
{
    /// <summary>
    /// What the collector read of the machine and the game, as the body and the signed message take
    /// it.
    /// </summary>
    internal sealed class DeviceProfileFields
    {
        internal string DeviceFingerprint;
        internal string InstallationIdHmac;
        internal string MacSetHmac;
        internal int NetworkAdapterCount;
        internal int PhysicalAdapterCount;
        internal bool VirtualMachine;
        internal string OsEdition;
        internal string OsVersion;
        internal string OsBuild;
        internal string OsArch;
        internal string CpuVendor;
        internal string CpuModel;
        internal string CpuArch;
        internal int? CpuLogicalCores;
        internal long? MemoryBytes;
        internal string SystemLocale;
        internal string UiLanguage;
        internal string TimezoneId;
        internal string LauncherVersion;
        internal string LauncherBuildSha256;
        internal string ClientExecutableSha256;
        internal string ClientManifestSha256;
        internal string ClientVersion;
        internal long IssuedAt;
    }
}
