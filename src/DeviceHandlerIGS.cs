/*
 * Drives one device family over the network. Discovery broadcasts find devices and carry blink and
 * reset commands, and firmware goes up by FTP, either through the shared updater or, in bootloader
 * mode, through a direct passive FTP client. Each public operation builds a fresh discovery client
 * bound to the caller's local endpoint, does its work, and disposes that client in a finally
 * block. After a reset, the handler waits five seconds, then searches for the device by MAC
 * address until it answers or a retry budget runs out. Progress, action, status, log and
 * device-info updates go out as events tagged with the stored MAC address.
 */
using System;
using System.Net;
using System.Threading;
using System.Text;

namespace ZenroTix
{
    // Handler for device IGS using FTP protocol
    class DeviceHandlerIGS : IDeviceHandler, IDisposable
    {
        /// <summary>
        /// Replaced by a new instance at the start of each public operation and disposed in that
        /// operation's finally block; FindDevice uses whichever instance the current operation
        /// created.
        /// </summary>
        private DiscoveryClientIGS _discoveryClnt = new DiscoveryClientIGS();
        /// <summary>
        /// Shared FTP updater for normal-mode uploads; StartUpdate routes its progress event to
        /// OnFtpUploadProgress.
        /// </summary>
        private FtpFirmwareUpdate _ftpUpdater = new FtpFirmwareUpdate(1);
        /// <summary>
        /// MAC address carried by every raised event, set at the start of blink, restart and
        /// update; SearchDevices leaves it unchanged, so its messages carry the previous value,
        /// initially empty.
        /// </summary>
        private string _strMACAddr = string.Empty;
        private bool _isInBootloadermode;

        /// <summary>
        /// Chooses the upload path in StartUpdate: false uses _ftpUpdater, true uses
        /// FTPUploadFirmware.
        /// </summary>
        public bool BootloaderMode
        {
            get { return _isInBootloadermode; }
            set { _isInBootloadermode = value; }
        }

        public void DeviceBlink(IPEndPoint pIPEndPoint, string strDeviceIP, string strMACAddr)
        {
            _strMACAddr = strMACAddr;
            try
            {
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_blinking"));
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_blinking"));

                _discoveryClnt = new DiscoveryClientIGS();
                //LocalEndPoint to send message
                _discoveryClnt.Init(pIPEndPoint);

                DiscoveryClient.DiscoveryData data = new DiscoveryClient.DiscoveryData();
                // The MAC is lower-cased before it is sent.
                data.MacAddress = strMACAddr.ToLower();
                data.IpAddress = strDeviceIP;

                // Blink and reset commands go to destination port 1901; searches for the device
                // afterwards switch to 1900.
                _discoveryClnt.DiscoveryDstPort = 1901;
                _discoveryClnt.BlinkDevice(data, 5000);

                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
            }
            catch (Exception eE)
            {
                OnAddLogInfo(string.Format("{0} {1}! Err: {2}", 
                    ResourcenLoader.GetString("deviceUpdateStatus_blinking"), 
                    ResourcenLoader.GetString("deviceUpdateStatus_failed"), eE.Message));
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
            }
            finally
            {
                // Runs on both paths, so the client opened for this call is always disposed.
                _discoveryClnt.Dispose();
            }
        }

        /// <summary>
        /// Sends a reset to the device's IP, pauses five seconds, then searches for it by MAC;
        /// returns true only when the device answered, in which case its new discovery data goes
        /// out through OnUpdateDeviceInfo.
        /// </summary>
        public bool DeviceRestart(IPEndPoint pIPEndPoint, string strDeviceIP, string strMACAddr)
        {
            bool bRestartResult = false;
            _strMACAddr = strMACAddr;
            try
            {
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));

                _discoveryClnt = new DiscoveryClientIGS();
 
                //LocalEndPoint to send message
                DiscoveryClient.DiscoveryData data = new DiscoveryClient.DiscoveryData();
                // Only the IP is filled for the reset; FindDevice fills data with the device's
                // answer.
                data.IpAddress = strDeviceIP;
                _discoveryClnt.Init(pIPEndPoint);

                _discoveryClnt.DiscoveryDstPort = 1901;
                _discoveryClnt.DiscoverySrcPort = 0;
                _discoveryClnt.ResetDevice(data);

