/*
 * Post-processes discovery results for one device family and sends it text commands, while the
 * base DiscoveryClient does the sending and receiving with the strings and port set in the
 * constructor. DiscoverDevices or FindDeviceWithMacAddress produce a DiscoveryData, and this class
 * trims its address fields, condenses its extended info and flags bootloader answers. BlinkDevice,
 * StartBootloader and StartFirmwareupdate address a device by the MAC address taken from that
 * data. StartBootloader polls until the same MAC answers as a bootloader, so it must run before
 * StartFirmwareupdate. Every command goes out as ASCII followed by one zero byte.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace ZenroTix
{
    class DiscoveryClientIPR : DiscoveryClient
    {
        /// <summary>
        /// BlinkRequestPattern takes the MAC address as {0} and the on/off digit as {1}.
        /// </summary>
        public DiscoveryClientIPR()
        {
            DiscoveryString = "FWU_SEARCH\r\n\r\n";
            DiscoveryResponseString = "FWU_INFO\n";
            BlinkRequestPattern = "FWU\r\n{0}\r\nBlink={1}";
            ResetRequestFormatString = "FWU\r\n{0}\r\nStart\r\n";
            KeyDeviceIdentifier = " IPR";
            FirmwareVersion = " IPR";
            _DiscoveryDstPort = 19000;
            ParameterSeparator = "\n";
            DeviceType = DeviceTypes.dtIPR.ToString();
        }

        /// <summary>
        /// Hides the base method instead of overriding it, so this clean-up runs only when called
        /// through a DiscoveryClientIPR reference. Entries are edited in place and the same array
        /// is returned, or null when the base returns null.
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

                    // Reduces the version to its first x.y.z, so "V1.2.3 rel" becomes "1.2.3" and
                    // text without three numbers becomes "0.0.0".
                    FirmwareFileSearch.VersionInfo vInfo = new FirmwareFileSearch.VersionInfo();
                    vInfo.FromString(dd.FirmwareVersion);
                    dd.FirmwareVersion = vInfo.ToString();
                }
            }
            return DeviceDataArray;
        }

        /// <summary>
        /// Sends Blink=1, blocks the calling thread for nWait ms, then sends Blink=0. Returns true
        /// whenever SendCommand lets no UpdateToolException escape.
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
                // The extra byte holds the zero terminator, and ASCII encodes one byte per
                // character.
                byte[] bytes = new byte[strBlinkMessage.Length + 1];
                ASCIIEncoding.ASCII.GetBytes(strBlinkMessage).CopyTo(bytes, 0);
                bytes[bytes.Length - 1] = 0;
                SendCommand(Device, bytes);
                Thread.Sleep(nWait);

                // The off message differs only in its last digit, so it is the same length,
                // overwrites the whole buffer and leaves the terminator in place.
                ASCIIEncoding.ASCII.GetBytes(strBlinkMessageOff).CopyTo(bytes, 0);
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
            // Built before IpAddress is replaced below, so IPA and CIPA both carry the device's
            // current address.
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
                // Device is passed by ref, so the caller sees this broadcast address unless the
                // search below writes new data.
                Device.IpAddress = IPAddress.Broadcast.ToString();
                SendCommand(Device, bytes);
                int nTimeOut = 0;
                bool bMaxTimeReached = false;
                // Each failed search counts as DiscoveryResponseTimeout ms, whatever time really
                // passed. With 2000 ms that allows 30 tries, then the method returns false.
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
                return true;

            }
            catch (UpdateToolException)
            {
                throw;
            }
        }

        public void StartFirmwareupdate(IPEndPoint pIPEndPoint, DiscoveryData Device, string strFirmware)
        {
            // Sent through the broadcast address like the boot command. Nothing waits for an
            // answer, so the method reports no result.
            string strFirmwareUpdateMessage = string.Format("FWU\r\n{0}\r\nApp= {1}\r\n",
                Device.MacAddress,
                strFirmware);
            try
            {
                byte[] bytes = new byte[strFirmwareUpdateMessage.Length + 1];
                ASCIIEncoding.ASCII.GetBytes(strFirmwareUpdateMessage).CopyTo(bytes, 0);
                Device.IpAddress = IPAddress.Broadcast.ToString();
                bytes[bytes.Length - 1] = 0;
                SendCommand(Device, bytes);
            }
            catch (UpdateToolException)
            {
                throw;
            }
        }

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
                int idx = deviceData.IpAddress.IndexOf('\t', 0);
                deviceData.IpAddress = deviceData.IpAddress.Substring(0, idx);
                idx = deviceData.SubNetMask.IndexOf('\t', 0);
                if (idx != -1)
                    deviceData.SubNetMask = deviceData.SubNetMask.Substring(0, idx);

                FirmwareFileSearch.VersionInfo vInfo = new FirmwareFileSearch.VersionInfo();
                vInfo.FromString(deviceData.FirmwareVersion);
                deviceData.FirmwareVersion = vInfo.ToString();
            }
            return bretVal;
        }


        /// <summary>
        /// True only when the device answers and its response contains "Bootloader".
        /// FindDeviceWithMacAddress has already trimmed the fields.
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
        private string SplitExtendedData(string strData)
        {
            int startDHCP = strData.IndexOf("DHCP");
            int startSubnet = strData.IndexOf("Subnet");
            int startIpAdd = strData.IndexOf("IpAdd");
            int startPA = strData.IndexOf("PA");
            int startECU = strData.IndexOf("ECU");

            // A key found at index 0 counts as absent, as does a Subnet missing or after PA, and a
            // failed check returns the response unchanged.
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
