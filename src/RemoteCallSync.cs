/*
 * Turns the fire-and-forget datagrams of a running UdpClientListener into request and answer
 * calls. It subscribes to the listener's DataReceived event and queues every datagram that
 * arrives while a call waits. SendASync only sends. SendSync sends and returns the first answer
 * within the given time, or throws UpdateToolException. SendSyncWaitForMany sends and collects
 * every answer within the given time. Datagrams that arrive while no call waits are dropped, so
 * an answer always belongs to the latest request. Dispose unsubscribes from the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace ZenroTix
{
    public class RemoteCallSync : IDisposable
    {
        /// <summary>
        /// One received datagram with the address and port it came from.
        /// </summary>
        public class UdpSrcData
        {
            public byte[] bData;
            public IPEndPoint ipEndPoint;
        }

        private UdpClientListener _udpClientListener;
        private List<UdpSrcData> _received = new List<UdpSrcData>();
        private bool _waiting = false;

        public RemoteCallSync(UdpClientListener udpClientListener)
        {
            _udpClientListener = udpClientListener;
            _udpClientListener.DataReceived += OnDataReceived;
        }

        /// <summary>
        /// Sends data to endpoint and returns at once.
        /// </summary>
        public void SendASync(byte[] data, IPEndPoint endpoint)
        {
            _udpClientListener.SendTo(endpoint, data, data.Length);
        }

        /// <summary>
        /// Sends data and waits up to nWaitInMs for the first answer. No answer in that time throws
        /// UpdateToolException.
        /// </summary>
        public UdpSrcData SendSync(byte[] data, IPEndPoint endpoint, int nWaitInMs)
        {
            UdpSrcData[] answers = Send(data, endpoint, nWaitInMs, true);
            if (answers.Length == 0)
            {
                throw new UpdateToolException(string.Format("No answer from {0} within {1} ms", endpoint, nWaitInMs));
            }
            return answers[0];
        }

        /// <summary>
        /// Sends data and returns every answer that arrives within nWaitInMs, an empty array when
        /// none does.
        /// </summary>
        public UdpSrcData[] SendSyncWaitForMany(byte[] data, IPEndPoint endpoint, int nWaitInMs)
        {
            return Send(data, endpoint, nWaitInMs, false);
        }

        private UdpSrcData[] Send(byte[] data, IPEndPoint endpoint, int nWaitInMs, bool bFirstOnly)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(nWaitInMs);
            lock (_received)
            {
                _received.Clear();
                _waiting = true;
            }
            try
            {
                SendASync(data, endpoint);
                lock (_received)
                {
                    while (!(bFirstOnly && _received.Count > 0))
                    {
                        int nRemaining = (int)(deadline - DateTime.Now).TotalMilliseconds;
                        if (nRemaining <= 0)
                        {
                            break;
                        }
                        Monitor.Wait(_received, nRemaining);
                    }
                    return _received.ToArray();
                }
            }
            finally
            {
                lock (_received)
                {
                    _waiting = false;
                    _received.Clear();
                }
            }
        }

        private void OnDataReceived(byte[] pData, IPEndPoint pIPEndPoint)
        {
            lock (_received)
            {
                if (_waiting)
                {
                    _received.Add(new UdpSrcData { bData = pData, ipEndPoint = pIPEndPoint });
                    Monitor.PulseAll(_received);
                }
            }
        }

        public void Dispose()
        {
            _udpClientListener.DataReceived -= OnDataReceived;
        }
    }
}
