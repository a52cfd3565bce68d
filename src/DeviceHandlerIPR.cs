/*
 * Drives a building-automation IP router unit over the network: it searches for units, makes one
 * blink, restarts it, or updates its firmware from a local TFTP server, and reports every step
 * through events tagged with the unit's MAC address. Each public operation creates fresh discovery
 * clients in the shared fields, uses them, and disposes them in its finally block. An update runs
 * in this order: start the bootloader, start the transfer, then block on _arEvent until the TFTP
 * server's read-finished callback sets it. After that, FindDevice polls by MAC until the unit
 * reappears, restarting it again if it is still in its bootloader, and the KNX client reads its
 * name.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;
using EnerLinxDotCom.Network.Servers;

namespace ZenroTix
{
    class DeviceHandlerIPR : IDeviceHandler, IDisposable
    {
        /// <summary>
        /// Each operation overwrites these with new clients and disposes them when it ends, so they
        /// hold live clients only during a call; Dispose releases whatever is left.
        /// </summary>
        private DiscoveryClientIPR _discoveryClnt = new DiscoveryClientIPR();
        private KNXDiscoveryClient _discoveryClntKNX = new KNXDiscoveryClient();

        /// <summary>
        /// The MAC of the unit being handled. Every event raised by the On* helpers carries it, so
        /// the application can route a message to the right unit.
        /// </summary>
        private string _strMACAddr = String.Empty;

        #region EventHandler
        private event AddLogInfo _addLogInfo = null;
        public event AddLogInfo _AddLogInfo
        {
            // Synchronized makes each add and remove lock on this instance, so subscriptions from
            // several threads cannot overwrite each other.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _addLogInfo += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _addLogInfo -= value; }
        }
        private event AddStatusInfo _addStatusInfo = null;
        public event AddStatusInfo _AddStatusInfo
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _addStatusInfo += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _addStatusInfo -= value; }
        }
        private event SetProgressBarDevice _setProgressBarDevice = null;
        public event SetProgressBarDevice _SetProgressBarDevice
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _setProgressBarDevice += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _setProgressBarDevice -= value; }
        }
        private event CurrentDeviceAction _currentDeviceAction = null;
        public event CurrentDeviceAction _CurrentDeviceAction
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _currentDeviceAction += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _currentDeviceAction -= value; }
        }
        private event UpdateDeviceInfo _updateDeviceInfo = null;
        public event UpdateDeviceInfo _UpdateDeviceInfo
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _updateDeviceInfo += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _updateDeviceInfo -= value; }
        }
        /// <summary>
        /// The interface events feed the same backing delegates with the subscriber itself, so a
        /// remove with an equal delegate, such as a fresh one for the same method, takes it off.
        /// </summary>
        event UpdateDeviceInfo IDeviceHandler.UpdateDeviceInfo
        {
            add { _updateDeviceInfo += value; }
            remove { _updateDeviceInfo -= value; }
        }
        event CurrentDeviceAction IDeviceHandler.CurrentDeviceAction
        {
            add { _currentDeviceAction += value; }
            remove { _currentDeviceAction -= value; }
        }
        event AddLogInfo IDeviceHandler.AddLogInfo
        {
            add { _addLogInfo += value; }
            remove { _addLogInfo -= value; }
        }
        event AddStatusInfo IDeviceHandler.AddStatusInfo
        {
            add { _addStatusInfo += value; }
            remove { _addStatusInfo -= value; }
        }
        event SetProgressBarDevice IDeviceHandler.SetProgressBarDevice
        {
            add { _setProgressBarDevice += value; }
            remove { _setProgressBarDevice -= value; }
        }
        #endregion EventHandler

        #region TFTPEventHandler
        /// <summary>
        /// Exists only during StartUpdate; its callbacks below serve the firmware file, report
        /// progress and signal the end of the transfer.
        /// </summary>
        private TFTPServer _tftpServer = null;
        /// <summary>
        /// The overall progress already reached; TFTP progress is added on top of it.
        /// </summary>
        private int _progressBarMainPercent = 0;
        /// <summary>
        /// The last percentage reported by the TFTP server. StartUpdate treats the transfer as
        /// complete only if this is exactly 100.
        /// </summary>
        private long _FirmwareUpdateProgress = 0;
        /// <summary>
        /// The only path OnGetFile will serve.
        /// </summary>
        private string _firmwareFile = null;
        /// <summary>
        /// Set by OnFinishDoReadRequest to release the thread waiting in StartUpdate.
        /// </summary>
        private System.Threading.AutoResetEvent _arEvent = new System.Threading.AutoResetEvent(false);

        /// <summary>
        /// Serves only the configured firmware file. Both paths are resolved with GetFullPath and
        /// compared case-insensitively, so a relative request that resolves to the same file
        /// matches. Any other name, or no firmware set, throws FileNotFoundException.
        /// </summary>
        private System.IO.Stream OnGetFile(string filename, string mode)
        {
            // The field is read once, so the check and the open use the same path.
            string firmwareFile = _firmwareFile;
            if (String.IsNullOrEmpty(filename) || String.IsNullOrEmpty(firmwareFile) ||
                !String.Equals(System.IO.Path.GetFullPath(filename), System.IO.Path.GetFullPath(firmwareFile), StringComparison.OrdinalIgnoreCase))
            {
                throw new System.IO.FileNotFoundException("Requested file is not available.", filename);
            }
            return new System.IO.FileStream(firmwareFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        }

        private void OnFinishDoReadRequest()
        {
            _arEvent.Set();
        }

        /// <summary>
        /// Maps transfer progress onto the overall bar with a weight of 0.65. With a base of 20 and
        /// 50% transferred, the bar shows 20 + 32.5, truncated to 52; at 100% it shows 85.
        /// </summary>
        private void OnProceedProgress(long percent)
        {
            _FirmwareUpdateProgress = percent;
            OnSetProgressBarDevice((int)(_progressBarMainPercent + (percent * 0.65)));
        }
        #endregion TFTPEventHandler

        /// <summary>
        /// Sends the blink command to the broadcast address carrying the unit's MAC, so no known
        /// device IP is needed. Failures are logged and reported as the current action, never
        /// thrown.
        /// </summary>
        public void DeviceBlink(IPEndPoint pIPEndPoint, string strDeviceIP, string strMACAddr)
        {
            _strMACAddr = strMACAddr;
            try
            {
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_blinking"));
                _discoveryClnt = new DiscoveryClientIPR();
                _discoveryClnt.Init(pIPEndPoint);
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_blinking"));
                DiscoveryClient.DiscoveryData data = new DiscoveryClient.DiscoveryData();
                data.MacAddress = strMACAddr;
                data.IpAddress = IPAddress.Broadcast.ToString();
                // 19000 is the discovery command port used by every operation in this class.
                _discoveryClnt.DiscoveryDstPort = 19000;           //19 * 1000
                _discoveryClnt.BlinkDevice(data, 5000);
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
            }
            catch (Exception ex)
            {
                OnAddLogInfo(string.Format("{0} {1}! Err: {2}", ResourcenLoader.GetString("deviceUpdateStatus_blinking"), ResourcenLoader.GetString("deviceUpdateStatus_failed"), ex.Message));
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
            }
            finally
            {
                // Runs on success and on failure, so the client never outlives the call.
                _discoveryClnt.Dispose();
            }
        }

        /// <summary>
        /// Resets the unit, waits for it to answer discovery again by MAC, then reads its KNX name
        /// and publishes the refreshed data. Returns true only if the unit was found again and no
        /// exception occurred.
        /// </summary>
        public bool DeviceRestart(IPEndPoint pIPEndPoint, string strDeviceIP, string strMACAddr)
        {
            bool result = false;

            _strMACAddr = strMACAddr;
            try
            {
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
                _discoveryClnt = new DiscoveryClientIPR();
                DiscoveryClient.DiscoveryData data = new DiscoveryClient.DiscoveryData();
                data.IpAddress = strDeviceIP;
                data.MacAddress = strMACAddr;
                _discoveryClnt.Init(pIPEndPoint);
                _discoveryClnt.DiscoveryDstPort = 19000;           //19 * 1000
                // A source port of 0 leaves the choice of local port to the system.
                _discoveryClnt.DiscoverySrcPort = 0;
                _discoveryClnt.ResetDevice(data);
                // The unit is given two seconds after the reset before the polling in FindDevice
                // starts.
                Thread.Sleep(2000);
                if (FindDevice(strMACAddr, DiscoveryClient.DiscoveryResponseTimeout, ref data))
                {
                    _discoveryClntKNX = new KNXDiscoveryClient();
                    _discoveryClntKNX.Init(pIPEndPoint);
                    // An empty result keeps the name that discovery supplied.
                    string deviceName = _discoveryClntKNX.GetKNXDeviceName(pIPEndPoint, data.IpAddress, _discoveryClntKNX.DiscoveryDstPort, 5000);
                    if (deviceName.Length > 0)
                    {
                        data.DeviceName = deviceName;
                    }
                    OnUpdateDeviceInfo(data);
                    result = true;
                }                
            }
            catch (Exception ex)
            {
                OnAddLogInfo(string.Format("{0} {1}! Err: {2}", ResourcenLoader.GetString("deviceUpdateStatus_restarting"), ResourcenLoader.GetString("deviceUpdateStatus_failed"), ex.Message));
            }
            finally
            {
                // The final status is set in finally, so every path, including exceptions, ends
                // with either ready or failed.
                if (result)
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
                    OnAddLogInfo(string.Format("{0} {1}", ResourcenLoader.GetString("deviceUpdateStatus_restarting"), ResourcenLoader.GetString("deviceUpdateStatus_ready")));
                }
                else
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
                    OnAddLogInfo(string.Format("{0} {1}", ResourcenLoader.GetString("deviceUpdateStatus_restarting"), ResourcenLoader.GetString("deviceUpdateStatus_failed")));
                }
                _discoveryClnt.Dispose();
                if (_discoveryClntKNX != null)
                {
                    _discoveryClntKNX.Dispose();
                }
            }
            return result;

        }

        /// <summary>
        /// Returns null if discovery failed, otherwise the discovered units with their KNX names
        /// filled in place. If a name query throws, the catch logs it, and the list is still
        /// returned with the remaining names unset.
        /// </summary>
        public DiscoveryClient.DiscoveryData[] SearchDevices(IPEndPoint pIPEndPoint, int nTimeout)
        {
            DiscoveryClient.DiscoveryData[] list = null;
            try
            {
                OnAddStatusInfo(string.Format(ResourcenLoader.GetString("deviceHandler_search_devices_begin"), ResourcenLoader.GetString("deviceType_IPR")));
                _discoveryClnt = new DiscoveryClientIPR();
                _discoveryClntKNX = new KNXDiscoveryClient();
                _discoveryClnt.Init(pIPEndPoint);
                list = _discoveryClnt.DiscoverDevices(nTimeout);
                _discoveryClnt.Dispose();
                // Cleared so the finally block does not dispose this client a second time.
                _discoveryClnt = null;
                if (list != null && list.Length > 0)
                {
                    OnAddStatusInfo(string.Format(ResourcenLoader.GetString("deviceHandler_get_device_names"), ResourcenLoader.GetString("deviceType_IPR")));
                    _discoveryClntKNX.Init(pIPEndPoint);
                    foreach (DiscoveryClient.DiscoveryData data in list)
                    {
                        string deviceName = _discoveryClntKNX.GetKNXDeviceName(pIPEndPoint, data.IpAddress, _discoveryClntKNX.DiscoveryDstPort, 5000);
                        if (deviceName.Length > 0)
                        {
                            data.DeviceName = deviceName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnAddLogInfo(string.Format("{0} {1}! Err: {2}", string.Format(ResourcenLoader.GetString("deviceHandler_search_devices_begin"), ResourcenLoader.GetString("deviceType_IPR")), ResourcenLoader.GetString("deviceUpdateStatus_failed"), ex.Message));
            }
            finally
            {
                if (_discoveryClnt != null)
                {
                    _discoveryClnt.Dispose();
                }
                _discoveryClntKNX.Dispose();
                // Reports 0 units when the list is null.
                OnAddStatusInfo(string.Format(ResourcenLoader.GetString("deviceHandler_search_devices_end"), (list != null ? list.Length : 0), ResourcenLoader.GetString("deviceType_IPR")));
            }
            return list;
        }

        /// <summary>
        /// Returns true only when the transfer reached 100%, the unit was found again, and it runs
        /// outside its bootloader. The bar moves 0, 5 and 20 through the bootloader phase, 20 to 85
        /// during the transfer, and always 100 at the end.
        /// </summary>
        public bool StartUpdate(IPEndPoint pIPEndPoint, string strDeviceIP, string strSubnet, string strGateway, string strMACAddr, string strFirmware, int nDiscoveryTimeout)
        {
            bool result = false;

            _strMACAddr = strMACAddr;
            try
            {
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_start"));
                _progressBarMainPercent = 0;
                // Progress of an earlier run must not pass for this run's finished transfer.
                _FirmwareUpdateProgress = 0;
                OnSetProgressBarDevice(0);
                // TFTP
                _firmwareFile = strFirmware;
                _tftpServer = new TFTPServer();
                // The handlers are attached before Start, so the first read request already has a
                // file source.
                _tftpServer.GetFileHandler += new TFTPServer.GetFileDelegate(OnGetFile);
                _tftpServer.ProceedProgress += new TFTPServer.ProceedProgressDelegate(OnProceedProgress);
                _tftpServer.FinishDoReadRequest += new TFTPServer.FinishDoReadRequestDelegate(OnFinishDoReadRequest);
                _discoveryClnt = new DiscoveryClientIPR();
                _discoveryClntKNX = new KNXDiscoveryClient();

                _discoveryClnt.Init(pIPEndPoint);
                _tftpServer.Start(pIPEndPoint);
                _tftpServer.DeviceType = 1;
                DiscoveryClient.DiscoveryData data = new DiscoveryClient.DiscoveryData();
                data.MacAddress = strMACAddr;
                data.IpAddress = strDeviceIP;
                data.SubNetMask = strSubnet;
                data.Gateway = strGateway;

                OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_starting_bootloader"));
                OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_starting_bootloader"));
                _progressBarMainPercent = 5;
                OnSetProgressBarDevice(5);
                // data is passed by ref, so StartBootloader can update the unit data used for the
                // transfer.
                if (_discoveryClnt.StartBootloader(pIPEndPoint, ref data))
                {
                    _progressBarMainPercent = 20;
                    OnSetProgressBarDevice(20);
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_update_in_progress"));
                    OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_update_in_progress"));
                    // Reset just before the transfer starts, so a signal left over from an earlier
                    // run cannot end the wait at once.
                    _arEvent.Reset();
                    _discoveryClnt.StartFirmwareupdate(pIPEndPoint, data, strFirmware);
                    // Waits up to five minutes; the return value is ignored. On a timeout the
                    // progress check below fails unless the last report was 100, and the result
                    // stays false.
                    _arEvent.WaitOne(5 * 60 * 1000, false);

                    if (_FirmwareUpdateProgress == 100)
                    {
                        _progressBarMainPercent = 95;
                        OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
                        OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
                        // Polls with the caller's per-attempt timeout. The unit's data, including
                        // IsBootloader, is refreshed through ref.
                        if (FindDevice(strMACAddr, nDiscoveryTimeout, ref data))
                        {
                            bool discKNXDevicesRunning = true;
                            // If the unit came back still in its bootloader, DeviceRestart resets
                            // it, raises its own status and device-info events, and the unit is
                            // searched for again.
                            if (data.IsBootloader == true)
                            {
                                _discoveryClnt.Dispose();
                                this.DeviceRestart(pIPEndPoint, data.IpAddress, data.MacAddress);
                                // DeviceRestart disposed its own client in the same field, so the
                                // search below gets a fresh one.
                                _discoveryClnt = new DiscoveryClientIPR();
                                _discoveryClnt.Init(pIPEndPoint);
                                if (!FindDevice(strMACAddr, nDiscoveryTimeout, ref data))
                                {
                                    discKNXDevicesRunning = false;
                                }
                            }
                            if (discKNXDevicesRunning)
                            {
                                _discoveryClntKNX.Init(pIPEndPoint);
                                string deviceName = _discoveryClntKNX.GetKNXDeviceName(pIPEndPoint, data.IpAddress, _discoveryClntKNX.DiscoveryDstPort, 5000);
                                if (deviceName.Length > 0)
                                {
                                    data.DeviceName = deviceName;
                                }
                                else // 2nd try for getting / waiting for the device name
                                {
                                    // A unit that has just booted may not answer the name query
                                    // yet, so it is asked once more after five seconds.
                                    Thread.Sleep(5000);
                                    deviceName = _discoveryClntKNX.GetKNXDeviceName(pIPEndPoint, data.IpAddress, _discoveryClntKNX.DiscoveryDstPort, 5000);
                                    if (deviceName.Length > 0)
                                    {
                                        data.DeviceName = deviceName;
                                    }
                                }
                                OnUpdateDeviceInfo(data);
                                // The device info is published either way, but the update counts
                                // as successful only for a unit outside the bootloader.
                                if (data.IsBootloader == false)
                                {
                                    result = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnAddLogInfo(string.Format("{0}! Err: {1}", ResourcenLoader.GetString("deviceUpdateStatus_error"), ex.Message));
            }
            finally
            {
                if (result)
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
                    OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
                }
                else
                {
                    OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
                    OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
                }
                OnSetProgressBarDevice(100);
                _tftpServer.Stop();
                _tftpServer = null;
                _discoveryClntKNX.Dispose();
                _discoveryClnt.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Has no effect. A running update continues until its wait or its search ends.
        /// </summary>
        public void AbortUpdate()
        {
        }

        /// <summary>
        /// Retries the MAC search until it succeeds or the counted time reaches two minutes. Each
        /// failed attempt adds the _discoveryTimeout it waited to the counter. With 2000 ms, the
        /// loop gives up after 60 misses. It uses the current _discoveryClnt, so the caller must
        /// have initialized that client first.
        /// </summary>
        private bool FindDevice(string _macAddr, int _discoveryTimeout, ref DiscoveryClient.DiscoveryData _discoverData)
        {
            bool found = true;
            int cntTimeout = 0;
            while (!_discoveryClnt.FindDeviceWithMacAddress(_macAddr, _discoveryTimeout, ref _discoverData))
            {
                cntTimeout += _discoveryTimeout;
                if (cntTimeout >= 120 * 1000)
                {
                    found = false;
                    break;
                }
            }
            return found;

        }

        #region Events
        public void OnAddLogInfo(string loggingText)
        {
            if (_addLogInfo != null)
            {
                // The device type name is put before every log line so the line shows which
                // handler produced it.
                _addLogInfo(_strMACAddr, string.Format("{0} {1}", ResourcenLoader.GetString("deviceType_IPR"), loggingText));
            }
        }

        public void OnAddStatusInfo(string statusText)
        {
            if (_addStatusInfo != null)
            {
                _addStatusInfo(_strMACAddr, statusText);
            }
        }
        public void OnSetCurrentDeviceAction(string actionText)
        {
            if (_currentDeviceAction != null)
            {
                // Action and progress events also carry the device type, so the application can
                // tell these units from other handlers' units that share the event.
                _currentDeviceAction(ZenroTix.DeviceTypes.dtIPR, _strMACAddr, actionText);
            }
        }

        public void OnSetProgressBarDevice(int Percent)
        {
            if (_setProgressBarDevice != null)
            {
                _setProgressBarDevice(ZenroTix.DeviceTypes.dtIPR, _strMACAddr, Percent);
            }
        }
        public void OnUpdateDeviceInfo(DiscoveryClient.DiscoveryData data)
        {
            if (_updateDeviceInfo != null)
            {
                _updateDeviceInfo(_strMACAddr, data);
            }
        }
        #endregion Events

        #region IDisposable Members
        /// <summary>
        /// Disposes any clients still held by the fields; each operation has normally disposed its
        /// own already.
        /// </summary>
        public void Dispose()
        {
            if (_discoveryClnt != null)
            {
                _discoveryClnt.Dispose();
            }
            if (_discoveryClntKNX != null)
            {
                _discoveryClntKNX.Dispose();
            }
        }

        #endregion
    }
}
