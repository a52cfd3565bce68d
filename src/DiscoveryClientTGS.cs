/*
 * Adapts the shared discovery client to TGS devices, which use their own search string and
 * response layout. Discovery results from the base class get condensed extended data. Bootloader
 * responses are renamed and flagged, and their version text is pulled out of the response and
 * reduced to x.y.z. Application responses keep the version the base class found.
 */
using System;

using System.Security.Cryptography;
using System.Net.Sockets;

namespace ZenroTix
{
    public class DiscoveryClientTGS : DiscoveryClient
    {
        /// <summary>
        /// Sets no port or parameter separator, so those keep the base-class values.
        /// </summary>
        public DiscoveryClientTGS()
        {

            DiscoveryString = "DISCOVERY_SEARCH_REQUEST\r\n\r\n"; // Command searching for devices
            FirmwareVersion = "TGS 3.2 (";                        // Firmware version information
            KeyDeviceIdentifier = "TGS";                          // Key of the searched devices
            KeyPhyAddress = "PA";                                 // Key for phisical address (for boot command) parameters["PA"]
            KeyDeviceName = "DeviceName=";
            DeviceType = DeviceTypes.dtTGS.ToString();
        }

        // Function which searches for an advertisement message of the specified device
        public new DiscoveryData[] DiscoverDevices(int nWaitInMs)
        {
            DiscoveryData[] DeviceDataArray = base.DiscoverDevices(nWaitInMs);
            if (DeviceDataArray != null)
            {
                foreach (DiscoveryData dd in DeviceDataArray)
                {
                    // Every response is condensed, but only bootloader responses are renamed and
                    // re-versioned.
                    dd.ExtendedData = SplitExtendedData(dd.FullResponse);
                    if (dd.FullResponse.Contains("Bootloader"))
                    {
                        dd.DeviceName = "Bootloader";
                        // Skips FirmwareVersion.Length characters from "TGS " and takes the text
                        // up to the next ParameterSeparator. That text is appended to the existing
                        // version, and the result is reduced to x.y.z.
                        int idx = dd.FullResponse.IndexOf("TGS ");
                        // An empty FirmwareVersion prefix skips the version step, but the entry is
                        // still flagged as a bootloader.
                        if ((idx != -1) && (FirmwareVersion.Length > 0))
                        {
                            idx += FirmwareVersion.Length;
                            int idxEnd = dd.FullResponse.IndexOf(ParameterSeparator, idx);
                            if (idxEnd != -1)
                            {
                                dd.FirmwareVersion += " " + dd.FullResponse.Substring(idx, idxEnd - idx);
                            }
                            dd.FirmwareVersion = FormatFirmwareVersion(dd.FirmwareVersion);
                            FirmwareFileSearch.VersionInfo vInfo = new FirmwareFileSearch.VersionInfo();
                            vInfo.FromString(dd.FirmwareVersion);
                            dd.FirmwareVersion = vInfo.ToString();
                        }
                        dd.IsBootloader = true;
                    }
                }
            }
            return DeviceDataArray;
        }

        /// <summary>
        /// Does the same bootloader handling as DiscoverDevices for one device found by MAC, and
        /// only when the base found it.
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
                    int idx = deviceData.FullResponse.IndexOf("TGS ");
                    if ((idx != -1) && (FirmwareVersion.Length > 0))
                    {
                        idx += FirmwareVersion.Length;
                        int idxEnd = deviceData.FullResponse.IndexOf(ParameterSeparator, idx);
                        if (idxEnd != -1)
                        {
                            deviceData.FirmwareVersion += " " + deviceData.FullResponse.Substring(idx, idxEnd - idx);
                        }
                        deviceData.FirmwareVersion = FormatFirmwareVersion(deviceData.FirmwareVersion);
                        FirmwareFileSearch.VersionInfo vInfo = new FirmwareFileSearch.VersionInfo();
                        vInfo.FromString(deviceData.FirmwareVersion);
                        deviceData.FirmwareVersion = vInfo.ToString();
                    }
                    deviceData.IsBootloader = true;
                }
            }
            return bretVal;
        }
        /// <summary>
        /// With every key present at an index above 0, keeps Subnet up to MacAdd, BaseT up to
        /// Firmware, and Build up to PA. Tabs are not converted here.
        /// </summary>
        private string SplitExtendedData(string strData)
        {
            int startSubnet = strData.IndexOf("Subnet");
            int startMacAdd = strData.IndexOf("MacAdd");
            int startBaseT = strData.IndexOf("BaseT");
            int startFirmware = strData.IndexOf("Firmware");
            int startBuild = strData.IndexOf("Build");
            int startPA = strData.IndexOf("PA");

            if ((startSubnet > 0) && (startMacAdd > 0) && (startBaseT > 0) && (startPA > 0) && (startFirmware > 0) && (startBuild > 0))
            {
                string strNewExtData = strData.Substring(startSubnet, startMacAdd - startSubnet);
                strNewExtData += strData.Substring(startBaseT, startFirmware - startBaseT);
                strNewExtData += strData.Substring(startBuild, startPA - startBuild);
                return strNewExtData;
            }
            // Otherwise a bootloader response is cut to start at "Bootloader", and any other
            // response is returned whole.
            int idx = strData.IndexOf("Bootloader");
            if (idx > 0)
            {
                return strData.Substring(idx);
            }
            return strData;
        }

    }
}
