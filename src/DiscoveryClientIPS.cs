/*
 * Adapts the shared discovery client to the dtIPS device family using the same text protocol, port
 * and parsing as the IPR client. Results from the base class are cleaned up here: address and
 * subnet fields are cut at a tab, the extended data is condensed, bootloader answers are flagged
 * and the version is reduced to x.y.z. Commands are addressed by MAC and go out as zero-terminated
 * ASCII. A firmware update needs StartBootloader first, which waits until the device answers as a
 * bootloader, and then StartFirmwareupdate.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace ZenroTix
{
    class DiscoveryClientIPS : DiscoveryClient
    {
        /// <summary>
        /// Only KeyDeviceIdentifier, FirmwareVersion and DeviceType differ from the IPR settings.
        /// </summary>
        public DiscoveryClientIPS()
        {
            DiscoveryString = "FWU_SEARCH\r\n\r\n";
            DiscoveryResponseString = "FWU_INFO\n";
            BlinkRequestPattern = "FWU\r\n{0}\r\nBlink={1}";
            ResetRequestFormatString = "FWU\r\n{0}\r\nStart\r\n";
            KeyDeviceIdentifier = " IPS";    // Key of the searched devices
            FirmwareVersion = " IPS";
            _DiscoveryDstPort = 19000;
            ParameterSeparator = "\n";
            DeviceType = DeviceTypes.dtIPS.ToString();
        }
        /// <summary>
        /// The base result is returned unchanged, and the fields are edited only when it is true.
        /// FindBootloaderWithMacAddress builds on this method, so changes here affect bootloader
        /// polling too.
        /// </summary>
        public new bool FindDeviceWithMacAddress(string mac, int nWaitForResponseInMs, ref DiscoveryData deviceData)
        {
            bool bretVal = base.FindDeviceWithMacAddress(mac, nWaitForResponseInMs, ref deviceData);
            if (bretVal)
            {
                deviceData.ExtendedData = SplitExtendedData(deviceData.FullResponse);
                if (deviceData.FullResponse.Contains("Bootloader"))
                {
                    deviceData.DeviceName = "Bootloader";
                    deviceData.IsBootloader = true;
                }
                // Cuts the address at its first tab (character 9), which the field is expected to
                // contain. The subnet mask below gets the same treatment.
                int idx = deviceData.IpAddress.IndexOf('\t', 0);
                deviceData.IpAddress = deviceData.IpAddress.Substring(0, idx);
                idx = deviceData.SubNetMask.IndexOf('\t', 0);
                if (idx != -1)
                    deviceData.SubNetMask = deviceData.SubNetMask.Substring(0, idx);

                // Any surrounding text is dropped, and a string without three dotted numbers
                // becomes "0.0.0".
                FirmwareFileSearch.VersionInfo vInfo = new FirmwareFileSearch.VersionInfo();
                vInfo.FromString(deviceData.FirmwareVersion);
                deviceData.FirmwareVersion = vInfo.ToString();
            }
            return bretVal;
        }

        /// <summary>
        /// Applies the same per-device clean-up as FindDeviceWithMacAddress to every entry. It
        /// hides, and does not override, the base method.
        /// </summary>
        public new DiscoveryData[] DiscoverDevices(int nWaitInMs)
        {
            DiscoveryData[] DeviceDataArray = base.DiscoverDevices(nWaitInMs);
            if (DeviceDataArray != null)
            {
                foreach (DiscoveryData dd in DeviceDataArray)
                {
                    dd.ExtendedData = SplitExtendedData(dd.FullResponse);
                    if (dd.FullResponse.Contains("Bootloader"))
                    {
                        dd.DeviceName = "Bootloader";
                        dd.IsBootloader = true;
                    }
                    int idx = dd.IpAddress.IndexOf('\t', 0);
                    dd.IpAddress = dd.IpAddress.Substring(0, idx);
                    idx = dd.SubNetMask.IndexOf('\t', 0);
                    if (idx != -1)
                        dd.SubNetMask = dd.SubNetMask.Substring(0, idx);

                    FirmwareFileSearch.VersionInfo vInfo = new FirmwareFileSearch.VersionInfo();
                    vInfo.FromString(dd.FirmwareVersion);
                    dd.FirmwareVersion = vInfo.ToString();
                }
            }
            return DeviceDataArray;
        }

        /// <summary>
        /// On and off messages have equal length because only the digit 1 or 0 differs. That lets
        /// one buffer serve both sends with its trailing zero byte intact.
        /// </summary>
        public new bool BlinkDevice(DiscoveryData Device, int nWait)
        {
            string strBlinkMessage = string.Format(BlinkRequestPattern,
                Device.MacAddress,
                1);
            string strBlinkMessageOff = string.Format(BlinkRequestPattern,
                Device.MacAddress,
                0);
            try
            {
                byte[] bytes = new byte[strBlinkMessage.Length + 1];
                ASCIIEncoding.ASCII.GetBytes(strBlinkMessage).CopyTo(bytes, 0);
                bytes[bytes.Length-1] = 0;
                SendCommand(Device, bytes);
                // Blocks the caller for the whole blink time.
                Thread.Sleep(nWait);
                
                ASCIIEncoding.ASCII.GetBytes(strBlinkMessageOff).CopyTo(bytes,0);
                bytes[bytes.Length - 1] = 0;
                SendCommand(Device, bytes);
            }
            catch (UpdateToolException)
            {
                throw;
            }
            return true;
        }

        public bool StartBootloader(IPEndPoint pIPEndPoint, ref DiscoveryData Device)
        {
            // Formatted before IpAddress is set to broadcast, so the device is told its own
            // current address, subnet and gateway.
            string strBootMessage = string.Format("FWU\r\n{0}\r\nIPA={1}\r\nCIPA={2}\r\nSubnet={3}\r\nGateway={4}\r\nBoot\r\n",
                Device.MacAddress,
                Device.IpAddress,
                Device.IpAddress,
                Device.SubNetMask,
                Device.Gateway);
            try
            {
                byte[] bytes = new byte[strBootMessage.Length + 1];
                ASCIIEncoding.ASCII.GetBytes(strBootMessage).CopyTo(bytes, 0);
                bytes[bytes.Length - 1] = 0;
                Device.IpAddress = IPAddress.Broadcast.ToString();
                SendCommand(Device, bytes);
                int nTimeOut = 0;
                bool bMaxTimeReached = false;
                // The search is retried until it sees "Bootloader" for this MAC. A total of 60000
                // ms counted in DiscoveryResponseTimeout steps ends the wait with false. For
                // example, 3000 ms steps give 20 tries.
                while (!FindBootloaderWithMacAddress(Device.MacAddress, DiscoveryResponseTimeout, ref Device))
                {
                    nTimeOut += DiscoveryResponseTimeout;
                    if (nTimeOut >= 60000)
                    {
                        bMaxTimeReached = true;
                        break;
                    }
                }

                if (bMaxTimeReached)
                {
                    return false;
                }
            }
            catch (UpdateToolException)
            {
                throw;
            }
            return true;
        }

        /// <summary>
        /// Tells the device which firmware to load and returns at once without waiting for a reply.
        /// </summary>
        public void StartFirmwareupdate(IPEndPoint pIPEndPoint, DiscoveryData Device, string strFirmware)
        {
            string strFirmwareUpdateMessage = string.Format("FWU\r\n{0}\r\nApp= {1}\r\n",
                Device.MacAddress,
                strFirmware);
            try
            {
                byte[] bytes = new byte[strFirmwareUpdateMessage.Length + 1];
                ASCIIEncoding.ASCII.GetBytes(strFirmwareUpdateMessage).CopyTo(bytes, 0);
                // Changes the caller's DiscoveryData object, because the object itself is passed.
                Device.IpAddress = IPAddress.Broadcast.ToString();
                bytes[bytes.Length - 1] = 0;
                SendCommand(Device, bytes);
            }
            catch (UpdateToolException)
            {
                throw;
            }
        }


        /// <summary>
        /// False both when the MAC does not answer and when it answers without "Bootloader".
        /// </summary>
        public bool FindBootloaderWithMacAddress(string mac, int nWaitForResponseInMs, ref DiscoveryData deviceData)
        {
            bool bretVal = false;
            if (FindDeviceWithMacAddress(mac, nWaitForResponseInMs, ref deviceData))
            {
                deviceData.ExtendedData = SplitExtendedData(deviceData.FullResponse);
                if (deviceData.FullResponse.Contains("Bootloader"))
                {
                    deviceData.DeviceName = "Bootloader";
                    deviceData.IsBootloader = true;
                    bretVal = true;
                }
            }
            return bretVal;
        }
        /// <summary>
        /// Keeps three tab-separated slices (DHCP up to IpAdd, Subnet up to PA, ECU to the end) and
        /// puts each field on its own line. "PA" matches its first occurrence anywhere in the text.
        /// </summary>
        private string SplitExtendedData(string strData)
        {
            int startDHCP = strData.IndexOf("DHCP");
            int startSubnet = strData.IndexOf("Subnet");
            int startIpAdd = strData.IndexOf("IpAdd");
            int startPA = strData.IndexOf("PA");
            int startECU = strData.IndexOf("ECU");

            // If DHCP, IpAdd, Subnet, PA or ECU is missing or at position 0, or PA comes before
            // Subnet, the raw response is returned.
            if ((startDHCP > 0) && (startIpAdd > 0) && (startSubnet > 0) && (startPA > startSubnet) && (startECU > 0))
            {
                string strNewExtData = strData.Substring(startDHCP, startIpAdd - startDHCP);
                strNewExtData += strData.Substring(startSubnet, startPA - startSubnet);
                strNewExtData += strData.Substring(startECU, strData.Length - startECU);
                strNewExtData = strNewExtData.Replace("\t", "\r\n");
                return strNewExtData;
            }
            return strData;
        }

    }
}
