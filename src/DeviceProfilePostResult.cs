/*
 * The outcome of one device-profile post: a result word, the HTTP status, an error text, and
 * whether the reply was JSON.
 */
namespace TorriTec.Launcher
{
    internal sealed class DeviceProfilePostResult
    {
        internal string Result;
        internal int StatusCode;
        internal string Error;
        internal bool IsJsonResponse;

        /// <summary>
        /// Shorthand for a reply that is not JSON, with IsJsonResponse false.
        /// </summary>
        internal static DeviceProfilePostResult Of(string result, int status, string error)
        {
            return Of(result, status, error, false);
        }

        internal static DeviceProfilePostResult Of(string result, int status, string error, bool json)
        {
            return new DeviceProfilePostResult { Result = result, StatusCode = status, Error = error, IsJsonResponse = json };
        }
    }
}
