/*
 * Holds one summary of the network adapters: two adapter counts, the distinct MAC list and a
 * virtual-machine OUI flag.
 */
using System.Collections.Generic;

namespace TorriTec.Launcher
{
    internal sealed class AdapterSummary
    {
        internal int NetworkAdapterCount;
        internal int PhysicalAdapterCount;
        /// <summary>Distinct burned-in MACs, 12 lowercase hex digits each.</summary>
        internal readonly List<string> Macs = new List<string>();
        internal bool VirtualMachineOui;
    }
}
