/*
 * Declares the contract every device handler fulfils: discovering devices over UDP, and blinking,
 * restarting and updating firmware on a single device. Handlers push log lines, status text,
 * discovery data, progress values and the current action through events, keyed by the device's MAC
 * address string.
 */
using System.Net;
using System.Net.Sockets;

namespace ZenroTix
{
    //Device Types
    public enum DeviceTypes
    {
        dtTGS,
        dtIGS,
        dtIPR,
        dtIPS,
        dtAll
    }

    //Add new Log information delegate
    public delegate void AddLogInfo(string strMacAddr, string strLoggingText);
    //Add new Status information delegate
    public delegate void AddStatusInfo(string strMacAddr, string strStatusText);
    //Update discovery information
    public delegate void UpdateDeviceInfo(string strMacAddr, DiscoveryClient.DiscoveryData data);
    //Set current progress bar value of device
    public delegate void SetProgressBarDevice(DeviceTypes type, string strMacAddr, int nCurrent);
    //Show the information of device with action
    public delegate void CurrentDeviceAction(DeviceTypes type, string strMacAddr, string strAction);

    public interface IDeviceHandler
    {
        /// <summary>
        /// Returns the DiscoveryData of the devices that answer a search sent to pIPEndPoint within
        /// nTimeout.
        /// </summary>
        DiscoveryClient.DiscoveryData[] SearchDevices(System.Net.IPEndPoint pIPEndPoint, int nTimeout);
        void DeviceBlink(System.Net.IPEndPoint pIPEndPoint, string strDeviceIP, string strMACAddr);
        bool DeviceRestart(System.Net.IPEndPoint pIPEndPoint, string strDeviceIP, string strMACAddr);
        bool StartUpdate(System.Net.IPEndPoint pIPEndPoint, string strDeviceIP, string strSubnet, string strGateway, string strMACAddr, string strFirmware, int nDiscoveryTimeout);
        /// <summary>
        /// Takes no device arguments, so it acts on whatever update the handler has in progress.
        /// </summary>
        void AbortUpdate();

        event AddLogInfo AddLogInfo;
        event AddStatusInfo AddStatusInfo;
        event UpdateDeviceInfo UpdateDeviceInfo;
        event SetProgressBarDevice SetProgressBarDevice;
        event CurrentDeviceAction CurrentDeviceAction;
    }
}
