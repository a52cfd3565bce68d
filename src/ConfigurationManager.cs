/*
 * Backs up a device's configuration by fetching backup.tgs over its HTTP port into a local file,
 * and restores it by posting that file back as multipart form data. A non-empty MAC in the
 * constructor makes the instance valid, fixes a timestamp and derives both file names. Setting
 * IpAddress, MacAddress or UseDateTimeInLocalBackupFilename recomputes the names. Progress and
 * completion are reported through events raised synchronously on the calling thread, so handlers
 * run inside Backup and Restore.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.IO;

namespace ZenroTix
{
    public class ConfigurationManager
    {

        public delegate void BackupFinishedEventHandler(bool Result);
        public delegate void BackupProgressEventHandler(int percent);
        public delegate void RestoreFinishedEventHandler(bool Result);
        public delegate void RestoreProgressEventHandler(int percent);

        /// <summary>
        /// Progress handlers receive whole percent values cast from a double. Backup progress is
        /// measured against an estimated size, so it can exceed 100 when more bytes arrive than
        /// expected.
        /// </summary>
        public event BackupFinishedEventHandler OnBackupFinished;
        public event BackupProgressEventHandler OnBackupProgress;
        public event RestoreFinishedEventHandler OnRestoreFinished;
        public event RestoreProgressEventHandler OnRestoreProgress;
        public IPAddress IpAddress
        {
            get { return m_ipAddress; }
            set
            {
                m_ipAddress = value;
                SetBackupFilenames();
            }
        }
        /// <summary>
        /// Recomputes the file names, the local one with the new MAC in dash-separated form.
        /// </summary>
        public string MacAddress
        {
            get { return m_macAddress; }
            set
            {
                m_macAddress = value;
                SetBackupFilenames();
            }
        }
        public string RemoteBackupFilename
        {
            get { return m_remoteBackupFilename; }
            set
            {
                m_remoteBackupFilename = value;
            }
        }
        public string LocalBackupFilename
        {
            get { return m_localBackupFilename; }
            set
            {
                m_localBackupFilename = value;
            }
        }
        /// <summary>
        /// The local name is a relative path, so File.Exists resolves it against the current
        /// working directory.
        /// </summary>
        public bool ExistLocalBackupFile()
        {
            return (LocalBackupFilename.Length > 0 && File.Exists(LocalBackupFilename));
        }
        public void DeleteLocalBackupFile()
        {
            // File.Delete does not throw when the file is absent, so this can be called without
            // checking ExistLocalBackupFile first.
            File.Delete(LocalBackupFilename);
        }
        public bool UseDateTimeInLocalBackupFilename
        {
            get { return m_useDateTimeInLocalBackupFilename; }
            set
            {
                m_useDateTimeInLocalBackupFilename = value;
                SetBackupFilenames();
            }
        }

        
        // private members
        private IPAddress m_ipAddress;
        private WebClient m_webClient;
        private string m_macAddress = string.Empty;
        private bool m_isValid;
        private bool m_useDateTimeInLocalBackupFilename;

        /// <summary>
        /// These fields start as the raw format templates, and only SetBackupFilenames on a valid
        /// instance replaces them.
        /// </summary>
        private string m_remoteBackupFilename = c_remoteBackupFilename;
        private string m_localBackupFilename = c_localBackupFilename_WithoutDateTime;
        private string m_strDateTime = string.Empty;
        private string m_strMacAddress = string.Empty;

        // constants
        private const string c_remoteBackupFilename = "http://{0}/backup.tgs";
        private const string c_localBackupFilename_WithDateTime = "backup_{0}_{1}.tgs";
        private const string c_localBackupFilename_WithoutDateTime = "backup_{0}.tgs";

        /// <summary>
        /// A null or empty MAC leaves the instance invalid: Backup and Restore then return false,
        /// and the file names stay as templates.
        /// </summary>
        public ConfigurationManager(IPAddress _ipAddress, string _macAddress)
        {
            if (!string.IsNullOrEmpty(_macAddress))
            {
                m_webClient = new WebClient();
                m_ipAddress = _ipAddress;
                m_macAddress = _macAddress;
                // The timestamp is taken once, so every dated local name this instance produces
                // carries the construction time.
                m_strDateTime = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                m_isValid = true;
                SetBackupFilenames();
            }
        }

        public void SetBackupFilenames()
        {
            if (m_isValid)
            {
                m_remoteBackupFilename = string.Format(c_remoteBackupFilename, m_ipAddress.ToString());
                m_strMacAddress = m_macAddress.Replace(':', '-');
                if (m_useDateTimeInLocalBackupFilename)
                    m_localBackupFilename = string.Format(c_localBackupFilename_WithDateTime, m_strDateTime, m_strMacAddress);
                else
                    m_localBackupFilename = string.Format(c_localBackupFilename_WithoutDateTime, m_strMacAddress);
            }
        }

        /// <summary>
        /// astimatedSize is used only as the progress denominator. Returns true when the device
        /// sent the whole backup, false when the instance is invalid or the download broke off.
        /// Connection errors propagate to the caller as exceptions.
        /// </summary>
        public bool Backup(int astimatedSize)
        {
            bool Result = false;
            if (m_isValid)
            {
                Result = GetFileFromUrl(m_ipAddress, m_localBackupFilename, astimatedSize);
            }
            return Result;
        }
        /// <summary>
        /// Posts the local backup file to the remote URL under the form field "backup.tgs". It
        /// returns true whenever the instance is valid, and the response text is discarded.
        /// </summary>
        public bool Restore()
        {
            bool Result = false;
            if (m_isValid)
            {
                PostFileForm(m_remoteBackupFilename, "backup.tgs", m_localBackupFilename);
                Result = true;
            }
            return Result;
        }

        //https://stackoverflow.com/questions/34844208/httpwebrequest-post-multipart-form-data-content-type
        //https://stackoverflow.com/questions/38358008/http-post-content-boundary-mimeheader-mimesectionfactory-parsing
        private string PostFileForm(string uri, string formName, string formFilename)
        {
            // The boundary is the current tick count in hex. The header uses 21 dashes plus ticks,
            // and the body delimiter lines add the two leading dashes that multipart requires,
            // which gives the 23 dashes below.
            string boundary = DateTime.Now.Ticks.ToString("x");
            var request = (HttpWebRequest)WebRequest.Create(new Uri(uri));
            request.Credentials = CredentialCache.DefaultNetworkCredentials;
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=---------------------" + boundary;

            StringBuilder sb = new StringBuilder();
            sb.Append("-----------------------" + boundary + "\r\n");
            sb.Append("Content-Disposition: form-data; name=\"" + formName + "\"; filename=\"" + formFilename + "\"\r\n");
            sb.Append("Content-Type: application/octet-stream\r\n");
            sb.Append("\r\n");

            byte[] header = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] footer = Encoding.ASCII.GetBytes("\r\n" + "-----------------------" + boundary + "--\r\n");

            using (var fileStream = new FileStream(formFilename, FileMode.Open, FileAccess.Read))
            {
                // HttpWebRequest needs exactly ContentLength bytes written, so the header, file
                // and footer sizes must add up to what is sent.
                long ContentLength = header.Length + fileStream.Length + footer.Length;

                long currentLength = 0;
                request.ContentLength = ContentLength;

                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.WriteTimeout = 5000;
                    requestStream.Write(header, 0, header.Length);
                    currentLength = header.Length;

                    // For an empty file the buffer has zero length, Read returns 0 at once, and
                    // the body holds only the header and footer.
                    byte[] buffer = new byte[(int)Math.Min(4096, fileStream.Length)];
                    int bytesRead = 0;

                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        // The percentage covers all request bytes, header included. With a
                        // 150-byte header, an 850-byte file and a 50-byte footer, the total is
                        // 1050, and after the file is read currentLength is 1000, so the handler
                        // receives 95. currentLength advances only while a handler is attached.
                        if (OnRestoreProgress != null)
                        {
                            currentLength += bytesRead;
                            double len = (100.0 / ContentLength) * currentLength;
                            OnRestoreProgress((int)len);
                        }
                        requestStream.Write(buffer, 0, bytesRead);
                    }
                    fileStream.Close();
                    requestStream.Write(footer, 0, footer.Length);

                    if (OnRestoreProgress != null)
                        OnRestoreProgress(100);
                }

                // GetResponse throws WebException for error status codes, which ends Restore with
                // an exception before handlers are told the restore finished.
                string answer;
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                    answer = reader.ReadToEnd();

                if (OnRestoreFinished != null)
                    OnRestoreFinished(true);
                return answer;
            }
        }
        /// <summary>
        /// Fetches the backup over a raw TCP connection to port 80 with a one-line "GET
        /// /backup.tgs" request. It reads until the peer closes the connection or a 5-second read
        /// timeout occurs, and any exception in the loop stops reading and keeps what arrived.
        /// The file is then rewritten with only the bytes after the first blank line, which removes
        /// the response header block. Result is true only when the peer closed the connection.
        /// </summary>
        private bool GetFileFromUrl(IPAddress ipAddress, string filename, int astimatedSize)
        {
            bool Result = false;
            var request = Encoding.ASCII.GetBytes("GET /backup.tgs" + "\r\n");

            TcpClient tcpClient = new TcpClient();
            tcpClient.Connect(ipAddress, 80);
            using (NetworkStream stream = tcpClient.GetStream())
            {
                stream.Write(request, 0, request.Length);
                FileStream fileStream = new FileStream(filename,
                                                       FileMode.Create,
                                                       FileAccess.ReadWrite);
                byte[] inBytes = new byte[4096];
                int inBytesSize = inBytes.Length;
                int nOffset = 0;
                int nNumBytesRead = 0;
                int nTotalNumBytesRead = 0;

                try
                {
                    stream.ReadTimeout = 5000;
                    // nOffset stays 0, so each chunk fills the buffer from its start and is
                    // written out from there.
                    while ((nNumBytesRead = stream.Read(inBytes, nOffset, inBytesSize)) != 0)
                    {
                        nTotalNumBytesRead += nNumBytesRead;
                        // Progress is measured against the estimated size, with header bytes
                        // counted. An estimate of 2000 with 500 bytes received reports 25.
                        double len = (100.0 / astimatedSize) * nTotalNumBytesRead;
                        if (OnBackupProgress != null)
                            OnBackupProgress((int)len);

                        fileStream.Write(inBytes, nOffset, nNumBytesRead);
                    }
                    // The device closes the connection once the whole backup is sent.
                    Result = true;
                }
                catch (Exception)
                {
                }

                // The file is rewound to read back everything received, so the header can be split
                // off.
                fileStream.Position = 0;
                using (BinaryReader br = new BinaryReader(fileStream))
                {
                    byte[] buffer = br.ReadBytes((int)fileStream.Length);
                    int separatorIndex = -1;
                    // Scans for the first CR LF CR LF, and separatorIndex stops on its first CR. For
                    // "HTTP/1.0 200 OK\r\n\r\n", that is index 15, so the body starts at 19 and is
                    // empty. Without a separator separatorIndex ends on the last byte, and as for an
                    // empty file (separatorIndex -1) no rewrite happens.
                    foreach (var b in buffer)
                    {
                        separatorIndex++;
                        if (b == 13 && //cr
                            buffer.Length >= separatorIndex + 4 && //is minimum lenght
                            buffer[separatorIndex + 1] == 10 && //lf
                            buffer[separatorIndex + 2] == 13 && //cr
                            buffer[separatorIndex + 3] == 10 //lf
                            )
                        { break; }
                    }
                    // The reader and stream must be closed before File.WriteAllBytes reopens the
                    // same path, because the open FileStream allows only shared reads.
                    br.Close();
                    fileStream.Close();


                    if (separatorIndex != -1 && buffer.Length >= separatorIndex + 4)
                    {
                        byte[] newBuff = new byte[buffer.Length - (separatorIndex + 4)];
                        Array.Copy(buffer, separatorIndex + 4, newBuff, 0, newBuff.Length);
                        File.WriteAllBytes(filename, newBuff);
                    }
                }

                // 100 percent is reported only for a whole backup, and the finish carries the result.
                if (Result && OnBackupProgress != null)
                    OnBackupProgress(100);
                if (OnBackupFinished != null)
                    OnBackupFinished(Result);
                fileStream.Close();
                stream.Close();
            }
            tcpClient.Close();

            return (Result);
        }
    }
}
