using System;

namespace TorriTec.Launcher
{
    /// <summary>
    /// The device profile API has banned this device key: the game must not start.
    /// </summary>
    internal sealed class LauncherBannedException : Exception
    {
        internal LauncherBannedException() : base("This device is banned; the game will not start.")
        {
        }
    }
}
