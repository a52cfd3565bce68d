/*
 * Implements a text-over-UDP discovery protocol: each request is an ASCII string made of
 * CRLF-separated lines plus one trailing zero byte, sent to DiscoveryDstPort, while answers arrive
 * at a listener bound to DiscoverySrcPort. Init must run before any send, because it creates the
 * listener and the RemoteCallSync that every send method uses; Dispose releases both.
 * DiscoverDevices broadcasts a search request, keeps the answers that carry the response header
 * (and the device identifier, if one is set) and turns each into a DiscoveryData by scanning from
 * a key to the next separator. Subclasses specialise the protocol by overwriting the protected
 * request strings and keys in their constructors.
 */
using System;
using System.Net;
using System.Text;

namespace ZenroTix
{
    /// <summary>
    /// Class that implements the functionality of an device discovery client. All devices
    /// that are part of ABBs gateway or remote IO system are in general discovered by this
    /// client.
    /// </summary>
    public class DiscoveryClient : IDisposable
    {
        /// <summary>
        /// Holds one parsed discovery answer. String fields default to empty, so a key missing from
        /// the answer leaves a readable empty value rather than null.
        /// </summary>
        public class DiscoveryData
        {
            public string DeviceName = String.Empty;
            public DeviceTypes DeviceType;
            public string PhyAddress = String.Empty;
            public string IpAddress = String.Empty;
            public string SubNetMask = String.Empty;
            public string Gateway = String.Empty;
            public string MacAddress = String.Empty;
            public string FirmwareVersion = String.Empty;
            public string AppBuildVersion = String.Empty;
            /// <summary>
            /// The whole decoded answer, kept so that derived clients can extract further fields
            /// from it.
            /// </summary>
            public string FullResponse = String.Empty;
            public bool IsInLocalNetwork = false;
            public bool IsBootloader = false;
            public string ExtendedData = String.Empty;

        }
        /// <summary>
        /// Every request string is sent as ASCII with one zero byte appended.
        /// </summary>
        protected string DiscoveryString = "DISCOVERY_SEARCH_REQUEST\r\n\r\n";
        protected string DiscoveryResponseString = "DISCOVERY_SEARCH_RESPONSE\r\n";

        /// <summary>
        /// {0} is replaced by the target device's MAC text.
        /// </summary>
        protected string ResetRequestFormatString = "GATEWAY_RESET_REQUEST\r\n\r\n{0}\r\n";
        protected string ResetAckResponseString = "GATEWAY_RESET_REQUEST\r\nACK\r\n\r\n";

        protected string BlinkRequestPattern = "GATEWAY_BLINK_REQUEST\r\n\r\n";
        protected string BlinkRequestPatternAck = "GATEWAY_BLINK_REQUEST\r\nACK\r\n";
        /// <summary>
        /// When non-empty, an answer must also contain this text to be accepted; when empty, every
        /// answer with the response header is accepted.
        /// </summary>
        protected string KeyDeviceIdentifier = "";
        /// <summary>
        /// Converted to DeviceTypes by name with Enum.Parse for every parsed answer.
        /// </summary>
        protected string DeviceType = "NoType";
        protected string ParameterSeparator = "\r\n";
        /// <summary>
        /// An empty key switches off that field, because every lookup in ParseDiscoveryResponse
        /// also requires the key length to be greater than 0.
        /// </summary>
        protected string KeyDeviceName = "";
        protected string KeyPhyAddress = "PA=";
        /// <summary>
        /// Not a key=value key: the text after it up to the separator is cut down by
        /// FormatFirmwareVersion to its outer digits.
        /// </summary>
        protected string FirmwareVersion = "Firmware";
        protected string KeyIpAddr = "IpAddr=";
        protected string KeySubnet = "Subnet=";
        protected string KeyGateway = "Gateway=";
        protected string KeyMacAddr = "MacAddr=";
        protected string KeyApplicationBuildVersion = "Buildnumber:";

