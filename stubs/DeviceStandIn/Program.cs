/*
 * DeviceStandIn: a stand-in for the gateways of the TGS, IGS, IPR and IPS families, NOT a device
 * and not the devices' firmware. One process plays every device listed in stubs/devices.txt, so
 * that ZenroTix can search, blink, restart and update something inside the private network that
 * stubs/netns.sh builds. Its answers are laid out the way the DiscoveryClient* and
 * KNXDiscoveryClient parsers read them, and are built from each device's current state: discovery
 * on UDP 1900 (TGS, IGS) and 19000 (IPR, IPS), blink and reset on 1900 (TGS) and 1901 (IGS), the
 * FWU commands Blink, Start, Boot and App (TFTP fetch) on 19000, KNXnet/IP description on 3671,
 * FTP on TCP 21 (TGS, IGS) and the configuration backup on HTTP port 80 (TGS). Every request it
 * handles gives one line on stdout.
 * Usage: mono DeviceStandIn.exe DEVICES_FILE
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZenroTix
{
    /// <summary>
    /// One device of the list with its current state. Config holds the device's configuration
    /// (its name lives there); PendingImage is firmware uploaded by FTP that runs after the next
    /// reset.
    /// </summary>
    class StandInDevice
    {
        public string Family, Mac, Subnet, Gateway, Firmware, PhyAddress;
        public IPAddress Ip;
        public bool Bootloader, Led;
        public byte[] Config;
        public byte[] PendingImage;
        public DateTime SilentUntil = DateTime.MinValue;
        public Dictionary<int, Socket> Udp = new Dictionary<int, Socket>();

        public bool IsSilent { get { return DateTime.UtcNow < SilentUntil; } }

        public string Name
        {
            get
            {
                Match m = Regex.Match(Encoding.ASCII.GetString(Config), @"DeviceName=([^\r\n]*)");
                return m.Success ? m.Groups[1].Value : String.Empty;
            }
        }

        /// <summary>
        /// "1.1.11" becomes "0x110B": area and line one hex digit each, then the device.
        /// </summary>
        public string PhyAddressHex
        {
            get
            {
                string[] p = PhyAddress.Split('.');
                return String.Format("0x{0:X}{1:X}{2:X2}", int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]));
            }
        }

        public int BuildNumber
        {
            get
            {
                Match m = Regex.Match(Firmware, @"(\d+)\.(\d+)\.(\d+)");
                return int.Parse(m.Groups[1].Value) * 10000 + int.Parse(m.Groups[2].Value) * 100 + int.Parse(m.Groups[3].Value);
            }
        }
    }

    class DeviceStandIn
    {
        /// <summary>
        /// The FTP passwords the device handlers send (DeviceHandlerTGS and DeviceHandlerIGS).
        /// </summary>
        const string FtpUser = "app";
        const string FtpPasswordTGS = "<device-ftp-password>";
        const string FtpPasswordIGS = "<ftp-password>";
        /// <summary>
        /// How long a device stays silent while it restarts.
        /// </summary>
        const int RestartMs = 1500;

        static List<StandInDevice> _devices = new List<StandInDevice>();
        static object _logLock = new object();

        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono DeviceStandIn.exe DEVICES_FILE");
                Environment.Exit(2);
            }
            LoadDevices(args[0]);

            // Broadcasts reach only sockets bound to the wildcard address; each device answers
            // from its own address through the sockets bound below.
            StartUdp(OpenUdp(IPAddress.Any, 1900), 1900, null);
            StartUdp(OpenUdp(IPAddress.Any, 19000), 19000, null);
            foreach (StandInDevice d in _devices)
            {
                int[] udpPorts = (d.Family == "TGS") ? new int[] { 1900 }
                               : (d.Family == "IGS") ? new int[] { 1900, 1901 }
                               : new int[] { 19000, 3671 };
                foreach (int port in udpPorts)
                {
                    d.Udp[port] = OpenUdp(d.Ip, port);
                    StartUdp(d.Udp[port], port, d);
                }
                if (d.Family == "TGS" || d.Family == "IGS")
                {
                    StartTcp(d, 21, FtpSession);
                }
                if (d.Family == "TGS")
                {
                    StartTcp(d, 80, HttpSession);
                }
            }
            Console.WriteLine("READY {0} devices", _devices.Count);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// One device a line, fields separated by ';': family;MAC;IP;subnet;gateway;firmware;
        /// name;physical address;bootloader (yes/no). Empty lines and lines starting with '#'
        /// are skipped.
        /// </summary>
        static void LoadDevices(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] f = line.Split(';');
                StandInDevice d = new StandInDevice();
                d.Family = f[0].Trim().ToUpper();
                d.Mac = f[1].Trim().ToUpper();
                d.Ip = IPAddress.Parse(f[2].Trim());
                d.Subnet = f[3].Trim();
                d.Gateway = f[4].Trim();
                d.Firmware = f[5].Trim();
                d.Config = DefaultConfig(f[6].Trim());
                d.PhyAddress = f[7].Trim();
                d.Bootloader = f[8].Trim().ToLower() == "yes";
                _devices.Add(d);
            }
        }

        static byte[] DefaultConfig(string name)
        {
            return Encoding.ASCII.GetBytes("# device configuration (stand-in)\r\nDeviceName=" + name + "\r\n");
        }

        static void Log(StandInDevice d, string text)
        {
            lock (_logLock)
            {
                Console.WriteLine("{0:HH:mm:ss.fff} {1} {2} {3} {4}", DateTime.Now, d.Family, d.Mac, d.Ip, text);
                Console.Out.Flush();
            }
        }

        #region UDP
        static Socket OpenUdp(IPAddress ip, int port)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s.EnableBroadcast = true;
            s.Bind(new IPEndPoint(ip, port));
            return s;
        }

        static void StartUdp(Socket s, int port, StandInDevice owner)
        {
            Thread t = new Thread(() =>
            {
                byte[] buffer = new byte[65536];
                while (true)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n;
                    try
                    {
                        n = s.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    byte[] data = new byte[n];
                    Array.Copy(buffer, data, n);
                    try
                    {
                        OnUdp(port, owner, data, (IPEndPoint)from);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("error on UDP {0}: {1}", port, ex.Message);
                    }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        static void Send(StandInDevice d, int port, byte[] data, IPEndPoint to)
        {
            d.Udp[port].SendTo(data, to);
        }

        static void Send(StandInDevice d, int port, string text, IPEndPoint to)
        {
            Send(d, port, Encoding.ASCII.GetBytes(text), to);
        }

        /// <summary>
        /// owner is null for the wildcard sockets, which get the broadcasts: then every device
        /// that serves the port is asked.
        /// </summary>
        static void OnUdp(int port, StandInDevice owner, byte[] data, IPEndPoint from)
        {
            if (port == 3671)
            {
                OnKnx(owner, data, from);
                return;
            }
            List<StandInDevice> targets = _devices.FindAll(d => (owner == null || owner == d) && d.Udp.ContainsKey(port));
            string text = Encoding.ASCII.GetString(data).TrimEnd('\0');
            if (port == 19000)
            {
                OnFwu(targets, text, from);
                return;
            }
            foreach (StandInDevice d in targets)
            {
                OnGateway(d, port, text, from);
            }
        }

        /// <summary>
        /// TGS and IGS: discovery on 1900; blink and reset on 1900 (TGS) or 1901 (IGS).
        /// </summary>
        static void OnGateway(StandInDevice d, int port, string text, IPEndPoint from)
        {
            string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            int commandPort = (d.Family == "TGS") ? 1900 : 1901;
            if (d.IsSilent)
            {
                Log(d, lines[0] + " from " + from + " ignored (restarting)");
            }
            else if (lines[0] == "DISCOVERY_SEARCH_REQUEST" && port == 1900)
            {
                Send(d, port, (d.Family == "TGS") ? TgsInfo(d) : IgsInfo(d), from);
                Log(d, "DISCOVERY_SEARCH_REQUEST from " + from + " answered");
            }
            else if (lines[0] == "GATEWAY_BLINK_REQUEST" && port == commandPort)
            {
                Send(d, port, "GATEWAY_BLINK_REQUEST\r\nACK\r\n\r\n", from);
                Log(d, "GATEWAY_BLINK_REQUEST from " + from + ": LEDs blinking");
            }
            else if (lines[0] == "GATEWAY_RESET_REQUEST" && port == commandPort)
            {
                // TGS names its MAC in the third line; IGS sends none and means the device at
                // the address the request was sent to.
                string mac = (lines.Length > 2) ? lines[2].Trim() : String.Empty;
                if (mac.Length > 0 && !String.Equals(mac, d.Mac, StringComparison.OrdinalIgnoreCase))
                {
                    Log(d, "GATEWAY_RESET_REQUEST for MAC " + mac + " ignored (not this device)");
                    return;
                }
                Send(d, port, "GATEWAY_RESET_REQUEST\r\nACK\r\n\r\n", from);
                Reset(d, "GATEWAY_RESET_REQUEST from " + from);
            }
            else
            {
                Log(d, "request on UDP " + port + " ignored: " + lines[0]);
            }
        }

        /// <summary>
        /// Layout read by DiscoveryClientTGS: "TGS 3.2 (" precedes the version, "PA" the physical
        /// address, and Subnet..MacAdd, BaseT..Firmware, Build..PA make up the extended data.
        /// </summary>
        static string TgsInfo(StandInDevice d)
        {
            StringBuilder sb = new StringBuilder("DISCOVERY_SEARCH_RESPONSE\r\n");
            sb.Append("IpAddr=" + d.Ip + "\r\n");
            sb.Append("Subnet=" + d.Subnet + "\r\n");
            sb.Append("Gateway=" + d.Gateway + "\r\n");
            sb.Append("MacAddr=" + d.Mac + "\r\n");
            sb.Append("BaseT=100MBit, FullDuplex\r\n");
            sb.Append("Firmware: TGS 3.2 (" + d.Firmware + ")\r\n");
            if (d.Bootloader)
            {
                sb.Append("Mode=Bootloader\r\n");
            }
            sb.Append("Buildnumber:" + d.BuildNumber + "\r\n");
            sb.Append("PA " + d.PhyAddressHex + "\r\n");
            sb.Append("DeviceName=" + d.Name + "\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Layout read by DiscoveryClientIGS: "Gateway IG/S" identifies it, the version follows
        /// "(", and State, Subnet..MacAdd, BaseT..PA and BusState make up the extended data. No
        /// digit follows "IG/S " on its line, as FindDeviceWithMacAddress appends that text to
        /// the version of a bootloader.
        /// </summary>
        static string IgsInfo(StandInDevice d)
        {
            StringBuilder sb = new StringBuilder("DISCOVERY_SEARCH_RESPONSE\r\n");
            sb.Append("Gateway IG/S " + (d.Bootloader ? "Bootloader" : "Application") + "\r\n");
            sb.Append("Firmware (" + d.Firmware + ")\r\n");
            sb.Append(d.Bootloader ? "State=Boot, Mode=Bootloader\r\n" : "State=Run, Mode=Application\r\n");
            sb.Append("IpAddr=" + d.Ip + "\r\n");
            sb.Append("Subnet=" + d.Subnet + "\r\n");
            sb.Append("Gateway=" + d.Gateway + "\r\n");
            sb.Append("MacAddr=" + d.Mac + "\r\n");
            sb.Append("BaseT=10MBit, HalfDuplex\r\n");
            sb.Append("Buildnumber:" + d.BuildNumber + "\r\n");
            sb.Append("PA=" + d.PhyAddressHex + "\r\n");
            sb.Append("BusState=Ok, Modules=0\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Layout read by DiscoveryClientIPR/IPS: "\n" ends a field, and IpAddr and Subnet end at
        /// a tab, as those clients cut them; DHCP..IpAdd, Subnet..PA and ECU..end make up the
        /// extended data.
        /// </summary>
        static string FwuInfo(StandInDevice d)
        {
            StringBuilder sb = new StringBuilder("FWU_INFO\n");
            sb.Append("Firmware: " + d.Family + " " + d.Firmware + (d.Bootloader ? "\tBootloader" : "") + "\n");
            sb.Append("DHCP=off\tIpAddr=" + d.Ip + "\tSubnet=" + d.Subnet + "\tGateway=" + d.Gateway + "\n");
            sb.Append("MacAddr=" + d.Mac + "\n");
            sb.Append("PA=" + d.PhyAddressHex + "\n");
            sb.Append("Buildnumber:" + d.BuildNumber + "\n");
            sb.Append("ECU=" + (d.Bootloader ? "Boot" : "App") + "\tLED=" + (d.Led ? "on" : "off") + "\n");
            return sb.ToString();
        }

        /// <summary>
        /// IPR and IPS: FWU_SEARCH, and "FWU\r\nMAC\r\n" followed by Blink=1/0, Start, Boot (with
        /// IPA, Subnet, Gateway) or "App= file".
        /// </summary>
        static void OnFwu(List<StandInDevice> targets, string text, IPEndPoint from)
        {
            string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            if (lines[0] == "FWU_SEARCH")
            {
                foreach (StandInDevice d in targets)
                {
                    if (d.IsSilent)
                    {
                        Log(d, "FWU_SEARCH from " + from + " ignored (restarting)");
                        continue;
                    }
                    Send(d, 19000, FwuInfo(d), from);
                    Log(d, "FWU_SEARCH from " + from + " answered");
                }
                return;
            }
            if (lines[0] != "FWU" || lines.Length < 3)
            {
                Console.WriteLine("UDP 19000 from {0}: unknown request ignored: {1}", from, lines[0]);
                return;
            }
            StandInDevice dev = targets.Find(x => String.Equals(x.Mac, lines[1].Trim(), StringComparison.OrdinalIgnoreCase));
            if (dev == null)
            {
                Console.WriteLine("UDP 19000 from {0}: FWU for unknown MAC {1} ignored", from, lines[1]);
                return;
            }
            if (dev.IsSilent)
            {
                Log(dev, "FWU " + lines[2] + " from " + from + " ignored (restarting)");
                return;
            }
            string command = lines[lines.Length - 1].Length > 0 ? lines[lines.Length - 1] : lines[lines.Length - 2];
            if (command.StartsWith("Blink="))
            {
                dev.Led = command.EndsWith("1");
                Log(dev, "FWU " + command + " from " + from + ": LED " + (dev.Led ? "on" : "off"));
            }
            else if (command == "Start")
            {
                Reset(dev, "FWU Start from " + from);
            }
            else if (command == "Boot")
            {
                dev.Bootloader = true;
                Log(dev, "FWU Boot from " + from + " (" + String.Join(" ", Array.FindAll(lines, x => x.Contains("="))) + "): in bootloader");
            }
            else if (command.StartsWith("App="))
            {
                string file = command.Substring(4).Trim();
                if (!dev.Bootloader)
                {
                    Log(dev, "FWU App= " + file + " from " + from + " ignored (not in bootloader)");
                    return;
                }
                Log(dev, "FWU App= " + file + " from " + from + ": fetching by TFTP");
                IPAddress server = from.Address;
                Thread t = new Thread(() => TftpFetch(dev, server, file));
                t.IsBackground = true;
                t.Start();
            }
            else
            {
                Log(dev, "FWU " + command + " from " + from + " ignored (unknown)");
            }
        }

        /// <summary>
        /// The device restarts: firmware uploaded by FTP becomes the running one (and clears the
        /// configuration), it leaves the bootloader and is silent for RestartMs.
        /// </summary>
        static void Reset(StandInDevice d, string cause)
        {
            string note = String.Empty;
            lock (d)
            {
                if (d.PendingImage != null)
                {
                    d.Firmware = ImageVersion(d.PendingImage, d.Firmware);
                    d.Config = DefaultConfig(String.Empty);
                    d.PendingImage = null;
                    note = ", runs new firmware " + d.Firmware + ", configuration cleared";
                }
                d.Bootloader = false;
                d.Led = false;
                d.SilentUntil = DateTime.UtcNow.AddMilliseconds(RestartMs);
            }
            Log(d, cause + ": restarting into application" + note);
        }

        /// <summary>
        /// The first x.y.z in the image, or the old version when it holds none.
        /// </summary>
        static string ImageVersion(byte[] image, string oldVersion)
        {
            Match m = Regex.Match(Encoding.ASCII.GetString(image), @"\d+\.\d+\.\d+");
            return m.Success ? m.Value : oldVersion;
        }

        /// <summary>
        /// KNXnet/IP DESCRIPTION_RESPONSE: header, device information DIB (name in the 30 bytes
        /// from offset 30 of the packet) and supported service families DIB.
        /// </summary>
        static void OnKnx(StandInDevice d, byte[] data, IPEndPoint from)
        {
            if (data.Length < 6 || data[2] != 0x02 || data[3] != 0x03)
            {
                Log(d, "KNX request from " + from + " ignored (not a description request)");
                return;
            }
            if (d.IsSilent || d.Bootloader)
            {
                Log(d, "KNX DESCRIPTION_REQUEST from " + from + " ignored (" + (d.IsSilent ? "restarting" : "bootloader") + ")");
                return;
            }
            byte[] r = new byte[6 + 54 + 8];
            r[0] = 0x06; r[1] = 0x10; r[2] = 0x02; r[3] = 0x04;
            r[4] = (byte)(r.Length >> 8); r[5] = (byte)r.Length;
            r[6] = 54; r[7] = 0x01; r[8] = 0x02; r[9] = 0x00;
            string[] pa = d.PhyAddress.Split('.');
            int phy = (int.Parse(pa[0]) << 12) | (int.Parse(pa[1]) << 8) | int.Parse(pa[2]);
            r[10] = (byte)(phy >> 8); r[11] = (byte)phy;
            byte[] mac = new byte[6];
            string[] macParts = d.Mac.Split(':', '-');
            for (int i = 0; i < 6 && i < macParts.Length; i++)
            {
                mac[i] = Convert.ToByte(macParts[i], 16);
            }
            Array.Copy(mac, 0, r, 14, 6);                       // serial number
            Array.Copy(new byte[] { 224, 0, 23, 12 }, 0, r, 20, 4);
            Array.Copy(mac, 0, r, 24, 6);
            byte[] name = Encoding.ASCII.GetBytes(d.Name);
            Array.Copy(name, 0, r, 30, Math.Min(name.Length, 29));
            r[60] = 8; r[61] = 0x02;
            r[62] = 0x02; r[63] = 1; r[64] = 0x03; r[65] = 1;
            r[66] = (byte)(d.Family == "IPR" ? 0x05 : 0x04); r[67] = 1;   // routing or tunnelling
            // The description response goes back to the sender of the request and the control
            // endpoint named in the request body is never read. Under KNXnet/IP, the response goes
            // to that control endpoint; the sender's address is used only when the endpoint is
            // given as all zeros.
            Send(d, 3671, r, from);
            Log(d, "KNX DESCRIPTION_REQUEST from " + from + " answered, name \"" + d.Name + "\"");
        }
        #endregion UDP

        #region TFTP
        /// <summary>
        /// RFC 1350 read request in octet mode to the sender's port 69, acknowledging every
        /// block. Afterwards the version is read from the image; an IPR restarts into its
        /// application, an IPS stays in its bootloader until it is reset.
        /// </summary>
        static void TftpFetch(StandInDevice d, IPAddress server, string file)
        {
            MemoryStream image = new MemoryStream();
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(d.Ip, 0));
                s.ReceiveTimeout = 3000;
                MemoryStream rrq = new MemoryStream();
                rrq.WriteByte(0); rrq.WriteByte(1);
                byte[] fileBytes = Encoding.ASCII.GetBytes(file);
                rrq.Write(fileBytes, 0, fileBytes.Length); rrq.WriteByte(0);
                rrq.Write(Encoding.ASCII.GetBytes("octet"), 0, 5); rrq.WriteByte(0);
                byte[] last = rrq.ToArray();
                EndPoint to = new IPEndPoint(server, 69);
                ushort expected = 1;
                int tries = 0;
                byte[] buffer = new byte[65536];
                s.SendTo(last, to);
                while (true)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n;
                    try
                    {
                        n = s.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        if (++tries > 5)
                        {
                            Log(d, "TFTP " + file + ": no answer from " + server + ", transfer abandoned");
                            return;
                        }
                        s.SendTo(last, to);
                        continue;
                    }
                    if (!((IPEndPoint)from).Address.Equals(server) || n < 4)
                    {
                        continue;
                    }
                    int opcode = (buffer[0] << 8) | buffer[1];
                    if (opcode == 5)
                    {
                        Log(d, "TFTP " + file + ": error " + ((buffer[2] << 8) | buffer[3]) + " " +
                            Encoding.ASCII.GetString(buffer, 4, n - 4).TrimEnd('\0') + ", transfer abandoned");
                        return;
                    }
                    if (opcode != 3)
                    {
                        continue;
                    }
                    // The reply address follows whichever port of the server sent the latest data
                    // packet. Any port on the server's address is accepted. RFC 1350 fixes the
                    // transfer ID with the first data packet and answers packets from another port
                    // with error 5 without ending the transfer.
                    to = from;
                    tries = 0;
                    ushort block = (ushort)((buffer[2] << 8) | buffer[3]);
                    bool isNew = (block == expected);
                    if (isNew)
                    {
                        image.Write(buffer, 4, n - 4);
                        expected++;
                    }
                    last = new byte[] { 0, 4, buffer[2], buffer[3] };
                    s.SendTo(last, to);
                    if (isNew && n - 4 < 512)
                    {
                        break;
                    }
                }
            }
            lock (d)
            {
                d.Firmware = ImageVersion(image.ToArray(), d.Firmware);
            }
            Log(d, "TFTP " + file + ": " + image.Length + " bytes received, firmware " + d.Firmware);
            if (d.Family == "IPR")
            {
                Reset(d, "after firmware transfer");
            }
            else
            {
                Log(d, "after firmware transfer: stays in bootloader until reset");
            }
        }
        #endregion TFTP

        #region TCP
        static void StartTcp(StandInDevice d, int port, Action<StandInDevice, TcpClient> session)
        {
            TcpListener listener = new TcpListener(d.Ip, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Thread s = new Thread(() =>
                    {
                        try
                        {
                            session(d, client);
                        }
                        catch (Exception ex)
                        {
                            Log(d, "TCP " + port + " session ended: " + ex.Message);
                        }
                        finally
                        {
                            client.Close();
                        }
                    });
                    s.IsBackground = true;
                    s.Start();
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Reads one CRLF- or LF-ended line byte by byte, so nothing after it is consumed; null
        /// at the end of the stream.
        /// </summary>
        static string ReadLine(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) != -1 && b != '\n')
            {
                sb.Append((char)b);
            }
            if (b == -1 && sb.Length == 0)
            {
                return null;
            }
            return sb.ToString().TrimEnd('\r');
        }

        static void Write(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// FTP with user "app" and the family's password: TYPE, CWD, PWD, PASV or PORT and binary
        /// STOR; the stored file becomes the firmware run after the next reset.
        /// </summary>
        static void FtpSession(StandInDevice d, TcpClient client)
        {
            NetworkStream s = client.GetStream();
            s.ReadTimeout = 60000;
            string user = null;
            bool loggedIn = false;
            TcpListener passive = null;
            IPEndPoint active = null;
            Write(s, "220 " + d.Family + " stand-in FTP ready\r\n");
            try
            {
                string line;
                while ((line = ReadLine(s)) != null)
                {
                    int sp = line.IndexOf(' ');
                    string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToUpper();
                    string arg = (sp < 0) ? String.Empty : line.Substring(sp + 1);
                    if (!loggedIn && cmd != "USER" && cmd != "PASS" && cmd != "QUIT")
                    {
                        Write(s, "530 Please login with USER and PASS\r\n");
                        continue;
                    }
                    switch (cmd)
                    {
                        case "USER":
                            user = arg;
                            Write(s, "331 Password required\r\n");
                            break;
                        case "PASS":
                            string password = (d.Family == "TGS") ? FtpPasswordTGS : FtpPasswordIGS;
                            loggedIn = (user == FtpUser && arg == password);
                            Write(s, loggedIn ? "230 Logged in\r\n" : "530 Login incorrect\r\n");
                            Log(d, "FTP login as " + user + (loggedIn ? " accepted" : " refused"));
                            break;
                        case "PWD":
                            Write(s, "257 \"/\" is the current directory\r\n");
                            break;
                        case "CWD":
                            Write(s, "250 Directory changed\r\n");
                            break;
                        case "TYPE":
                            // Any TYPE argument gets a 200 reply and changes nothing, because the
                            // data is stored byte for byte either way. An RFC 959 server answers a
                            // type it does not support with 504.
                            Write(s, "200 Type set to " + arg + "\r\n");
                            break;
                        case "NOOP":
                            Write(s, "200 OK\r\n");
                            break;
                        case "PASV":
                            if (passive != null)
                            {
                                passive.Stop();
                            }
                            passive = new TcpListener(d.Ip, 0);
                            passive.Start();
                            active = null;
                            int p = ((IPEndPoint)passive.LocalEndpoint).Port;
                            Write(s, "227 Entering Passive Mode (" + d.Ip.ToString().Replace('.', ',') + "," + (p >> 8) + "," + (p & 255) + ")\r\n");
                            break;
                        case "PORT":
                            string[] h = arg.Split(',');
                            active = new IPEndPoint(IPAddress.Parse(h[0] + "." + h[1] + "." + h[2] + "." + h[3]), int.Parse(h[4]) * 256 + int.Parse(h[5]));
                            Write(s, "200 PORT command successful\r\n");
                            break;
                        case "STOR":
                            FtpStore(d, s, arg, ref passive, active);
                            active = null;
                            break;
                        case "QUIT":
                            Write(s, "221 Goodbye\r\n");
                            return;
                        default:
                            Write(s, "502 Command not implemented\r\n");
                            break;
                    }
                }
            }
            finally
            {
                if (passive != null)
                {
                    passive.Stop();
                }
            }
        }

        static void FtpStore(StandInDevice d, NetworkStream s, string file, ref TcpListener passive, IPEndPoint active)
        {
            TcpClient data;
            if (passive != null)
            {
                Write(s, "150 Opening BINARY mode data connection for " + file + "\r\n");
                if (!passive.Server.Poll(10000000, SelectMode.SelectRead))
                {
                    Write(s, "425 No data connection\r\n");
                    return;
                }
                data = passive.AcceptTcpClient();
                passive.Stop();
                passive = null;
            }
            else if (active != null)
            {
                Write(s, "150 Opening BINARY mode data connection for " + file + "\r\n");
                data = new TcpClient(new IPEndPoint(d.Ip, 0));
                data.Connect(active);
            }
            else
            {
                Write(s, "425 Use PORT or PASV first\r\n");
                return;
            }
            MemoryStream image = new MemoryStream();
            using (data)
            {
                data.GetStream().CopyTo(image);
            }
            lock (d)
            {
                d.PendingImage = image.ToArray();
            }
            Write(s, "226 Transfer complete\r\n");
            Log(d, "FTP STOR " + file + " (" + (active != null ? "active" : "passive") + "): " + image.Length +
                " bytes stored, firmware " + ImageVersion(d.PendingImage, "?") + " runs after the next reset");
        }

        /// <summary>
        /// "GET /backup.tgs" (raw, possibly without a version and headers) returns a header block
        /// and the configuration; a multipart POST to /backup.tgs stores the uploaded part as the
        /// configuration.
        /// </summary>
        static void HttpSession(StandInDevice d, TcpClient client)
        {
            NetworkStream s = client.GetStream();
            s.ReadTimeout = 10000;
            string requestLine = ReadLine(s);
            if (requestLine == null)
            {
                return;
            }
            string[] parts = requestLine.Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (parts.Length > 2 && parts[2].StartsWith("HTTP/"))
            {
                string h;
                while ((h = ReadLine(s)) != null && h.Length > 0)
                {
                    int colon = h.IndexOf(':');
                    if (colon > 0)
                    {
                        headers[h.Substring(0, colon).Trim()] = h.Substring(colon + 1).Trim();
                    }
                }
            }
            string path = (parts.Length > 1) ? parts[1] : String.Empty;
            if (parts[0] == "GET" && path == "/backup.tgs")
            {
                byte[] config;
                lock (d)
                {
                    config = d.Config;
                }
                Write(s, "HTTP/1.0 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: " + config.Length + "\r\nConnection: close\r\n\r\n");
                s.Write(config, 0, config.Length);
                Log(d, "HTTP GET /backup.tgs: " + config.Length + " bytes of configuration sent");
            }
            else if (parts[0] == "POST" && path == "/backup.tgs")
            {
                string expect;
                if (headers.TryGetValue("Expect", out expect) && expect.ToLower().Contains("100-continue"))
                {
                    Write(s, "HTTP/1.1 100 Continue\r\n\r\n");
                }
                string length, type;
                headers.TryGetValue("Content-Length", out length);
                headers.TryGetValue("Content-Type", out type);
                // The body is read only by Content-Length, and a missing header reads as an empty
                // body. Chunked transfer coding is not decoded here, while an HTTP/1.1 server has
                // to accept a chunked request body.
                byte[] body = new byte[int.Parse(length ?? "0")];
                int read = 0, n;
                while (read < body.Length && (n = s.Read(body, read, body.Length - read)) > 0)
                {
                    read += n;
                }
                byte[] part = MultipartPart(body, type ?? String.Empty);
                if (part == null)
                {
                    Write(s, "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    Log(d, "HTTP POST /backup.tgs: no multipart file part, refused");
                    return;
                }
                lock (d)
                {
                    d.Config = part;
                }
                Write(s, "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: 2\r\nConnection: close\r\n\r\nOK");
                Log(d, "HTTP POST /backup.tgs: " + part.Length + " bytes of configuration stored, name \"" + d.Name + "\"");
            }
            else
            {
                Write(s, "HTTP/1.0 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                Log(d, "HTTP " + requestLine + ": not found");
            }
        }

        /// <summary>
        /// The content of the first part of a multipart/form-data body, or null.
        /// </summary>
        static byte[] MultipartPart(byte[] body, string contentType)
        {
            int b = contentType.IndexOf("boundary=");
            if (b < 0)
            {
                return null;
            }
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + contentType.Substring(b + 9).Trim('"'));
            int start = IndexOf(body, delimiter, 0);
            if (start < 0)
            {
                return null;
            }
            start = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
            if (start < 0)
            {
                return null;
            }
            start += 4;
            byte[] end = new byte[delimiter.Length + 2];
            end[0] = 13; end[1] = 10;
            Array.Copy(delimiter, 0, end, 2, delimiter.Length);
            int stop = IndexOf(body, end, start);
            if (stop < 0)
            {
                return null;
            }
            byte[] part = new byte[stop - start];
            Array.Copy(body, start, part, 0, part.Length);
            return part;
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j])
                {
                    j++;
                }
                if (j == needle.Length)
                {
                    return i;
                }
            }
            return -1;
        }
        #endregion TCP
    }
}
