/*
 * Data-contract shape of the server's JSON reply to a profile post; members absent from the JSON
 * stay null.
 */
using System.Runtime.Serialization;

namespace TorriTec.Launcher
{
    [DataContract]
    internal sealed class DeviceProfileReply
    {
        [DataMember(Name = "state")] public string State;
        [DataMember(Name = "device_key_id")] public string DeviceKeyId;
        [DataMember(Name = "error")] public string Error;
    }
}
