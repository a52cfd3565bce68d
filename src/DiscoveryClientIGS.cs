/*
 * Adapts discovery to devices whose answers contain "Gateway IG/S": the constructor shortens the
 * reset request, uses "(" as the firmware marker and sets the device type to dtIGS.
 * DiscoverDevices and FindDeviceWithMacAddress hide the base versions with new, so they run only
 * through a DiscoveryClientIGS-typed reference. Both post-process the parsed results by adding
 * ExtendedData and flagging bootloader answers.
 */
using System;

namespace ZenroTix
{
    /// <summary>
    /// Class that implements the deviceproperties of the IGS devices.
    /// It also specifies some device based functionality.
    /// </summary>
    public class DiscoveryClientIGS : DiscoveryClient
    {
        public DiscoveryClientIGS()
        {
            DiscoveryString = "DISCOVERY_SEARCH_REQUEST\r\n\r\n";
            // Unlike the base format, no CRLF follows the MAC.
            ResetRequestFormatString = "GATEWAY_RESET_REQUEST\r\n\r\n{0}";
            FirmwareVersion = "(";
            KeyDeviceIdentifier = "Gateway IG/S";
            // Stored as text, because the base parser converts it back to DeviceTypes with
            // Enum.Parse.
            DeviceType = DeviceTypes.dtIGS.ToString();
        }

        #region Public interface

        /// <summary>
        /// Sends a broadcast to all devices in a local network and waits for an response from
        /// devices with different timeout settings. All devices that are responded are collected by this
        /// function and return as an array of DiscoveryData structures.
        /// In case of an IGS gateway this function collects addtionally device specific data
        /// like the LON neuron identifiers per I/O-module or the bootloader information, too.
        /// </summary>
        /// <param name="nWaitInMs">Time in ms to wait for a response from the devices.</param>
        public new DiscoveryData[] DiscoverDevices(int nWaitInMs)
        {
            // Each device is marked as a bootloader if "Bootloader" appears anywhere in its
            // answer.
            DiscoveryData[] devices = base.DiscoverDevices(nWaitInMs);
            if (devices != null)
            {
                foreach (DiscoveryData device in devices)
                {
                    device.ExtendedData = SplitExtendedData(device.FullResponse);
                    if (device.FullResponse.Contains("Bootloader"))
                    {
                        device.DeviceName = "Bootloader";
                        device.IsBootloader = true;
                    }
                }
            }
            return devices;
        }

        /// <summary>
        /// Sends a broadcast to all devices in a local network and waits for an response from
        /// devices with different timeout settings. All devices that are responded are collected by this
        /// function and return as an array of DiscoveryData structures.
        /// In case of an IGS gateway this function collects addtionally device specific data
        /// like the LON neuron identifiers per I/O-module or the bootloader information, too.
        /// </summary>
        /// <param name="mac">MAC address of the device to identify.</param>
        /// <param name="nWaitForResponseInMs">Time in ms to wait for a response from the devices.</param>
        /// <param name="deviceData">DiscoveryData structure for the device to identify.</param>
        public new bool FindDeviceWithMacAddress(string mac, int nWaitForResponseInMs, ref DiscoveryData deviceData)
        {
            // The base method calls the base DiscoverDevices, since that one is hidden rather than
            // overridden, so the extended data and the bootloader handling are applied again here
            // to the single match.
            bool ret = base.FindDeviceWithMacAddress(mac, nWaitForResponseInMs, ref deviceData);
            if (ret)
            {
                deviceData.ExtendedData = SplitExtendedData(deviceData.FullResponse);
                if (deviceData.FullResponse.Contains("Bootloader"))
                {
                    deviceData.DeviceName = "Bootloader";
                    int nPos = deviceData.FullResponse.IndexOf("IG/S ");
                    if (nPos != -1 && FirmwareVersion.Length > 0)
                    {
                        nPos += "IG/S ".Length;
                        int nNextStart = deviceData.FullResponse.IndexOf(ParameterSeparator, nPos);
                        if (nNextStart != -1)
                        {
                            // In a bootloader answer, the text after the "IG/S " match up to the
                            // separator is appended to the version from the base parse, and
                            // FormatFirmwareVersion then trims the result to its outer digits.
                            deviceData.FirmwareVersion = deviceData.FirmwareVersion + " " + deviceData.FullResponse.Substring(nPos, nNextStart - nPos);
                        }
                        deviceData.FirmwareVersion = FormatFirmwareVersion(deviceData.FirmwareVersion);
                    }
                    deviceData.IsBootloader = true;
                }
            }
            return ret;
        }
        #endregion Public interface

        #region Private functions
        /// <summary>
        /// When all seven markers are found past index 0, it joins State up to IpAdd, Subnet up to
        /// MacAdd, BaseT up to PA, and BusState to the end, then turns each comma (and a following
        /// space) into CRLF. For example "…State=1, IpAdd=…" contributes "State=1\r\n".
        /// </summary>
        private string SplitExtendedData(string strData)
        {
            int startState = strData.IndexOf("State");
            int startIPadd = strData.IndexOf("IpAdd");
            int startSubnet = strData.IndexOf("Subnet");
            int startMacAdd = strData.IndexOf("MacAdd");
            int startBaseT = strData.IndexOf("BaseT");
            int startPA = strData.IndexOf("PA");
            int startBusState = strData.IndexOf("BusState");
            if (startState > 0 && startIPadd > 0 && startPA > 0 && startSubnet > 0
                && startMacAdd > 0 && startBaseT > 0 && startBusState > 0)
            {
                string strOut;
                strOut = strData.Substring(startState, startIPadd - startState);
                strOut += strData.Substring(startSubnet, startMacAdd - startSubnet);
                strOut += strData.Substring(startBaseT, startPA - startBaseT);
                strOut += strData.Substring(startBusState, strData.Length - startBusState);
                strOut = strOut.Replace(", ", ",");
                strOut = strOut.Replace(",", "\r\n");
                return strOut;
            }
            // The fallback returns the text from "Bootloader" onward, or else the whole answer; a
            // marker at index 0 counts as not found.
            int bootPos = strData.IndexOf("Bootloader");
            if (bootPos > 0)
            {
                return strData.Substring(bootPos);
            }
            return strData;
        }
        #endregion  // Private functions
    }
}
