/*
 * Reports whether any network interface is up, which does not prove that the internet is
 * reachable.
 */
using System.Net.NetworkInformation;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class NetworkUtils
    {
        public static bool InternetConnectionAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }
    }
}