                // Blocks the calling thread for five seconds before the search begins.
                Thread.Sleep(5000);

                _discoveryClnt.DiscoveryDstPort = 1900;

                // Each attempt waits DiscoveryResponseTimeout; FindDevice keeps trying until the
                // device answers or its 300000 budget is used up.
                if (FindDevice(strMACAddr, DiscoveryClient.DiscoveryResponseTimeout, ref data))
                {
                    OnUpdateDeviceInfo(data);
                    bRestartResult = true;
                }
            }
            catch (Exception eE)
            {
                // An exception leaves bRestartResult false, so the finally block also reports
                // failure.
                OnAddLogInfo(string.Format("{0} {1}! Err: {2}", ResourcenLoader.GetString("deviceUpdateStatus_restarting"),
                    ResourcenLoader.GetString("deviceUpdateStatus_failed"), eE.Message));
            }
            finally
            {
                // Final status and log are reported here once, for success, device not found and
                // exception alike.
                if (bRestartResult)
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
                    OnAddLogInfo(string.Format("{0} {1}", ResourcenLoader.GetString("deviceUpdateStatus_restarting"),
                        ResourcenLoader.GetString("deviceUpdateStatus_ready")));
                }
                else
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
                    OnAddLogInfo(string.Format("{0} {1}", ResourcenLoader.GetString("deviceUpdateStatus_restarting"),
                        ResourcenLoader.GetString("deviceUpdateStatus_failed")));
                }
                _discoveryClnt.Dispose();

            }
            return bRestartResult;
        }

        // Search all IGS devices in subnet
        public DiscoveryClient.DiscoveryData[] SearchDevices(IPEndPoint pIPEndPoint, int nTimeout)
        {
            // Stays null if discovery throws, so the caller then receives null rather than an
            // empty array.
            DiscoveryClient.DiscoveryData[] discoveryArray = null;
            try
            {
                string searchBeginText = String.Format(ResourcenLoader.GetString("deviceHandler_search_devices_begin"), 
                    ResourcenLoader.GetString("deviceType_IGS"));

                OnAddStatusInfo(searchBeginText);

                _discoveryClnt = new DiscoveryClientIGS();

                //LocalEndPoint to send message
                _discoveryClnt.Init(pIPEndPoint);
                discoveryArray = _discoveryClnt.DiscoverDevices(nTimeout);

            }
            catch (Exception eE)
            {
                OnAddLogInfo(string.Format("{0} {1}! Err: {2}",
                    string.Format(ResourcenLoader.GetString("deviceHandler_search_devices_begin"), ResourcenLoader.GetString("deviceType_IGS")),
                    ResourcenLoader.GetString("deviceUpdateStatus_failed"), eE.Message));
            }
            finally
            {
                // Reports a count of 0 when discovery failed.
                string searchEndText = string.Format(ResourcenLoader.GetString("deviceHandler_search_devices_end"),
                    discoveryArray != null ? discoveryArray.Length : 0, ResourcenLoader.GetString("deviceType_IGS"));
                OnAddStatusInfo(searchEndText);
                _discoveryClnt.Dispose();
            }
            return discoveryArray;
        }

        // Start firmware update
        public bool StartUpdate(IPEndPoint pIPEndPoint, string strDeviceIP, string strSubnet, string strGateway,
             string strMACAddr, string strFirmware, int nDiscoveryTimeout)
        {
            // True only when the upload succeeded, the reset was sent and the device was found
            // again by MAC within the retry budget.
            bool bUpdateResult = false;
            _strMACAddr = strMACAddr;
            try
            {
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_start"));
                // The bar runs from 0 here, up to 95 during upload via OnFtpUploadProgress, and to
                // 100 in the finally block whatever the outcome.
                OnSetProgressBarDevice(0);

                // Attached once however often StartUpdate runs.
                _ftpUpdater.OnFtpUploadProgress -= new FtpFirmwareUpdate.UploadProgressEventHandler(OnFtpUploadProgress);
                _ftpUpdater.OnFtpUploadProgress += new FtpFirmwareUpdate.UploadProgressEventHandler(OnFtpUploadProgress);
                // Active FTP for the normal path; the bootloader path uses its own client in
                // passive mode.
                _ftpUpdater.UseActiveFTP = true;

                _discoveryClnt = new DiscoveryClientIGS();
                //LocalEndPoint to send message
                _discoveryClnt.Init(pIPEndPoint);

                FtpFirmwareUpdate.FtpFirmwareUpdateParameter ftpParam = new FtpFirmwareUpdate.FtpFirmwareUpdateParameter();
                ftpParam.User = "app";
                ftpParam.Pwd = "<ftp-password>";
                StringBuilder uri = new StringBuilder("ftp://");
                uri.Append(strDeviceIP);
                // The firmware is written to .app.bin at the device's FTP root; the bootloader
                // path uploads to the same name.
                uri.Append("/.app.bin");
                Uri.TryCreate(uri.ToString(), UriKind.Absolute, out ftpParam.Uri);
                ftpParam.Firmware = strFirmware;
 
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_update_in_progress"));
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_update_in_progress") + "(" + strFirmware + ")");

                FtpFirmwareUpdate.FtpFirmwareUpdateResult _res = new FtpFirmwareUpdate.FtpFirmwareUpdateResult();
                // Starts as failed so that in bootloader mode only a true return from
                // FTPUploadFirmware leads on to the restart.
                _res.FirmwareUpdateSuccessful = false;
                if (!_isInBootloadermode)
                {
                    // BootldMode == False :Start Firmware FTP-Update.
                    _res = _ftpUpdater.StartUploadFirmware(ftpParam);
                }
                else
                {
                        //BootldMode == True :Start Bootloader FTP-Update.
                        _res.FirmwareUpdateSuccessful = FTPUploadFirmware(ftpParam, strDeviceIP, pIPEndPoint);
                }
                
                //FTP-Firmware-Upload - OK
                if (_res.FirmwareUpdateSuccessful)
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
                    OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));

                    DiscoveryClient.DiscoveryData data = new DiscoveryClient.DiscoveryData();                    
                    data.IpAddress = strDeviceIP;

                    _discoveryClnt.DiscoveryDstPort = 1901;
                    _discoveryClnt.DiscoverySrcPort = 0;
                    _discoveryClnt.ResetDevice(data);
                    Thread.Sleep(5000);

                    // The lower-cased MAC is filled in after the reset, which was sent using the
                    // IP alone.
                    data.MacAddress = strMACAddr.ToLower();

                    _discoveryClnt.DiscoveryDstPort = 1900;

                    // Unlike DeviceRestart, each attempt here waits the caller's
                    // nDiscoveryTimeout.
                    if (FindDevice(strMACAddr, nDiscoveryTimeout, ref data))
                    {
                        OnUpdateDeviceInfo(data);
                        bUpdateResult = true;
                    }
                }
            }
            catch (Exception eE)
            {
                // Any exception from upload, reset or search skips the rest and leaves
                // bUpdateResult false.
                OnAddLogInfo(string.Format("{0}! Err: {1}", ResourcenLoader.GetString("deviceUpdateStatus_error"), eE.Message));
            }
            finally
            {
                if (bUpdateResult)
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
                    OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
                }
                else
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
                    OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
                }

                // Sets the bar to 100 even on failure, marking the operation as finished.
                OnSetProgressBarDevice(100);
                _discoveryClnt.Dispose();
            }
            return bUpdateResult;
        }

        public void AbortUpdate()
        {}

        /// <summary>
        /// Repeats FindDeviceWithMacAddress on the current _discoveryClnt until it returns true,
        /// filling _discoverData by ref. After each miss the counter grows by _discoveryTimeout,
        /// the wait of that attempt, and once it reaches 300000 the search stops with false.
        /// Example: a step of 3000 allows 100 misses.
        /// </summary>
        private bool FindDevice(string _macAddr, int _discoveryTimeout, ref DiscoveryClient.DiscoveryData _discoverData)
        {
            int i = 0;
            bool result = true;

            while (_discoveryClnt.FindDeviceWithMacAddress(_macAddr, _discoveryTimeout, ref _discoverData) == false)
            {
                i += _discoveryTimeout;
                if (i >= 300000)
                {
                    result = false;
                    break;
                }
            }
            return result;
        }

        // What is the handler doing now
        public event CurrentDeviceAction _CurrentDeviceAction;
        public void OnSetCurrentDeviceAction(string actionText)
        {
            // Raises nothing when no handler is subscribed; the same check guards every On method
            // below.
            if (_CurrentDeviceAction != null)
                _CurrentDeviceAction(DeviceTypes.dtIGS, _strMACAddr, actionText);
        }

        // Event is thrown when update progress has changed
        public event SetProgressBarDevice _SetProgressBarDevice;
        public void OnSetProgressBarDevice(int Percent)
        {
            if (_SetProgressBarDevice != null)
                _SetProgressBarDevice(DeviceTypes.dtIGS, _strMACAddr, Percent);
        }

        // Called when the FTP upload progress on the device has changed
        public void OnFtpUploadProgress(int percent, FtpFirmwareUpdate.FtpFirmwareUpdateParameter param)
        {
            // Scales upload progress to 95% of the bar, leaving the rest for restart and
            // rediscovery: 100 becomes 95, and 50 becomes 47 because the cast truncates 47.5.
            OnSetProgressBarDevice((int)(percent * 0.95));
        }

        // Event is thrown when status information need to displayed    
        public event AddStatusInfo _AddStatusInfo;
        public void OnAddStatusInfo(string statusText)
        {
            if (_AddStatusInfo != null)
                _AddStatusInfo(_strMACAddr, statusText);
        }
        // Event is thrown when log information need to displayed
        public event AddLogInfo _AddLogInfo;
        public void OnAddLogInfo(string loggingText)
        {
            // Every log line is prefixed with a device-type text from the resources.
            if (_AddLogInfo != null)
                _AddLogInfo(_strMACAddr, string.Format("{0} {1}", ResourcenLoader.GetString("deviceType_IGS"), loggingText));
        }

        public event UpdateDeviceInfo _UpdateDeviceInfo;
        public void OnUpdateDeviceInfo(DiscoveryClient.DiscoveryData data)
        {
            if (_UpdateDeviceInfo != null)
                _UpdateDeviceInfo(_strMACAddr, data);
        }

        /// <summary>
        /// Explicit interface events forward each handler to the matching public event.
        /// </summary>
        event UpdateDeviceInfo IDeviceHandler.UpdateDeviceInfo
        {
            add { _UpdateDeviceInfo += value; }
            remove { _UpdateDeviceInfo -= value; }
        }

        event CurrentDeviceAction IDeviceHandler.CurrentDeviceAction
        {
            add { _CurrentDeviceAction += value; }
            remove { _CurrentDeviceAction -= value; }
        }

        event AddLogInfo IDeviceHandler.AddLogInfo
        {
            add { _AddLogInfo += value; }
            remove { _AddLogInfo -= value; }
        }

        event AddStatusInfo IDeviceHandler.AddStatusInfo
        {
            add { _AddStatusInfo += value; }
            remove { _AddStatusInfo -= value; }
        }

        event SetProgressBarDevice IDeviceHandler.SetProgressBarDevice
        {
            add { _SetProgressBarDevice += value; }
            remove { _SetProgressBarDevice -= value; }
        }

        //------------------------Upload Firmware----------------------
        public bool FTPUploadFirmware(FtpFirmwareUpdate.FtpFirmwareUpdateParameter param, string devIP, IPEndPoint endPoint)
        {
            // Bootloader upload: a fresh passive-mode FTP client bound to the caller's local
            // endpoint sends the firmware file to .app.bin with the same credentials; errors are
            // logged and shown as status and yield false instead of an exception.
            try
            {
                CFtpClient client = new CFtpClient(devIP, param.User, param.Pwd);
                client.LocalEndPoint = endPoint;
                client.UsePassiveMode = true;
                // Reuses OnFtpUploadProgress so both upload paths drive the bar the same way.
                client.OnFtpUploadProgress += new CFtpClient.UploadProgressEventHandler(OnFtpUploadProgress);
                client.Upload(param.Firmware, ".app.bin", false);
            }
            catch (Exception e)
            {
                // Log handling - show error and return
                OnAddLogInfo(e.Message);
                OnAddStatusInfo(e.Message);
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            // Disposes the discovery client left by the last operation.
            if (_discoveryClnt != null)
            {
                _discoveryClnt.Dispose();
            }
        }
    }
}