        /// <summary>
        /// Static, so it is shared by all instances and subclasses.
        /// </summary>
        public static UInt16 DiscoveryResponseTimeout = 2000; /* ms */
        /// <summary>
        /// Local port the listener binds to; Init writes it into the port of the endpoint it is
        /// given.
        /// </summary>
        private UInt16 _DiscoverySrcPort = 33333;
        protected UInt16 _DiscoveryDstPort = 1900;

        private UdpClientListener _udpClientListener;
        private RemoteCallSync _remoteCallSync;

        #region Properties
        public UInt16 DiscoverySrcPort
        {
            get { return _DiscoverySrcPort; }
            set { _DiscoverySrcPort = value; }
        }

        public UInt16 DiscoveryDstPort
        {
            get { return _DiscoveryDstPort; }
            set { _DiscoveryDstPort = value; }
        }
        #endregion


        #region Public interface

        /// <summary>
        /// Changes the Port of the caller's endpoint object in place before starting the listener
        /// on it.
        /// </summary>
        public void Init(IPEndPoint endPoint)
        {
            endPoint.Port = DiscoverySrcPort;
            _udpClientListener = new UdpClientListener();
            _udpClientListener.Start(endPoint);
            _remoteCallSync = new RemoteCallSync(_udpClientListener);
        }

        /// <summary>
        /// Runs a full broadcast discovery and compares MACs case-insensitively by lower-casing
        /// both sides. The first match is returned through deviceData; on false, deviceData is left
        /// unchanged.
        /// </summary>
        public bool FindDeviceWithMacAddress(string mac, int nWaitForResponseInMs, ref DiscoveryData deviceData)
        {
            DiscoveryData[] data = DiscoverDevices(nWaitForResponseInMs);
            if (data != null)
            {
                foreach (DiscoveryData device in data)
                {
                    if (device.MacAddress.ToLower().Equals(mac.ToLower()))
                    {
                        deviceData = device;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Asynchronously send a command/request to a device without waiting for a response.
        /// </summary>
        /// <param name="Device">Device object returned by a discovery request.</param>
        /// <param name="data">Data array to be sent to the device as the request.</param>
        public bool SendCommand(DiscoveryData Device, byte[] data)
        {
            // Sends to the device's IP on DiscoveryDstPort without waiting; IPAddress.Parse throws
            // FormatException if IpAddress is not a valid address.
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(Device.IpAddress), DiscoveryDstPort);

            _remoteCallSync.SendASync(data, endpoint);
            return true;
        }

        /// <summary>
        /// Waits for a reply but discards it and always returns true.
        /// </summary>
        public bool SendCommand(DiscoveryData Device, byte[] data, int nWaitForResponseInMs)
        {
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(Device.IpAddress), DiscoveryDstPort);

            _remoteCallSync.SendSync(data, endpoint, nWaitForResponseInMs);
            return true;
        }

        /// <summary>
        /// Sends a special request to a device causing the device to blink with
        /// it's onboard status LEDs for a specified amount of time.
        /// </summary>
        /// <param name="Device">Device object returned by a discovery request.</param>
        /// <param name="nWaitForResponseInMs">Time in ms to wait for a response from the device.</param>
        public bool BlinkDevice(DiscoveryData Device, int nWaitForResponseInMs)
        {
            // Returns true only if the reply contains the acknowledgement text. An
            // UpdateToolException from the send is swallowed and yields false; other exceptions
            // reach the caller.
            bool bRetVal = false;

            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(Device.IpAddress), DiscoveryDstPort);

            string blinkRequest = string.Format(BlinkRequestPattern, Device.MacAddress);

            try
            {
                // One byte longer than the string; ASCII encoding yields one byte per character,
                // so the copy fills all but the last byte, which is set to 0.
                // "GATEWAY_BLINK_REQUEST\r\n\r\n" has 25 characters and becomes 26 bytes.
                byte[] data = new byte[blinkRequest.Length + 1];
                Encoding.ASCII.GetBytes(blinkRequest).CopyTo(data, 0);
                data[data.Length - 1] = 0;

                RemoteCallSync.UdpSrcData blinkResponse = _remoteCallSync.SendSync(data, endpoint, nWaitForResponseInMs);

                string blinkAck = Encoding.ASCII.GetString(blinkResponse.bData);
                if (blinkAck.IndexOf(BlinkRequestPatternAck) != -1)
                {
                    bRetVal = true;
                }
            }
            catch (UpdateToolException)
            {

            }
            return bRetVal;
        }

        /// <summary>
        /// Sends a special request to a device causing the device to reset.
        /// </summary>
        /// <param name="Device">Device object returned by a discovery request.</param>
        public bool ResetDevice(DiscoveryData Device)
        {
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(Device.IpAddress), DiscoveryDstPort);

            string resetRequest = string.Format(ResetRequestFormatString, Device.MacAddress);

            byte[] data = new byte[resetRequest.Length + 1];
            Encoding.ASCII.GetBytes(resetRequest).CopyTo(data, 0);
            data[data.Length - 1] = 0;

            _remoteCallSync.SendASync(data, endpoint);
            return true;
        }

