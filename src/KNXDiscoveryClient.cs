/*
 * Finds building-automation devices over UDP and reads their names. Init opens a listener on the
 * discovery source port and wraps it in a RemoteCallSync, and every request then goes through that
 * object. Each request writes the caller's IPv4 address into a fixed 14-byte message, and the
 * description request also writes a port. The message is sent, and the method waits up to the
 * given number of milliseconds for replies. The multicast search collects many replies, while the
 * description request takes one reply and the device name is cut out of it. Init must run first,
 * and Dispose releases the sync object before the listener it was built on.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Windows.Forms;

namespace ZenroTix
{
    internal class KNXDiscoveryClient : IDisposable
    {
        private ushort _DiscoverySrcPort = 33334;
        public ushort DiscoverySrcPort
        {
            get { return _DiscoverySrcPort; }
            set { _DiscoverySrcPort = value; }
        }
        protected ushort _DiscoveryDstPort = 3671;
        public ushort DiscoveryDstPort
        {
            get { return _DiscoveryDstPort; }
            set { _DiscoveryDstPort = value; }
        }
        public static ushort DiscoveryResponseTimeout = 2000;

        UdpClientListener _udpClientListener;
        RemoteCallSync _remoteCallSync;

        public void Init(IPEndPoint endPoint)
        {
            // The port of the endpoint passed in is overwritten, so the listener always binds to
            // the discovery source port whatever port the caller set.
            endPoint.Port = _DiscoverySrcPort;
            _udpClientListener = new UdpClientListener();
            _udpClientListener.Start(endPoint);
            // Built after Start, so it wraps a listener that is already running; until Init runs
            // this field is null and every request method ends in its failure return.
            _remoteCallSync = new RemoteCallSync(_udpClientListener);
        }

        public void DiscoveryKNXDevices(int nWaitInMs)
        {
        }
        public RemoteCallSync.UdpSrcData GetKNXDeviceDescription(IPEndPoint localIP, string strIPAddr, int nPort, int nWaitInMs)
        {
            IPAddress ipAddr = IPAddress.Parse(strIPAddr);
            IPEndPoint endPoint = new IPEndPoint(ipAddr, nPort);
            // GetAddressBytes yields four bytes only for IPv4 addresses, and the copying into
            // bytes 8 to 11 below relies on that.
            byte[] ipAddrOfClient = localIP.Address.GetAddressBytes();
            byte[] portOfClient = BitConverter.GetBytes(localIP.Port);
            if (localIP.Port == 0)
            {
                portOfClient = BitConverter.GetBytes(DiscoverySrcPort);
            }
            byte[] bytes = { 6, 16, 2, 3, 0, 14, 8, 1, 0, 0, 0, 0, 0, 0 };
            bytes[8] = ipAddrOfClient[0];
            bytes[9] = ipAddrOfClient[1];
            bytes[10] = ipAddrOfClient[2];
            bytes[11] = ipAddrOfClient[3];
            // Bytes 1 and 0 of the little-endian BitConverter output go in high byte first; for
            // port 33334 (0x8236), bytes 12 and 13 become 0x82 and 0x36.
            bytes[12] = portOfClient[1];
            bytes[13] = portOfClient[0];

            try
            {
                // Blocks for up to nWaitInMs; any exception from sending or waiting ends in the
                // null return below.
                RemoteCallSync.UdpSrcData udpData = _remoteCallSync.SendSync(bytes, endPoint, nWaitInMs);
                return udpData;
            }
            catch (System.Exception)
            {
            	
            }
            return null;
        }
        public string GetKNXDeviceName(IPEndPoint localIP, string strIPAddr, int nPort, int nWaitInMs)
        {
            try
            {
                RemoteCallSync.UdpSrcData udpDesc = GetKNXDeviceDescription(localIP, strIPAddr, nPort, nWaitInMs);
                string name = String.Empty;
                // A reply is used only when bytes 2 and 3 are 0x02 and 0x04 and it is longer than
                // 30 bytes; otherwise the name stays empty.
                if (udpDesc != null && udpDesc.bData[2].Equals(0x02) &&
                    udpDesc.bData[3].Equals(0x04) &&
                    udpDesc.bData.Length > 30)
                {
                    // Takes the 30 bytes starting at offset 30 as ISO 8859-1 text, the name's
                    // encoding in KNXnet/IP, and cuts them at the first NUL, so a shorter name
                    // loses its padding; a reply under 60 bytes makes GetString throw, and the
                    // method returns an empty string.
                    string data = System.Text.Encoding.GetEncoding("iso-8859-1").GetString(udpDesc.bData, 30, 30);
                    int i = data.IndexOf('\x00');
                    if (i != -1)
                        name = data.Substring(0, i);
                    else
                        name = data;
                }

                return name;
            }
            catch (Exception)
            {
                
            }
            return String.Empty;
        }
        public RemoteCallSync.UdpSrcData[] DiscoveryKNXDevices(IPEndPoint localIP, int nWaitInMs)
        {
            IPAddress discoveryMCAddr = IPAddress.Parse("224.0.23.12");
            IPEndPoint endpointMC = new IPEndPoint(discoveryMCAddr, DiscoveryDstPort);
            byte[] ipAddr = localIP.Address.GetAddressBytes();
            byte[] bytes = {6,16,2,1,0,14,8,1, 0,0,0,0,0,0 };
            bytes[8] = ipAddr[0];
            bytes[9] = ipAddr[1];
            bytes[10] = ipAddr[2];
            bytes[11] = ipAddr[3];
            // The answers go to the port the listener is bound to, high byte first.
            bytes[12] = (byte)(DiscoverySrcPort >> 8);
            bytes[13] = (byte)DiscoverySrcPort;

            try{
                RemoteCallSync.UdpSrcData[] udpData =
            _remoteCallSync.SendSyncWaitForMany(bytes, endpointMC, nWaitInMs); 
            return udpData;
            }
            catch (System.Exception)
            {            	
            }
            finally
            {
                // Runs whether the search returns or throws: the sync object is disposed after
                // every search and a fresh one takes its place for the next request. Before Init
                // there is none.
                if (_remoteCallSync != null)
                {
                    _remoteCallSync.Dispose();
                    _remoteCallSync = new RemoteCallSync(_udpClientListener);
                }
            }
            return null;
        }

        public void Dispose()
        {
            // Disposed before the listener because it was created around it; both fields are set
            // to null, so a second Dispose call does nothing.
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
    }
}
