/*
 * Wraps a UdpClient with a background thread that blocks on Receive and raises DataReceived for
 * every datagram along with the sender's endpoint. Start binds a socket and launches the thread.
 * Stop closes the socket, which ends the receive loop, waits for the thread, and then leaves an
 * unbound client in place for SendTo. Handlers run on the worker thread, not on the caller's
 * thread.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace ZenroTix
{
    public class UdpClientListener : IDisposable
    {
        /// <summary>
        /// Receives the datagram bytes and the address and port they came from.
        /// </summary>
        public delegate void UDPRecvListener(byte[] pData, IPEndPoint pIPEndPoint);
        public event UDPRecvListener DataReceived;

        private Thread _thread;
        private UdpClient _udpClient;

        private int _port;

        public UdpClientListener()
        {
            _udpClient = new UdpClient();
        }

        public UdpClientListener(IPEndPoint ipLocalEndPoint)
        {
            _udpClient = new UdpClient(ipLocalEndPoint);
        }

        public void Start(IPEndPoint ipLocalEndPoint)
        {
            // The client of the constructor or of Stop is released first, which also frees an
            // endpoint the constructor bound.
            _udpClient.Close();
            _udpClient = new UdpClient(ipLocalEndPoint);
            _port = ipLocalEndPoint.Port;
            _thread = new Thread(new ThreadStart(UDPWorkerThreadFunc));
            _thread.Start();
        }


        public void Start(int port)
        {
            _udpClient.Close();
            _udpClient = new UdpClient(port);
            _port = port;
            _thread = new Thread(new ThreadStart(UDPWorkerThreadFunc));
            _thread.Start();
        }

        ////IDispose 的一部分
        public void Dispose()
        {
            Stop();
            // Stop leaves a fresh client for SendTo, which is not needed any more.
            _udpClient.Close();
        }

        // Stop the thread
        public void Stop()
        {
            // Closing the socket makes the blocking Receive in the worker throw a SocketException,
            // which ends its loop so that the Join below can return.
            _udpClient.Close();

            if ((_thread != null)
               && (_thread.IsAlive)) // Only if it is running ...
            {
                _thread.Join();
            }
            
            // A fresh unbound client keeps SendTo usable after stopping; the next Start replaces
            // it.
            _udpClient = new UdpClient(); // Reset the listener
        }

        public int SendTo(IPEndPoint pIpPort, byte[] bData, int pBytes)
        {
            // Sends the first pBytes bytes of bData to pIpPort and returns the number of bytes
            // sent.
            return _udpClient.Send(bData, pBytes, pIpPort);
        }

        ////UDP接收数据并处理线程
        public void UDPWorkerThreadFunc()
        {
            if (_udpClient != null)
            {
                try
                {
                    while (true)
                    {
                        byte[] receiveBytes;
                        // Receive overwrites this with the sender's real address and port.
                        IPEndPoint ipRemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                        try
                        {
                            receiveBytes = _udpClient.Receive(ref ipRemoteEndPoint);
                        }
                        // A reset report, as Windows gives after a send to a port where nothing
                        // listens, is no reason to stop receiving.
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            continue;
                        }

                        // Without subscribers, datagrams are still read and simply dropped.
                        if (DataReceived != null)
                        {
                            DataReceived(receiveBytes, ipRemoteEndPoint);
                        }
                    }
                }
                catch (SocketException)
                {
                }
                // Mono ends the blocking Receive of a closed socket with this exception instead.
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }



}