        /// <summary>
        /// Sends a broadcast to all devices in a local network and waits for an response from
        /// devices with different timeout settings. All devices that are responded are collected by this
        /// function and return as an array of DiscoveryData structures.
        /// </summary>
        /// <param name="nWaitInMs">Time in ms to wait for a response from the devices.</param>
        public DiscoveryData[] DiscoverDevices(int nWaitInMs)
        {
            // Sent to the limited broadcast address, so only devices on the local network segment
            // receive it.
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Broadcast, DiscoveryDstPort);
            byte[] DataToSend = new byte[DiscoveryString.Length + 1];
            Encoding.ASCII.GetBytes(DiscoveryString).CopyTo(DataToSend, 0);
            DataToSend[DataToSend.Length - 1] = 0;

            RemoteCallSync.UdpSrcData[] pResponses = _remoteCallSync.SendSyncWaitForMany(DataToSend, endpoint, nWaitInMs);

            // One slot per received answer; slots of rejected answers stay null and are removed by
            // the compaction below.
            DiscoveryData[] retVal = new DiscoveryData[pResponses.Length];

            for (int nIdx = 0; nIdx < pResponses.Length; nIdx++)
            {
                string strResponse = Encoding.UTF8.GetString(pResponses[nIdx].bData);
                int nPos = strResponse.IndexOf(DiscoveryResponseString);

                if (nPos != -1)
                {
                    if (KeyDeviceIdentifier.Length > 0)
                    {
                        // nPos is reused here only as a found flag; the parser searches the whole
                        // string again.
                        nPos = strResponse.IndexOf(KeyDeviceIdentifier);
                        if (nPos != -1)
                        {
                            retVal[nIdx] = ParseDiscoveryResponse(strResponse);
                        }
                    }
                    else
                    {
                        retVal[nIdx] = ParseDiscoveryResponse(strResponse);
                    }
                }
            }

            // Compacts the result, e.g. three answers with the second rejected give [A, null, C]
            // and then [A, C]. When no answer is valid, null is returned rather than an empty
            // array.
            int nValidDevices = 0;
            foreach (DiscoveryData device in retVal)
            {
                if (device != null)
                {
                    nValidDevices += 1;
                }
            }
            if (nValidDevices > 0)
            {
                DiscoveryData[] DataToRet = new DiscoveryData[nValidDevices];
                int nPos = 0;
                foreach (DiscoveryData device in retVal)
                {
                    if (device != null)
                    {
                        DataToRet[nPos++] = device;
                    }
                }
                return DataToRet;
            }
            else
            {
                return null;
            }
        }
        #endregion Public interface

