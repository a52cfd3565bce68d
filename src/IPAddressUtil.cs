/*
 * Answers the main window's questions about this machine's network adapters: which IPv4
 * addresses can be used for a search, which subnet mask belongs to such an address, and whether a
 * device's address lies in the same network as the adapter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZenroTix
{
    public static class IPAddressUtil
    {
        /// <summary>
        /// The IPv4 addresses of every adapter that is up, loopback adapters left out.
        /// </summary>
        public static string[] ReturnAllValidIPAddresses()
        {
            List<string> addresses = new List<string>();
            foreach (UnicastIPAddressInformation info in GetIPv4Addresses())
            {
                addresses.Add(info.Address.ToString());
            }
            return addresses.ToArray();
        }

        /// <summary>
        /// The subnet mask of the adapter that holds strIPAddress, or an empty string when no
        /// adapter holds it.
        /// </summary>
        public static string SubnetForIP(string strIPAddress)
        {
            foreach (UnicastIPAddressInformation info in GetIPv4Addresses())
            {
                if (info.Address.ToString() == strIPAddress)
                {
                    return info.IPv4Mask.ToString();
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// True when the device address and the adapter address match in every bit of the mask.
        /// </summary>
        public static bool CheckForSameNetworkArea(byte[] adapterAddress, byte[] subnetMask, byte[] deviceAddress)
        {
            if (adapterAddress.Length != subnetMask.Length || deviceAddress.Length != subnetMask.Length)
            {
                return false;
            }
            for (int i = 0; i < subnetMask.Length; i++)
            {
                if ((adapterAddress[i] & subnetMask[i]) != (deviceAddress[i] & subnetMask[i]))
                {
                    return false;
                }
            }
            return true;
        }

        private static List<UnicastIPAddressInformation> GetIPv4Addresses()
        {
            List<UnicastIPAddressInformation> result = new List<UnicastIPAddressInformation>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    adapter.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation info in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        result.Add(info);
                    }
                }
            }
            return result;
        }
    }
}
