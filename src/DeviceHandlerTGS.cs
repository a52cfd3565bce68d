/*
 * Drives one device of the TGS type through blink, restart, search and firmware update, and
 * reports each step as log, status, action and progress events tagged with the MAC address most
 * recently passed in. Each public operation creates a fresh discovery client, binds it with Init
 * on the given endpoint and disposes it in its finally block, so _discoveryClnt is live only
 * during one call. StartUpdate runs a fixed sequence: an optional configuration backup, the FTP
 * upload, a reset, rediscovery by MAC, a restore and a second rediscovery. Overall progress is a
 * base percentage held in _progressBarMainPercent plus a scaled share from the backup (20%),
 * upload (60%) or restore (15%) callbacks. The operations block the calling thread and overwrite
 * shared fields, so one instance handles one operation at a time.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace ZenroTix
{
    /// <summary>
    /// The IDeviceHandler events are implemented explicitly and forward to the public
    /// underscore-named events, which the On... methods raise.
    /// </summary>
    class DeviceHandlerTGS : IDeviceHandler, IDisposable
    {
        #region Data
        /// <summary>
        /// Each operation replaces this initial instance before using it, so the handler's Dispose
        /// releases only whichever client was created last.
        /// </summary>
        private DiscoveryClientTGS      _discoveryClnt  = new DiscoveryClientTGS();
        /// <summary>
        /// Kept for the handler's whole lifetime; StartUpdate attaches its upload progress handler
        /// to this one instance.
        /// </summary>
        private FtpFirmwareUpdate       _ftpUpdater     = new FtpFirmwareUpdate(1);
        /// <summary>
        /// Passed with every raised event so the front end can tell which device a message belongs
        /// to; it stays empty until the first operation sets it.
        /// </summary>
        private string                  _strMACAddr     = string.Empty;
        /// <summary>
        /// Share of the device progress bar already covered by finished phases: 0 before the
        /// backup, 20 after it, 80 after the upload and 95 after the restore. Callback percentages
        /// are added on top of it.
        /// </summary>
        private int                     _progressBarMainPercent = 0;
        private bool                    _isInBootloadermode     = false;

        #endregion Data

        #region Properties
        /// <summary>
        /// When true, StartUpdate skips both the configuration backup and the restore, and counts
        /// as successful as soon as the device answers again after the reset.
        /// </summary>
        public bool BootloaderMode
        {
            get { return _isInBootloadermode; }
            set { _isInBootloadermode = value; }
        }

        #endregion // Properties

        #region Public Methods

        /// <summary>
        /// Sends the blink request and waits up to 5000 ms for a reply. The Boolean result of
        /// BlinkDevice is not checked, so "ready" is reported whenever no exception escapes.
        /// </summary>
        public void DeviceBlink(IPEndPoint pIPEndPoint, string strDeviceIP, string strMACAddr)
        {
            _strMACAddr = strMACAddr;
            try
            {
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_blinking"));
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_blinking"));

                _discoveryClnt = new DiscoveryClientTGS();
                _discoveryClnt.Init(pIPEndPoint);

                // Create discoverydata
                DiscoveryClient.DiscoveryData discoveryData = new DiscoveryClient.DiscoveryData();
                // The MAC is lower-cased before it goes into the request data.
                discoveryData.MacAddress = strMACAddr.ToLower();
                discoveryData.IpAddress = strDeviceIP;

                _discoveryClnt.BlinkDevice(discoveryData, 5000);
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
            }
            catch (Exception exp)
            {
                OnAddLogInfo(String.Format("{0} {1}! Err: {2}",
                    ResourcenLoader.GetString("deviceUpdateStatus_blinking"),
                    ResourcenLoader.GetString("deviceUpdateStatus_failed"),
                    exp.Message));

                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
            }
            finally
            {
                // Runs on success and on failure, so the UDP listener bound by Init is always
                // released.
                _discoveryClnt.Dispose();
            }
        }

        /// <summary>
        /// Returns true only if a device with the same MAC answers discovery after the reset. The
        /// final action text and log line are chosen in finally from that result, so an exception
        /// still ends in a "failed" report.
        /// </summary>
        public bool DeviceRestart(IPEndPoint pIPEndPoint, string strDeviceIP, string strMACAddr)
        {
            bool bRet = false;
            _strMACAddr = strMACAddr;

            try
            {
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));

                _discoveryClnt = new DiscoveryClientTGS();
                _discoveryClnt.Init(pIPEndPoint);

                DiscoveryClient.DiscoveryData discoveryData = new DiscoveryClient.DiscoveryData();
                discoveryData.MacAddress = strMACAddr.ToLower();
                discoveryData.IpAddress = strDeviceIP;

                // The reset is sent without waiting for an acknowledgement, so reaching the next
                // line says nothing about whether the device restarted.
                _discoveryClnt.ResetDevice(discoveryData);
                Thread.Sleep(2000);

                // FindDevice repeats discovery until this MAC answers or its attempt counter
                // reaches 300000 ms; on success discoveryData is replaced by the device's fresh
                // answer.
                if (FindDevice(strMACAddr, DiscoveryClient.DiscoveryResponseTimeout, ref discoveryData) == true)
                {
                    // Update device information
                    OnUpdateDeviceInfo(discoveryData);
                    bRet = true;
                }
            }
            catch (Exception exp)
            {
                OnAddLogInfo(String.Format("{0} {1}! Err: {2}",
                    ResourcenLoader.GetString("deviceUpdateStatus_restarting"),
                    ResourcenLoader.GetString("deviceUpdateStatus_failed"),
                    exp.Message));
            }
            finally
            {
                if (bRet == true)
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
                    OnAddLogInfo(String.Format("{0} {1}",
                        ResourcenLoader.GetString("deviceUpdateStatus_restarting"),
                        ResourcenLoader.GetString("deviceUpdateStatus_ready")));
                }
                else
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
                    OnAddLogInfo(String.Format("{0} {1}",
                        ResourcenLoader.GetString("deviceUpdateStatus_restarting"),
                        ResourcenLoader.GetString("deviceUpdateStatus_failed")));
                }
                _discoveryClnt.Dispose();
            }
            return bRet;
        }

        /// <summary>
        /// Returns null, not an empty array, when nothing answers or discovery throws; the closing
        /// status message reports 0 devices in both cases.
        /// </summary>
        public DiscoveryClient.DiscoveryData[] SearchDevices(IPEndPoint pIPEndPoint, int nTimeout)
        {
            DiscoveryClient.DiscoveryData[] deviceData = null;

            try
            {
                OnAddStatusInfo(String.Format(ResourcenLoader.GetString("deviceHandler_search_devices_begin"),
                    ResourcenLoader.GetString("deviceType_TGS")));

                _discoveryClnt = new DiscoveryClientTGS();
                _discoveryClnt.Init(pIPEndPoint);

                // nTimeout is how long the single broadcast waits for answers.
                deviceData = _discoveryClnt.DiscoverDevices(nTimeout);
            }
            catch (Exception exp)
            {
                OnAddLogInfo(String.Format("{0} {1}! Err: {2}",
                    String.Format(ResourcenLoader.GetString("deviceHandler_search_devices_begin"), ResourcenLoader.GetString("deviceType_TGS")),
                    ResourcenLoader.GetString("deviceUpdateStatus_failed"),
                    exp.Message));
            }
            finally
            {
                _discoveryClnt.Dispose();
                OnAddStatusInfo(String.Format(ResourcenLoader.GetString("deviceHandler_search_devices_end"),
                    (deviceData != null) ? deviceData.Length : 0,
                    ResourcenLoader.GetString("deviceType_TGS")));
            }
            return deviceData;
        }

        /// <summary>
        /// Returns true only when the upload succeeded and the device reappeared and, unless in
        /// bootloader mode, the restore succeeded and the device reappeared once more. Any
        /// exception is logged and yields false, and the progress bar always ends at 100.
        /// </summary>
        public bool StartUpdate(IPEndPoint pIPEndPoint, string strDeviceIP, string strSubnet, string strGateway, string strMACAddr, string strFirmware, int nDiscoveryTimeout)
        {
            bool bRet = false;
            _strMACAddr = strMACAddr;

            try
            {
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_start"));
                OnSetProgressBarDevice(0);
                // Resets the base so that 80 or 95 left by an earlier run does not offset this
                // run's progress.
                _progressBarMainPercent = 0;

                // Set firmware progress event, once however often StartUpdate runs
                _ftpUpdater.OnFtpUploadProgress -= new FtpFirmwareUpdate.UploadProgressEventHandler(OnFtpUploadProgress);
                _ftpUpdater.OnFtpUploadProgress += new FtpFirmwareUpdate.UploadProgressEventHandler(OnFtpUploadProgress);
                // The upload uses passive FTP mode.
                _ftpUpdater.UseActiveFTP = false;

                // configure discovery client
                _discoveryClnt = new DiscoveryClientTGS();
                _discoveryClnt.Init(pIPEndPoint);

                // configure configuration manager
                ConfigurationManager cfgMgr = new ConfigurationManager(IPAddress.Parse(strDeviceIP),
                                                                        strMACAddr);
                // The restore reports its progress also when a backup of an earlier run is reused.
                cfgMgr.OnRestoreProgress += new ConfigurationManager.RestoreProgressEventHandler(OnRestoreProgress);

                // if bootloadermode == true then do not try to backup; no backup possible
                if ((_isInBootloadermode == false) && (cfgMgr.ExistLocalBackupFile() == false))
                {
                    // Reached only outside bootloader mode and when no local backup exists.
                    // Because the backup file is deleted only after a successful restore, a backup
                    // left by an earlier failed run is kept and reused instead of being taken
                    // again.
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_backup_progress"));
                    OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_backup_progress"));

                    cfgMgr.OnBackupProgress += new ConfigurationManager.BackupProgressEventHandler(OnBackupProgress);

                    if (!cfgMgr.Backup(1048576))
                    {
                        // A broken-off download is no backup to restore later: it is removed, and
                        // the update stops before the firmware is replaced.
                        cfgMgr.DeleteLocalBackupFile();
                        throw new UpdateToolException(ResourcenLoader.GetString("deviceUpdateStatus_backup_progress") + ResourcenLoader.GetString("deviceUpdateStatus_failed"));
                    }
                    // Backup callbacks fire while the base is still 0 and add percent * 0.2, so a
                    // finished backup shows 20, the value set here.
                    _progressBarMainPercent = 20;
                }

                // configure ftp update parameter
                FtpFirmwareUpdate.FtpFirmwareUpdateParameter ftpUpdateParameter = new FtpFirmwareUpdate.FtpFirmwareUpdateParameter();
                ftpUpdateParameter.User = "app";
                ftpUpdateParameter.Pwd = "<device-ftp-password>";

                StringBuilder sbUri = new StringBuilder("ftp://");
                sbUri.Append(strDeviceIP);
                sbUri.Append("//.appfs.bin");
                Uri.TryCreate(sbUri.ToString(), UriKind.Absolute, out ftpUpdateParameter.Uri);

                ftpUpdateParameter.Firmware = strFirmware;

                // Start Update sequence
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_update_in_progress"));
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_update_in_progress") + "(" + strFirmware + ")");

                // update firmware
                _ftpUpdater.StartUploadFirmware(ftpUpdateParameter);

                // The upload call returns nothing; success is read from _lastResult afterwards, so
                // the upload must be complete when StartUploadFirmware returns.
                if (_ftpUpdater._lastResult.FirmwareUpdateSuccessful == true)
                {
                    // Upload callbacks add percent * 0.6 to the base in effect during the upload,
                    // e.g. 20 + 100 * 0.6 = 80, which this line then fixes.
                    _progressBarMainPercent = 80;

                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
                    OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));

                    // restart device
                    // Create discoverydata
                    DiscoveryClient.DiscoveryData discoveryData = new DiscoveryClient.DiscoveryData();
                    discoveryData.MacAddress = strMACAddr.ToLower();
                    discoveryData.IpAddress = strDeviceIP;
                    _discoveryClnt.ResetDevice(discoveryData);
                    Thread.Sleep(2000);	// do not search immediately ask the device then needs to reset fielddevice ip addr. After reset the device performs an restart afterwards.

                    // nDiscoveryTimeout is the wait of each discovery attempt; FindDevice sets the
                    // overall limit.
                    if (FindDevice(strMACAddr, nDiscoveryTimeout, ref discoveryData) == true)
                    {
                        if (_isInBootloadermode == false)
                        {
                            OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_restore_in_progress"));
                            OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_restore_in_progress"));

                            // Restore callbacks add percent * 0.15 to the base of 80, so a
                            // finished restore shows 95, the value set next.
                            if (cfgMgr.Restore() == true)
                            {
                                // Deleted only after a successful restore, so a failed restore
                                // leaves the backup in place for the next run.
                                cfgMgr.DeleteLocalBackupFile();

                                _progressBarMainPercent = 95;

                                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
                                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));

                                Thread.Sleep(2000); // do not search immediately ask the device then needs to reset fielddevice ip addr. After reset the device performs an restart afterwards.

                                if (FindDevice(strMACAddr, nDiscoveryTimeout, ref discoveryData) == true)
                                {
                                    // Update device information
                                    OnUpdateDeviceInfo(discoveryData);
                                    bRet = true;
                                }
                            }
                            else
                            {
                                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_restore_in_progress") + ResourcenLoader.GetString("deviceUpdateStatus_failed"));
                            }
                        }
                        else
                        {
                            // Update device information
                            OnUpdateDeviceInfo(discoveryData);
                            // In bootloader mode there is no configuration to restore, so the
                            // first rediscovery completes the update.
                            bRet = true;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                OnAddLogInfo(String.Format("{0}! Err: {1}", ResourcenLoader.GetString("deviceUpdateStatus_error"), exp.Message));
            }
            finally
            {
                if (bRet == true)
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
                    OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
                }
                else
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
                    OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_error"));
                }
                // Set on success and failure alike, so the bar always reaches its end.
                OnSetProgressBarDevice(100); // finished
                _discoveryClnt.Dispose();
            }
            return bRet;
        }

        public void AbortUpdate()
        {
        }


        #endregion // Public Methods

        #region Private Methods

        /// <summary>
        /// Each failed round adds _discoveryTimeout, the wait of that round, to the counter, so
        /// with 2000 ms the loop gives up after 300000 / 2000 = 150 failed rounds. Returns true as
        /// soon as one round finds the MAC.
        /// </summary>
        private bool FindDevice(string _macAddr, int _discoveryTimeout, ref DiscoveryClient.DiscoveryData _discoverData)
        {
            int nTimeInMs = 0;
            bool bRet = true;
            //Search device for at most 300000 ms (=300 sec.) after update was finished
            while (_discoveryClnt.FindDeviceWithMacAddress(_macAddr, _discoveryTimeout, ref _discoverData) == false)
            {
                nTimeInMs += _discoveryTimeout;
                if (nTimeInMs >= 300000)
                {
                    bRet = false;
                    break;
                }
            }
            return bRet;
        }

        #endregion // Private Methods


        #region IDeviceHandler implementation


        // IDeviceHandler event implementation
        public event AddLogInfo _AddLogInfo;
        public event AddStatusInfo _AddStatusInfo;
        public event SetProgressBarDevice _SetProgressBarDevice;
        public event CurrentDeviceAction _CurrentDeviceAction;
        public event UpdateDeviceInfo _UpdateDeviceInfo;

        // corresponding member funktions (dataconnection on frontend side)
        event UpdateDeviceInfo IDeviceHandler.UpdateDeviceInfo
        {
            // Subscribers added through the IDeviceHandler interface land on the public events, so
            // the On... methods reach them.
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

        /// <summary>
        /// Maps backup progress into a 20% band: with base 0, a 50% backup shows 0 + 10 = 10.
        /// </summary>
        public void OnBackupProgress(int percent)
        {
            OnSetProgressBarDevice(_progressBarMainPercent + (int)(percent * 0.2)); //20%
        }

        /// <summary>
        /// Maps restore progress into a 15% band: with base 80, a 40% restore shows 80 + 6 = 86.
        /// </summary>
        public void OnRestoreProgress(int percent)
        {
            OnSetProgressBarDevice(_progressBarMainPercent + (int)(percent * 0.15)); //15%
        }

        public void OnSetCurrentDeviceAction(string actionText)
        {
            if (_CurrentDeviceAction != null)
            {
                // Raised only when a subscriber is attached, with the device type fixed to dtTGS
                // and the current MAC.
                _CurrentDeviceAction(DeviceTypes.dtTGS, _strMACAddr, actionText);
            }
        }

        public void OnSetProgressBarDevice(int Percent)
        {
            if (_SetProgressBarDevice != null)
            {
                _SetProgressBarDevice(DeviceTypes.dtTGS, _strMACAddr, Percent);
            }
        }



        /// <summary>
        /// Maps upload progress into a 60% band: with base 20, a 50% upload shows 20 + 30 = 50. The
        /// parameter object is not used.
        /// </summary>
        public void OnFtpUploadProgress(int percent, FtpFirmwareUpdate.FtpFirmwareUpdateParameter param)
        {
            OnSetProgressBarDevice(_progressBarMainPercent + (int)(percent * 0.6)); //60%
        }

        public void OnAddStatusInfo(string statusText)
        {
            if (_AddStatusInfo != null)
            {
                _AddStatusInfo(_strMACAddr, statusText);
            }
        }

        public void OnAddLogInfo(string loggingText)
        {
            if (_AddLogInfo != null)
            {
                // Every log line is prefixed with the localized TGS device-type text.
                _AddLogInfo(_strMACAddr, String.Format("{0} {1}", ResourcenLoader.GetString("deviceType_TGS"), loggingText));
            }
        }

        public void OnUpdateDeviceInfo(DiscoveryClient.DiscoveryData data)
        {
            if (_UpdateDeviceInfo != null)
            {
                _UpdateDeviceInfo(_strMACAddr, data);
            }
        }
        #endregion IDeviceHandler implementation

        #region IDisposable implementation

        /// <summary>
        /// Disposes only the most recently created client; each operation has already disposed its
        /// own client in its finally block.
        /// </summary>
        public void Dispose()
        {
            if (_discoveryClnt != null)
            {
                _discoveryClnt.Dispose();
            }
        }
        #endregion // IDisposable implementation
    }
}