        #region Protected functions
        /// <summary>
        /// For each key the value runs from just after the first occurrence of the key to the next
        /// ParameterSeparator. A missing key or a missing separator leaves the field at its
        /// default, and later occurrences of a key are ignored.
        /// </summary>
        private DiscoveryData ParseDiscoveryResponse(string Response)
        {
            int nPos;
            int nNextStart;
            DiscoveryData retVal = new DiscoveryData();

            string strAppBuildVersion = "";

            // Takes the text after the first "(" up to CRLF, minus its last character:
            // "(1.2.3)\r\n" yields "1.2.3". This seeds AppBuildVersion, and the build number found
            // later is appended after a space.
            nPos = Response.IndexOf("(");
            if (nPos != -1)
            {
                nPos = nPos + 1;
                nNextStart = Response.IndexOf("\r\n", nPos);

                if (nNextStart != -1)
                {
                    strAppBuildVersion = strAppBuildVersion + Response.Substring(nPos, nNextStart - nPos - 1);
                }
            }
            retVal.AppBuildVersion = strAppBuildVersion;

            nPos = Response.IndexOf(KeyIpAddr);
            if (nPos != -1 && KeyIpAddr.Length > 0)
            {
                nPos += KeyIpAddr.Length;
                nNextStart = Response.IndexOf(ParameterSeparator, nPos);
                if (nNextStart != -1)
                {
                    retVal.IpAddress = Response.Substring(nPos, nNextStart - nPos);
                }
            }
            nPos = Response.IndexOf(KeySubnet);
            if (nPos != -1 && KeySubnet.Length > 0)
            {
                nPos += KeySubnet.Length;
                nNextStart = Response.IndexOf(ParameterSeparator, nPos);
                if (nNextStart != -1)
                {
                    retVal.SubNetMask = Response.Substring(nPos, nNextStart - nPos);
                }
            }
            nPos = Response.IndexOf(KeyGateway);
            if (nPos != -1 && KeyGateway.Length > 0)
            {
                nPos += KeyGateway.Length;
                nNextStart = Response.IndexOf(ParameterSeparator, nPos);
                if (nNextStart != -1)
                {
                    retVal.Gateway = Response.Substring(nPos, nNextStart - nPos);
                }
            }
            nPos = Response.IndexOf(KeyMacAddr);
            if (nPos != -1 && KeyMacAddr.Length > 0)
            {
                nPos += KeyMacAddr.Length;
                nNextStart = Response.IndexOf(ParameterSeparator, nPos);
                if (nNextStart != -1)
                {
                    // The MAC is stored upper-cased; FindDeviceWithMacAddress lower-cases both
                    // sides before comparing.
                    retVal.MacAddress = Response.Substring(nPos, nNextStart - nPos).ToUpper();
                }
            }
            nPos = Response.IndexOf(KeyApplicationBuildVersion);
            if (nPos != -1 && KeyApplicationBuildVersion.Length > 0)
            {
                nPos += KeyApplicationBuildVersion.Length;
                nNextStart = Response.IndexOf(ParameterSeparator, nPos);
                if (nNextStart != -1)
                {
                    retVal.AppBuildVersion = retVal.AppBuildVersion + " " + Response.Substring(nPos, nNextStart - nPos);
                }
            }
            nPos = Response.IndexOf(KeyDeviceName);
            if (nPos != -1 && KeyDeviceName.Length > 0)
            {
                nPos += KeyDeviceName.Length;
                nNextStart = Response.IndexOf(ParameterSeparator, nPos);
                if (nNextStart != -1)
                {
                    retVal.DeviceName = retVal.DeviceName + " " + Response.Substring(nPos, nNextStart - nPos);
                    // TrimStart with an empty character array removes leading whitespace, here the
                    // space added in front of the initially empty name.
                    retVal.DeviceName = retVal.DeviceName.TrimStart(new char[] { });
                }
            }
            nPos = Response.IndexOf(KeyPhyAddress);
            if (nPos != -1 && KeyPhyAddress.Length > 0)
            {
                nPos += KeyPhyAddress.Length;
                nNextStart = Response.IndexOf(ParameterSeparator, nPos);
                if (nNextStart != -1)
                {
                    retVal.PhyAddress += " " + Response.Substring(nPos, nNextStart - nPos);
                    // The leading space added on the line above is trimmed again inside
                    // FormatPhysicalAddress.
                    retVal.PhyAddress = FormatPhysicalAddress(retVal.PhyAddress);
                }
            }
            nPos = Response.IndexOf(FirmwareVersion);
            if (nPos != -1 && FirmwareVersion.Length > 0)
            {
                nPos += FirmwareVersion.Length;
                nNextStart = Response.IndexOf(ParameterSeparator, nPos);
                if (nNextStart != -1)
                {
                    retVal.FirmwareVersion += " " + Response.Substring(nPos, nNextStart - nPos);
                }
                // Runs even when no separator follows the key; the field is then empty and stays
                // empty.
                retVal.FirmwareVersion = FormatFirmwareVersion(retVal.FirmwareVersion);
            }
            // Enum.Parse throws ArgumentException if DeviceType is not a DeviceTypes member name,
            // and that exception ends the whole DiscoverDevices call.
            retVal.DeviceType = (DeviceTypes)Enum.Parse(typeof(DeviceTypes), DeviceType);
            retVal.FullResponse = Response;
            return retVal;
        }

