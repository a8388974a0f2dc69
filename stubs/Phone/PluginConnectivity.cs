// Stands in for the NuGet package Xam.Plugin.Connectivity (namespace Plugin.Connectivity): the
// machine is connected, and a host is reachable when a TCP connection to it opens in time.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();
    }

    public sealed class ConnectivityImplementation
    {
        public bool IsConnected => true;

        /// <summary>
        /// Opens a TCP connection to host within msTimeout milliseconds. An http:// or https://
        /// prefix and any path are dropped; a ":port" in host is used instead of port.
        /// </summary>
        public async Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000)
        {
            foreach (var scheme in new[] { "http://", "https://" })
            {
                if (host.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                {
                    host = host.Substring(scheme.Length);
                }
            }
            var slash = host.IndexOf('/');
            if (slash >= 0)
            {
                host = host.Substring(0, slash);
            }
            var colon = host.LastIndexOf(':');
            if (colon >= 0 && int.TryParse(host.Substring(colon + 1), out var ownPort))
            {
                port = ownPort;
                host = host.Substring(0, colon);
            }

            using (var client = new TcpClient())
            {
                var connect = client.ConnectAsync(host, port);
                if (await Task.WhenAny(connect, Task.Delay(msTimeout)) != connect)
                {
                    return false;
                }
                try
                {
                    await connect;
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }
    }
}
