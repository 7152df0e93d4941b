using System.Net.NetworkInformation;

namespace TalleRia.Helpers
{
    /// <summary>
    /// Tells whether a network connection is up, from the local interfaces alone; no outside
    /// address is called.
    /// </summary>
    public static class ConnectivityGuard
    {
        private static readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(5);

        public static bool IsInternetAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Returns at once when the network is up. Otherwise it calls onDisconnected, checks again
        /// every few seconds until the network is back, then calls onReconnected.
        /// </summary>
        public static void WaitUntilInternetAvailable(Action onDisconnected, Action onReconnected)
        {
            if (IsInternetAvailable())
            {
                return;
            }

            onDisconnected();
            while (!IsInternetAvailable())
            {
                Thread.Sleep(_checkInterval);
            }
            onReconnected();
        }
    }
}
