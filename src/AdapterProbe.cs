using System.Net.NetworkInformation;

namespace TorriTec.Launcher
{
    /// <summary>One network adapter as SummarizeAdapters reads it.</summary>
    internal sealed class AdapterProbe
    {
        internal NetworkInterfaceType Type;
        internal byte[] Mac;
        internal string Description;
    }
}
