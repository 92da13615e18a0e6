using System;

namespace fenvelin
{
    /// <summary>
    /// A job needs a newer simulator than this client has. The worker exits with code 1, and the
    /// driver then updates and starts it again.
    /// </summary>
    public class SimUpgradeException : Exception
    {
        public int Version { get; private set; }

        public SimUpgradeException(int version)
            : base($"Simulator version {version} is required.")
        {
            Version = version;
        }
    }
}
