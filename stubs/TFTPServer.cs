/*
 * Stand-in for an outside library: a small TFTP read-only server (RFC 1350) that the IPR and IPS
 * handlers start to hand firmware to a unit in its bootloader. Start binds UDP port 69 on the
 * address of the given local endpoint and waits for read requests there. Each request is served
 * from a new ephemeral port (its transfer ID) on its own thread: GetFileHandler supplies the
 * stream, the bytes go out unchanged in 512-byte blocks, each block is sent again after a
 * timeout a few times, and ProceedProgress reports the acknowledged share, ending at exactly 100.
 * FinishDoReadRequest is raised once the last block is acknowledged. If GetFileHandler throws,
 * the client gets an error packet instead. Write requests are refused with an error packet.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EnerLinxDotCom.Network.Servers
{
    public class TFTPServer
    {
        public delegate Stream GetFileDelegate(string filename, string mode);
        public delegate void ProceedProgressDelegate(long percent);
        public delegate void FinishDoReadRequestDelegate();

        /// <summary>
        /// Opens the requested file; an exception or null sends an error packet to the client.
        /// </summary>
        public event GetFileDelegate GetFileHandler;
        /// <summary>
        /// Acknowledged share of the file in percent, raised only when the value changes.
        /// </summary>
        public event ProceedProgressDelegate ProceedProgress;
        /// <summary>
        /// Raised after the client acknowledged the last block of a transfer.
        /// </summary>
        public event FinishDoReadRequestDelegate FinishDoReadRequest;

        /// <summary>
        /// Set by the handlers (0 for IPS, 1 for IPR); the transfer does not depend on it.
        /// </summary>
        public int DeviceType { get; set; }

        private const int TftpPort = 69;
        private const int BlockSize = 512;
        private const int AckTimeout = 3000; // ms
        private const int MaxRetries = 5;

        private const ushort OpRead = 1;
        private const ushort OpData = 3;
        private const ushort OpAck = 4;
        private const ushort OpError = 5;

        private volatile UdpClient _listener;
        private IPAddress _localAddress;

        /// <summary>
        /// Binds port 69 on localEndPoint's address (its port is not used) and starts listening.
        /// </summary>
        public void Start(IPEndPoint localEndPoint)
        {
            _localAddress = localEndPoint.Address;
            _listener = new UdpClient(new IPEndPoint(_localAddress, TftpPort));
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start(_listener);
        }

        /// <summary>
        /// Closes port 69; transfers already running finish or time out on their own ports.
        /// </summary>
        public void Stop()
        {
            UdpClient listener = _listener;
            _listener = null;
            if (listener != null)
                listener.Close();
        }

        private void Listen(object state)
        {
            UdpClient listener = (UdpClient)state;
            while (true)
            {
                IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
                byte[] packet;
                try
                {
                    packet = listener.Receive(ref client);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // Stop ends the loop; anything else (e.g. an ICMP reset) is skipped.
                    if (_listener != listener)
                        return;
                    continue;
                }

                if (packet.Length < 2)
                    continue;
                if (GetOpcode(packet) != OpRead)
                {
                    SendError(listener, client, 4, "Only read requests are served.");
                    continue;
                }
                // RRQ: opcode, filename, 0, mode, 0 (further options are ignored).
                string[] fields = Encoding.ASCII.GetString(packet, 2, packet.Length - 2).Split('\0');
                string filename = fields[0];
                string mode = fields.Length > 1 ? fields[1] : "octet";
                Thread transfer = new Thread(delegate() { DoReadRequest(client, filename, mode); });
                transfer.IsBackground = true;
                transfer.Start();
            }
        }

        /// <summary>
        /// Sends the file to client from a new port and reports progress after each acknowledged
        /// block. Gives up silently when a block stays unacknowledged after MaxRetries resends or
        /// the client sends an error.
        /// </summary>
        private void DoReadRequest(IPEndPoint client, string filename, string mode)
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(_localAddress, 0)))
            {
                Stream file = null;
                try
                {
                    GetFileDelegate getFile = GetFileHandler;
                    if (getFile != null)
                        file = getFile(filename, mode);
                    if (file == null)
                        throw new FileNotFoundException("File not found.", filename);
                }
                catch (Exception ex)
                {
                    SendError(udp, client, (ushort)(ex is FileNotFoundException ? 1 : 0), ex.Message);
                    return;
                }

                using (file)
                {
                    long length = file.Length;
                    long sent = 0;
                    long lastPercent = -1;
                    ushort block = 1;
                    byte[] packet = new byte[4 + BlockSize];
                    int read;
                    do
                    {
                        read = ReadBlock(file, packet, 4);
                        SetHeader(packet, OpData, block);
                        byte[] data = new byte[4 + read];
                        Array.Copy(packet, data, data.Length);
                        if (!SendBlock(udp, client, data, block))
                            return;

                        sent += read;
                        long percent = length > 0 ? sent * 100 / length : 100;
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            ProceedProgressDelegate progress = ProceedProgress;
                            if (progress != null)
                                progress(percent);
                        }
                        block++; // wraps from 65535 to 0 for files over 32 MB
                    }
                    while (read == BlockSize);
                }

                FinishDoReadRequestDelegate finish = FinishDoReadRequest;
                if (finish != null)
                    finish();
            }
        }

        /// <summary>
        /// Sends one DATA packet and waits for its ACK, resending it after each timeout. Packets
        /// from another port get an "unknown transfer ID" error and do not end the wait; an old
        /// ACK is ignored so a block is never sent twice for one timeout.
        /// </summary>
        private static bool SendBlock(UdpClient udp, IPEndPoint client, byte[] data, ushort block)
        {
            for (int attempt = 0; attempt <= MaxRetries; attempt++)
            {
                udp.Send(data, data.Length, client);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(AckTimeout);
                while (true)
                {
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0)
                        break;
                    udp.Client.ReceiveTimeout = remaining;
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply;
                    try
                    {
                        reply = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        break; // timeout: send the block again
                    }
                    if (!from.Equals(client))
                    {
                        SendError(udp, from, 5, "Unknown transfer ID.");
                        continue;
                    }
                    if (reply.Length >= 4 && GetOpcode(reply) == OpAck && GetBlock(reply) == block)
                        return true;
                    if (reply.Length >= 2 && GetOpcode(reply) == OpError)
                        return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills buffer from offset up to BlockSize bytes; fewer only at the end of the stream.
        /// </summary>
        private static int ReadBlock(Stream file, byte[] buffer, int offset)
        {
            int total = 0;
            int read;
            while (total < BlockSize && (read = file.Read(buffer, offset + total, BlockSize - total)) > 0)
                total += read;
            return total;
        }

        private static void SendError(UdpClient udp, IPEndPoint to, ushort code, string message)
        {
            byte[] text = Encoding.ASCII.GetBytes(message ?? string.Empty);
            byte[] packet = new byte[4 + text.Length + 1];
            SetHeader(packet, OpError, code);
            text.CopyTo(packet, 4);
            try
            {
                udp.Send(packet, packet.Length, to);
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Writes the opcode and the block number (or error code) in network byte order.
        /// </summary>
        private static void SetHeader(byte[] packet, ushort opcode, ushort value)
        {
            packet[0] = (byte)(opcode >> 8);
            packet[1] = (byte)opcode;
            packet[2] = (byte)(value >> 8);
            packet[3] = (byte)value;
        }

        private static ushort GetOpcode(byte[] packet)
        {
            return (ushort)((packet[0] << 8) | packet[1]);
        }

        private static ushort GetBlock(byte[] packet)
        {
            return (ushort)((packet[2] << 8) | packet[3]);
        }
    }
}
