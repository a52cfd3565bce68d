/*
 * Handles a single device family through a discovery client that finds, blinks, resets and boots
 * devices, and a second client that reads each device's name over port 3671. A firmware update
 * runs in a fixed order: start a TFTP server, put the device into its bootloader, start the
 * transfer, block until the TFTP server reports the read finished, then search for the device
 * again. Every public operation first stores the target MAC address, which the On* helpers attach
 * to each log, status, progress and device-info event. The discovery client fields are replaced at
 * the start of each operation and disposed in its finally block.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;

using EnerLinxDotCom.Network.Servers;

namespace ZenroTix
{
	/// <summary>
	/// The interface events are implemented explicitly and forward to the public event fields, so
	/// subscribers added through either route are raised by the same On* helpers.
	/// </summary>
	class DeviceHandlerIPS : IDeviceHandler, IDisposable
	{
		public event AddLogInfo _AddLogInfo;
		public event AddStatusInfo _AddStatusInfo;
		public event SetProgressBarDevice _SetProgressBarDevice;		
		public event CurrentDeviceAction _CurrentDeviceAction;
		public event UpdateDeviceInfo _UpdateDeviceInfo;
		#region EventsRegister for IDeviceHandler inteface
		// events registration is explicitly
		event UpdateDeviceInfo IDeviceHandler.UpdateDeviceInfo
		{
			add { this._UpdateDeviceInfo += value; }
			remove { this._UpdateDeviceInfo -= value; }
		}

		event CurrentDeviceAction IDeviceHandler.CurrentDeviceAction
		{
			add { this._CurrentDeviceAction += value; }
			remove { this._CurrentDeviceAction -= value; }
		}

		event AddLogInfo IDeviceHandler.AddLogInfo
		{
			add { this._AddLogInfo += value; }
			remove { this._AddLogInfo -= value; }
		}

		event AddStatusInfo IDeviceHandler.AddStatusInfo
		{
			add { this._AddStatusInfo += value; }
			remove { this._AddStatusInfo -= value; }
		}

		event SetProgressBarDevice IDeviceHandler.SetProgressBarDevice
		{
			add { this._SetProgressBarDevice += value; }
			remove { this._SetProgressBarDevice -= value; }
		}
		#endregion

		/// <summary>
		/// Exists only while StartUpdate runs; it is created there and set back to null in its
		/// finally block.
		/// </summary>
		private TFTPServer _tftpServer = null;
		private DiscoveryClientIPS _discoveryClnt = new DiscoveryClientIPS();
		private KNXDiscoveryClient _discoveryClntKNX = new KNXDiscoveryClient();
		private string _strMACAddr = string.Empty;
		private string _strFirmwareFile = string.Empty;
		/// <summary>
		/// Released by OnFinishDoReadRequest on the TFTP server's callback, ending StartUpdate's
		/// wait before its five-minute limit.
		/// </summary>
		private AutoResetEvent _arEvent = new AutoResetEvent(false);
		/// <summary>
		/// Base value that OnProceedProgress adds TFTP progress to, so transfer progress continues
		/// from the bootloader stage.
		/// </summary>
		private int _progressBarMainPercent = 0;
		/// <summary>
		/// Last transfer percent from the TFTP server; StartUpdate treats only exactly 100 as a
		/// completed transfer.
		/// </summary>
		private long _FirmwareUpdateProgress = 0;

		public DeviceHandlerIPS()
		{
		}

		/// <summary>
		/// Addresses the blink request to the broadcast address and picks the target by MAC, on
		/// discovery port 19000 with a 5000 timeout. Failures are reported through events and never
		/// thrown.
		/// </summary>
		public void DeviceBlink(IPEndPoint pIPEndPoint, string strDeviceIP, string strMACAddr)
		{
			_strMACAddr = strMACAddr;
			try
			{
				OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_blinking"));
				_discoveryClnt = new DiscoveryClientIPS();
				_discoveryClnt.Init(pIPEndPoint);
				OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_blinking"));
				DiscoveryClient.DiscoveryData data = new DiscoveryClient.DiscoveryData();
				data.MacAddress = strMACAddr;
				data.IpAddress = IPAddress.Broadcast.ToString();
				_discoveryClnt.DiscoveryDstPort = 19000;
				_discoveryClnt.BlinkDevice(data, 5000);
				OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
			}
			catch (System.Exception ex)
			{
				OnAddLogInfo(string.Format("{0} {1}! Err: {2}", ResourcenLoader.GetString("deviceUpdateStatus_blinking"), ResourcenLoader.GetString("deviceUpdateStatus_failed"), ex.Message));
				OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
			}
			finally
			{
				_discoveryClnt.Dispose();
			}
		}

		/// <summary>
		/// Sends a reset, pauses two seconds, then repeats the MAC search until the device answers
		/// or FindDevice gives up. On success the device name is read and sent with the fresh
		/// discovery data through UpdateDeviceInfo. The finally block reports ready or failed from
		/// bResult, so an exception produces the failed messages.
		/// </summary>
		public bool DeviceRestart(IPEndPoint pIPEndPoint, string strDeviceIP, string strMACAddr)
		{
			bool bResult = false;
			_strMACAddr = strMACAddr;
			try
			{
				OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
				OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
				_discoveryClnt = new DiscoveryClientIPS();
				DiscoveryClient.DiscoveryData discoverData = new DiscoveryClient.DiscoveryData();
				discoverData.IpAddress = strDeviceIP;
				discoverData.MacAddress = strMACAddr;
				_discoveryClnt.Init(pIPEndPoint);
				_discoveryClnt.DiscoveryDstPort = 19000;
                _discoveryClnt.DiscoverySrcPort = 0;
                _discoveryClnt.ResetDevice(discoverData);
                System.Threading.Thread.Sleep(2000);
                if (FindDevice(strMACAddr, DiscoveryClient.DiscoveryResponseTimeout, ref discoverData) == true)
				{
					_discoveryClntKNX = new KNXDiscoveryClient();
					_discoveryClntKNX.Init(pIPEndPoint);
					string strDeviceName = _discoveryClntKNX.GetKNXDeviceName(pIPEndPoint, discoverData.IpAddress, _discoveryClntKNX.DiscoveryDstPort, 5000);
					// An empty name leaves the name from discovery unchanged.
					if (strDeviceName.Length > 0)
						discoverData.DeviceName = strDeviceName;
					OnUpdateDeviceInfo(discoverData);
					bResult = true;
				}
				
			}
			catch (System.Exception ex)
			{
				OnAddLogInfo(string.Format("{0} {1}! Err: {2}", ResourcenLoader.GetString("deviceUpdateStatus_restarting"), ResourcenLoader.GetString("deviceUpdateStatus_failed"), ex.Message));
			}
			finally
			{
				if (bResult)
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
					_discoveryClntKNX.Dispose();
			}
			return bResult;
		}

		/// <summary>
		/// Returns null when discovery throws; otherwise it returns the array from DiscoverDevices,
		/// which may be empty. Each found device gets one name query with a 2000 timeout. The
		/// closing status reports 0 devices when the result is null.
		/// </summary>
		public DiscoveryClient.DiscoveryData[] SearchDevices(IPEndPoint pIPEndPoint, int nTimeout)
		{
			DiscoveryClient.DiscoveryData[] listDevices = null;
			try
			{				
				OnAddStatusInfo(string.Format(ResourcenLoader.GetString("deviceHandler_search_devices_begin"), ResourcenLoader.GetString("deviceType_IPS")));
                _discoveryClnt = new DiscoveryClientIPS();
                _discoveryClntKNX = new KNXDiscoveryClient();
				_discoveryClnt.Init(pIPEndPoint);
				listDevices = _discoveryClnt.DiscoverDevices(nTimeout);
				if ((listDevices != null) && (listDevices.Length > 0))
				{
					OnAddStatusInfo(string.Format(ResourcenLoader.GetString("deviceHandler_get_device_names"), ResourcenLoader.GetString("deviceType_IPS")));
					_discoveryClntKNX.Init(pIPEndPoint);
					foreach (DiscoveryClient.DiscoveryData device in listDevices)
					{
						// Sets the name on the device object inside the returned array, so the
						// caller receives the names with the discovery results.
						string strDeviceName = _discoveryClntKNX.GetKNXDeviceName(pIPEndPoint, device.IpAddress, _discoveryClntKNX.DiscoveryDstPort, 2000);
						if (strDeviceName.Length > 0)
							device.DeviceName = strDeviceName;
					}
				}
			}
			catch (System.Exception ex)
			{
				OnAddLogInfo(string.Format("{0} {1}! Err: {2}", string.Format(ResourcenLoader.GetString("deviceHandler_search_devices_begin"), ResourcenLoader.GetString("deviceType_IPS")), ResourcenLoader.GetString("deviceUpdateStatus_failed"), ex.Message));
			}
			finally
			{
				_discoveryClnt.Dispose();
				_discoveryClntKNX.Dispose();
				OnAddStatusInfo(string.Format(ResourcenLoader.GetString("deviceHandler_search_devices_end"), listDevices != null ? listDevices.Length : 0, ResourcenLoader.GetString("deviceType_IPS")));
			}
			return listDevices;
		}

		/// <summary>
		/// Returns true only when the transfer reaches 100 percent, the device is found again, and
		/// it is no longer in its bootloader. Progress goes 0, then 5 before the bootloader is
		/// started, then 20 once it is running, then 20 to 85 during the transfer, and always ends
		/// at 100 in the finally block.
		/// </summary>
		public bool StartUpdate(IPEndPoint pIPEndPoint,
								string strDeviceIP,
								string strSubnet,
								string strGateway,
								string strMACAddr,
								string strFirmware,
								int nDiscoveryTimeout)
		{
			bool bResult = false;
			_strMACAddr = strMACAddr;
			_strFirmwareFile = strFirmware;
			
			try
			{
				OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_start"));
				_progressBarMainPercent = 0;
				// Progress of an earlier run must not pass for this run's finished transfer.
				_FirmwareUpdateProgress = 0;
				OnSetProgressBarDevice(0);

				// The handlers must be attached before Start so the first file request and
				// progress callback reach this instance.
				_tftpServer = new TFTPServer();
				_tftpServer.GetFileHandler += new TFTPServer.GetFileDelegate(OnGetFile);
				_tftpServer.ProceedProgress += new TFTPServer.ProceedProgressDelegate(OnProceedProgress);
				_tftpServer.FinishDoReadRequest += new TFTPServer.FinishDoReadRequestDelegate(OnFinishDoReadRequest);
				_discoveryClnt = new DiscoveryClientIPS();
				_discoveryClntKNX = new KNXDiscoveryClient();
				_discoveryClnt.Init(pIPEndPoint);
				_tftpServer.Start(pIPEndPoint);
                _tftpServer.DeviceType = 0;

				DiscoveryClient.DiscoveryData discoveryData = new DiscoveryClient.DiscoveryData();
				discoveryData.MacAddress = strMACAddr;
				discoveryData.IpAddress = strDeviceIP;
				discoveryData.SubNetMask = strSubnet;
				discoveryData.Gateway = strGateway;

				this.OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_starting_bootloader"));
				this.OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_starting_bootloader"));
				_progressBarMainPercent = 5;
				OnSetProgressBarDevice(5);

				if (_discoveryClnt.StartBootloader(pIPEndPoint, ref discoveryData))
				{
					_progressBarMainPercent = 20;
					OnSetProgressBarDevice(20);
					this.OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_update_in_progress"));
					this.OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_update_in_progress"));

					// Clears any signal left from an earlier run so WaitOne waits for this
					// transfer's completion.
					_arEvent.Reset();

					_discoveryClnt.StartFirmwareupdate(pIPEndPoint, discoveryData, strFirmware);

					// wait until complete update or timeout
					_arEvent.WaitOne(1000 * 60 * 5, false);
					// A timeout and a transfer that ended early both fail this check, because only
					// a progress value of exactly 100 counts.
					if (this._FirmwareUpdateProgress == 100)
					{
						_progressBarMainPercent = 95;
						OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
						OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_restarting"));
						if (FindDevice(strMACAddr, nDiscoveryTimeout, ref discoveryData))
						{
							bool resultFindDevice = true;
							// A device still in its bootloader after the transfer is restarted and
							// searched for once more. DeviceRestart creates its own discovery
							// clients, stores them in the same fields and emits its own ready or
							// failed messages.
							if (discoveryData.IsBootloader == true)
							{
								// if find device in bootloader, restart and wait until device restarted ....
								// only for IPS devices -> on boot loader state, IPS devices not switch off own power
								_discoveryClnt.Dispose();
								DeviceRestart(pIPEndPoint, discoveryData.IpAddress, discoveryData.MacAddress);
								// DeviceRestart disposed its own client in the same field, so the
								// search below gets a fresh one.
								_discoveryClnt = new DiscoveryClientIPS();
								_discoveryClnt.Init(pIPEndPoint);
								if (!FindDevice(strMACAddr, nDiscoveryTimeout, ref discoveryData))
									resultFindDevice = false;
							}
							if (resultFindDevice == true)
							{

								_discoveryClntKNX.Init(pIPEndPoint);
								// wait until search device name interrupted or success
								String strDeviceName = _discoveryClntKNX.GetKNXDeviceName(pIPEndPoint, discoveryData.IpAddress, _discoveryClntKNX.DiscoveryDstPort, 5000);
								if (strDeviceName.Length > 0)
								{
									discoveryData.DeviceName = strDeviceName;
								}
								else
								{
									// if first try interrupted, then try again
									System.Threading.Thread.Sleep(5000);
									// Second and last attempt after a 5 s pause; if it also
									// returns an empty string, the name from discovery is kept.
									strDeviceName = _discoveryClntKNX.GetKNXDeviceName(pIPEndPoint, discoveryData.IpAddress, _discoveryClntKNX.DiscoveryDstPort, 5000);
									if (strDeviceName.Length > 0)
									{
										discoveryData.DeviceName = strDeviceName;
									}
								}
								OnUpdateDeviceInfo(discoveryData);
								// Device info is reported even for a device still in its
								// bootloader, but such a device counts as a failed update.
								if (discoveryData.IsBootloader == false)
									bResult = true;
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				this.OnAddLogInfo(string.Format("{0}! Err: {1}", ResourcenLoader.GetString("deviceUpdateStatus_error"), ex.Message));
			}
			finally
			{
				if (bResult)
				{
					this.OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
					this.OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_ready"));
				}
				else
				{
					this.OnSetCurrentDeviceAction(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
					this.OnAddLogInfo(ResourcenLoader.GetString("deviceUpdateStatus_failed"));
				}
				// Runs on every path, so the bar reaches 100 whether the update succeeded or
				// failed.
				OnSetProgressBarDevice(100);
				_tftpServer.Stop();
				_tftpServer = null;
				_discoveryClnt.Dispose();
				_discoveryClntKNX.Dispose();
			}
			return bResult;
		}

		/// <summary>
		/// Serves only the firmware file chosen in StartUpdate, opening a new read-only stream for
		/// each request. Any other name, or a call when no firmware file is set, throws
		/// FileNotFoundException.
		/// </summary>
		Stream OnGetFile(String filename, String mode)
		{
			string firmwareFile = _strFirmwareFile;
			if (!string.IsNullOrEmpty(firmwareFile) && !string.IsNullOrEmpty(filename) && IsFirmwareFileRequest(filename, firmwareFile))
				return new FileStream(firmwareFile, FileMode.Open, FileAccess.Read);
			throw new FileNotFoundException("File not found.", filename);
		}

		/// <summary>
		/// Accepts three forms, all case-insensitive: the exact configured path, its bare file
		/// name, or any path that resolves to the same full path. For example, with firmware
		/// C:\fw\app.bin a request for APP.BIN matches the second test; a relative request is
		/// resolved against the current directory in the third.
		/// </summary>
		private static bool IsFirmwareFileRequest(string requestedName, string firmwareFile)
		{
			if (string.Equals(requestedName, firmwareFile, StringComparison.OrdinalIgnoreCase))
				return true;
			if (string.Equals(requestedName, Path.GetFileName(firmwareFile), StringComparison.OrdinalIgnoreCase))
				return true;
			return string.Equals(Path.GetFullPath(requestedName), Path.GetFullPath(firmwareFile), StringComparison.OrdinalIgnoreCase);
		}
		void OnFinishDoReadRequest()
		{
			this._arEvent.Set();
		}
		/// <summary>
		/// Maps the transfer's 0 to 100 onto 65 points above the base. With a base of 20, 50
		/// percent gives 20 + 32.5, which is truncated to 52, and 100 percent gives 85.
		/// </summary>
		void OnProceedProgress(long percent)
		{
			_FirmwareUpdateProgress = percent;
			OnSetProgressBarDevice((int)(_progressBarMainPercent + (percent * 0.65)));
		}

		public void AbortUpdate()
		{
		}

		public void Dispose()
		{
			if (_discoveryClnt != null)
				_discoveryClnt.Dispose();
			if (_discoveryClntKNX != null)
				_discoveryClntKNX.Dispose();
		}

		/// <summary>
		/// Retries the MAC search until it succeeds or the summed time reaches 120000 ms. Each
		/// failed try adds the _discoveryTimeout it waited. For example, a timeout of 2000 allows
		/// 60 failed tries. On success, _discoverData holds the device's current data.
		/// </summary>
		private bool FindDevice(string _macAddr, int _discoveryTimeout, ref DiscoveryClient.DiscoveryData _discoverData)
		{
			int nSearchTime = 0;
			bool result = true;
			while (_discoveryClnt.FindDeviceWithMacAddress(_macAddr, _discoveryTimeout, ref _discoverData) == false)
			{
				nSearchTime += _discoveryTimeout;
				if (nSearchTime >= 120000)
				{
					result = false;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Prefixes the device-type text to every log line; status, action and progress events
		/// carry no such prefix.
		/// </summary>
		public void OnAddLogInfo(string loggingText)
		{
			if (this._AddLogInfo != null)
				this._AddLogInfo(this._strMACAddr, string.Format("{0} {1}", ResourcenLoader.GetString("deviceType_IPS"), loggingText));
		}
		public void OnAddStatusInfo(string statusText)
		{
			if (this._AddStatusInfo != null)
				this._AddStatusInfo(this._strMACAddr, statusText);
		}
		public void OnSetCurrentDeviceAction(string actionText)
		{
			if (this._CurrentDeviceAction != null)
				this._CurrentDeviceAction(DeviceTypes.dtIPS, this._strMACAddr, actionText);
		}
		public void OnSetProgressBarDevice(int Percent)
		{
			if (this._SetProgressBarDevice != null)
				this._SetProgressBarDevice(DeviceTypes.dtIPS, this._strMACAddr, Percent);
		}
		/// <summary>
		/// Sends the stored MAC as the key together with the new data, so a listener can match the
		/// update to the row it had before the device changed.
		/// </summary>
		public void OnUpdateDeviceInfo(DiscoveryClient.DiscoveryData data)
		{
			if (this._UpdateDeviceInfo != null)
				this._UpdateDeviceInfo(this._strMACAddr, data);
		}

	}
}