        /// <summary>
        /// Turns hex text into dotted decimals: the character at index 2 is the subnet, index 3 the
        /// group and the rest the device, e.g. "0x12A0" gives "1.2.160". Text without "0x" or
        /// shorter than 6 characters is returned trimmed but otherwise unchanged; non-hex digits
        /// make Convert.ToInt32 throw FormatException.
        /// </summary>
        private string FormatPhysicalAddress(string strPhyAddr)
        {
            strPhyAddr = strPhyAddr.TrimStart(new char[] { });
            if (strPhyAddr.IndexOf("0x") != -1 && strPhyAddr.Length >= 6)
            {
                int nSubNet, nGroup, nDevice;
                nSubNet = Convert.ToInt32(strPhyAddr.Substring(2, 1), 16);
                nGroup = Convert.ToInt32(strPhyAddr.Substring(3, 1), 16);
                nDevice = Convert.ToInt32(strPhyAddr.Substring(4), 16);
                strPhyAddr = string.Format("{0}.{1}.{2}", nSubNet, nGroup, nDevice);
            }
            return strPhyAddr;
        }

        /// <summary>
        /// Strips non-digit characters from both ends and keeps everything in between, e.g. "
        /// V1.20b" gives "1.20". A string with no digits at all becomes empty.
        /// </summary>
        protected string FormatFirmwareVersion(string strFirmware)
        {
            while (strFirmware.Length > 0 && char.IsDigit(strFirmware[0]) == false)
            {
                strFirmware = strFirmware.Remove(0, 1);
            }
            while (strFirmware.Length > 0 && char.IsDigit(strFirmware[strFirmware.Length - 1]) == false)
            {
                strFirmware = strFirmware.Remove(strFirmware.Length - 1, 1);
            }
            return strFirmware;
        }
        #endregion  // Protected functions

        #region IDisposable implementation
        /// <summary>
        /// The fields are set to null, so a second Dispose call does nothing further.
        /// RemoteCallSync is disposed before the listener it was built on.
        /// </summary>
        public void Dispose()
        {
            if (_remoteCallSync != null)
            {
                _remoteCallSync.Dispose();
                _remoteCallSync = null;
            }
            if (_udpClientListener != null)
            {
                _udpClientListener.Dispose();
                _udpClientListener = null;
            }
        }
        #endregion // IDisposable implementation

    }
}
