/*
 * A minimal FTP client for the bootloader upload path of the IGS handler. Upload logs in on port
 * 21, switches to binary mode and stores one local file under a remote name, over a passive or
 * an active (PORT) data connection. All sockets are bound to the address of LocalEndPoint, so the
 * transfer leaves through the network card chosen in the application. Progress goes out through
 * OnFtpUploadProgress after each written 4 KB block, and any FTP error reply or socket failure is
 * thrown to the caller. One instance runs one upload at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZenroTix
{
    public class CFtpClient
    {
        public delegate void UploadProgressEventHandler(int percent, FtpFirmwareUpdate.FtpFirmwareUpdateParameter param);
        /// <summary>
        /// Raised after each block is written; param describes the upload (Uri, User, Pwd, Firmware
        /// and the open DataStream).
        /// </summary>
        public event UploadProgressEventHandler OnFtpUploadProgress;

        private const int FtpPort = 21;
        private const int BufferSize = 4096;
        private const int Timeout = 30000; // ms, for replies and the active data connection

        private string _host;
        private string _user;
        private string _pwd;
        private TcpClient _control;
        private StreamReader _reader;

        /// <summary>
        /// Only the address is used; every socket takes a free local port. Null lets the system
        /// choose the address.
        /// </summary>
        private IPEndPoint _localEndPoint;
        public IPEndPoint LocalEndPoint
        {
            get { return _localEndPoint; }
            set { _localEndPoint = value; }
        }

        /// <summary>
        /// True: the client opens the data connection (PASV). False: the server connects back to
        /// the address sent with PORT.
        /// </summary>
        private bool _usePassiveMode;
        public bool UsePassiveMode
        {
            get { return _usePassiveMode; }
            set { _usePassiveMode = value; }
        }

        public CFtpClient(string host, string user, string pwd)
        {
            _host = host;
            _user = user;
            _pwd = pwd;
        }

        /// <summary>
        /// Stores localFile as remoteName in binary mode (STOR), replacing any remote file, and
        /// returns once the server confirmed the transfer. Throws on any FTP error reply. The
        /// caller passes false for resume; an upload always starts at the file's beginning.
        /// </summary>
        public void Upload(string localFile, string remoteName, bool resume)
        {
            using (FileStream file = new FileStream(localFile, FileMode.Open, FileAccess.Read))
            {
                FtpFirmwareUpdate.FtpFirmwareUpdateParameter param = new FtpFirmwareUpdate.FtpFirmwareUpdateParameter();
                param.Uri = new Uri("ftp://" + _host + "/" + remoteName);
                param.User = _user;
                param.Pwd = _pwd;
                param.Firmware = localFile;
                param.DataStream = file;

                IPAddress localAddress = _localEndPoint != null ? _localEndPoint.Address : IPAddress.Any;
                _control = new TcpClient(new IPEndPoint(localAddress, 0));
                try
                {
                    _control.Connect(_host, FtpPort);
                    NetworkStream stream = _control.GetStream();
                    stream.ReadTimeout = Timeout;
                    _reader = new StreamReader(stream, Encoding.ASCII);
                    Expect(ReadReply(), 2);
                    string reply = Command("USER " + _user);
                    if (reply.StartsWith("331"))
                        reply = Command("PASS " + _pwd);
                    Expect(reply, 2);
                    Expect(Command("TYPE I"), 2);

                    // The control connection's local address is the one the server can reach.
                    localAddress = ((IPEndPoint)_control.Client.LocalEndPoint).Address;
                    using (Socket data = OpenDataConnection(localAddress, "STOR " + remoteName))
                    {
                        data.SendTimeout = Timeout;
                        byte[] buffer = new byte[BufferSize];
                        long fileSize = file.Length;
                        int readBytes;
                        while ((readBytes = file.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            data.Send(buffer, 0, readBytes, SocketFlags.None);
                            UploadProgressEventHandler progress = OnFtpUploadProgress;
                            if (progress != null)
                                progress((int)(100d / fileSize * file.Position), param);
                        }
                        data.Shutdown(SocketShutdown.Send);
                    }
                    // 226 or 250 once the server has the whole file.
                    Expect(ReadReply(), 2);
                    SendLine("QUIT");
                }
                finally
                {
                    _control.Close();
                    _control = null;
                }
            }
        }

        /// <summary>
        /// Sets up the data connection, sends storeCommand and returns the connected socket once
        /// the server answered it with a 1xx reply.
        /// </summary>
        private Socket OpenDataConnection(IPAddress localAddress, string storeCommand)
        {
            if (_usePassiveMode)
            {
                // 227 Entering Passive Mode (h1,h2,h3,h4,p1,p2)
                string reply = Expect(Command("PASV"), 2);
                int open = reply.IndexOf('(');
                string[] parts = reply.Substring(open + 1, reply.IndexOf(')', open) - open - 1).Split(',');
                IPAddress address = IPAddress.Parse(string.Join(".", parts, 0, 4));
                int port = int.Parse(parts[4]) * 256 + int.Parse(parts[5]);

                Socket data = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    data.Bind(new IPEndPoint(localAddress, 0));
                    data.Connect(address, port);
                    Expect(Command(storeCommand), 1);
                }
                catch
                {
                    data.Close();
                    throw;
                }
                return data;
            }

            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.Bind(new IPEndPoint(localAddress, 0));
                listener.Listen(1);
                int localPort = ((IPEndPoint)listener.LocalEndPoint).Port;
                Expect(Command(string.Format("PORT {0},{1},{2}", localAddress.ToString().Replace('.', ','), localPort / 256, localPort % 256)), 2);
                Expect(Command(storeCommand), 1);
                if (!listener.Poll(Timeout * 1000, SelectMode.SelectRead))
                    throw new WebException("FTP server did not open the data connection.", WebExceptionStatus.Timeout);
                return listener.Accept();
            }
            finally
            {
                listener.Close();
            }
        }

        /// <summary>
        /// Sends one command line and returns the server's reply.
        /// </summary>
        private string Command(string command)
        {
            SendLine(command);
            return ReadReply();
        }

        private void SendLine(string command)
        {
            byte[] line = Encoding.ASCII.GetBytes(command + "\r\n");
            _control.GetStream().Write(line, 0, line.Length);
        }

        /// <summary>
        /// Reads one reply; of a multi-line reply ("123-" ... "123 ") only the last line is kept.
        /// </summary>
        private string ReadReply()
        {
            string line = _reader.ReadLine();
            if (line == null)
                throw new WebException("FTP server closed the connection.", WebExceptionStatus.ConnectionClosed);
            if (line.Length > 3 && line[3] == '-')
            {
                string end = line.Substring(0, 3) + " ";
                while (!line.StartsWith(end))
                {
                    line = _reader.ReadLine();
                    if (line == null)
                        throw new WebException("FTP server closed the connection.", WebExceptionStatus.ConnectionClosed);
                }
            }
            return line;
        }

        /// <summary>
        /// Returns reply if its first digit is the expected class (1 preliminary, 2 completed),
        /// otherwise throws with the reply as message.
        /// </summary>
        private static string Expect(string reply, int replyClass)
        {
            if (reply.Length < 3 || reply[0] != (char)('0' + replyClass))
                throw new WebException("FTP error: " + reply, WebExceptionStatus.ProtocolError);
            return reply;
        }
    }
}
