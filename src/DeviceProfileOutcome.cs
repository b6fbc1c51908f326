/*
 * Sums up one device-profile step as a single key=value log line: result, error, HTTP status and
 * elapsed time, plus the virtual-machine and adapter facts once collected fields are attached.
 */
using System.Globalization;

namespace TorriTec.Launcher
{
    internal sealed class DeviceProfileOutcome
    {
        internal string Result;
        internal string Error;
        internal int HttpStatus;
        internal long ElapsedMilliseconds;
        private DeviceProfileFields _fields;

        /// <summary>
        /// Sets only Result and Error; HttpStatus and ElapsedMilliseconds stay 0 in the log line.
        /// </summary>
        internal static DeviceProfileOutcome Failed(string result, string error)
        {
            return new DeviceProfileOutcome { Result = result, Error = error };
        }

        /// <summary>
        /// Keeps the collected fields, so the log line can show what the step saw.
        /// </summary>
        internal DeviceProfileOutcome With(DeviceProfileFields fields)
        {
            _fields = fields;
            // Returns the same instance, so a call can chain as Failed(...).With(fields).
            return this;
        }

        internal string LogText()
        {
            // For example: "result=ok error=- status=200 elapsed_ms=412", followed by "
            // virtual_machine=0 adapters=3 physical_adapters=1" when fields are kept. A null error
            // prints as a dash.
            string text = string.Format(CultureInfo.InvariantCulture, "result={0} error={1} status={2} elapsed_ms={3}",
                Result, Error ?? "-", HttpStatus, ElapsedMilliseconds);
            if (_fields != null)
            {
                text += string.Format(CultureInfo.InvariantCulture, " virtual_machine={0} adapters={1} physical_adapters={2}",
                    _fields.VirtualMachine ? 1 : 0, _fields.NetworkAdapterCount, _fields.PhysicalAdapterCount);
            }
            return text;
        }
    }
}
