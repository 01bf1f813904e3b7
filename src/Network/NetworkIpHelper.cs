/*
 * Collects the IPv4 addresses of this machine's network interfaces that are up, leaves out
 * loopback, and joins them into one line of text.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace AlreTix
{
    internal static class NetworkIpHelper
    {
        // This machine's IPv4 addresses, for the host to tell the other players where to connect.
        public static string GetAllIPv4Text()
        {
            List<string> addresses = new List<string>();
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

            for (int i = 0; i < interfaces.Length; i++)
            {
                // Interfaces that are down or otherwise not up are skipped, even if they still
                // hold an address.
                if (interfaces[i].OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation info in interfaces[i].GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(info.Address))
                    {
                        addresses.Add(info.Address.ToString());
                    }
                }
            }

            // Two addresses give "a, b" in the order found, and none gives "n/a" rather than an
            // empty string.
            return addresses.Count == 0 ? "n/a" : string.Join(", ", addresses.ToArray());
        }
    }
}
