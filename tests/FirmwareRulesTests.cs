/*
 * Tests the update's building blocks one at a time: firmware files written into the program's
 * firmware folder and the choice of the newest file per family, the status that compares a device
 * version with that choice, version comparison, the configuration backup against a loopback TCP
 * server, an FTP upload to a closed port, and a full window update where firmware files are
 * missing. Files and servers made by a test are removed or stopped in its finally block.
 * UpdateTests supplies image writing and the window run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ZenroTix.Tests
{
    /// <summary>
    /// The rules the update rests on: firmware file choice and status, version comparison, the
    /// configuration backup's header split, the FTP upload's failure result, and the update's
    /// ends without a firmware file.
    /// </summary>
    public class FirmwareRulesTests
    {
        /// <summary>
        /// The firmware folder that FindFirmware reads, beside the ZenroTix.exe the tests load.
        /// </summary>
        private static readonly string FirmwareFolder =
            Path.Combine(Path.GetDirectoryName(typeof(FirmwareFileSearch).Assembly.Location), "firmware");

        /// <summary>
        /// Three TGS images and a notes file that holds a version string; the search must compare
        /// versions numerically and pass over the notes file.
        /// </summary>
        [Fact]
        public void NewestFirmwareFileOfEachFamilyIsChosen()
        {
            string[] files = new string[]
            {
                UpdateTests.WriteImage(FirmwareFolder, "TGS", "1.2.0"),
                UpdateTests.WriteImage(FirmwareFolder, "TGS", "1.10.0"),
                UpdateTests.WriteImage(FirmwareFolder, "TGS", "1.9.5"),
                Path.Combine(FirmwareFolder, "ZenroTix_TGS_notes.txt"),
            };
            // Were the notes file read as firmware, its 1.99.0 would be a fourth version and the
            // newest one.
            File.WriteAllText(files[3], "1.99.0");
            try
            {
                FirmwareFileSearch.FirmwareInfoDeviceType[] all = FirmwareFileSearch.FindFirmwareAllTypes();
                FirmwareFileSearch.MarkMostRecentFirmwareForUpdate(ref all);
                FirmwareFileSearch.FirmwareInfo[] tgs = all.Single(t => t.deviceType == DeviceTypes.dtTGS).firmwares;
                // The string ordering only makes the comparison independent of search order; as
                // text "1.10.0" sorts before "1.2.0".
                Assert.Equal(new[] { "1.10.0", "1.2.0", "1.9.5" }, tgs.Select(f => f.versionInfo.ToString()).OrderBy(v => v));
                // 1.10.0 wins over 1.9.5 because each part is compared as a number. IPR, with no
                // files, gets no choice.
                Assert.Equal(files[1], FirmwareFileSearch.GetFirmwareInfoForUpdate(DeviceTypes.dtTGS, all).firmwarename);
                Assert.Null(FirmwareFileSearch.GetFirmwareInfoForUpdate(DeviceTypes.dtIPR, all));
            }
            finally
            {
                foreach (string f in files)
                {
                    File.Delete(f);
                }
            }
        }

        /// <summary>
        /// Against a chosen 1.10.0: 1.9.12 needs an update, 1.10.1 is a downgrade, and an empty
        /// device version counts as needing an update. IPR has an entry with no files and IGS has
        /// no entry, and both give the no-file status.
        /// </summary>
        [Theory]
        [InlineData(DeviceTypes.dtTGS, "1.10.0", "Firmware_equal")]
        [InlineData(DeviceTypes.dtTGS, "1.9.12", "Firmware_need_update")]
        [InlineData(DeviceTypes.dtTGS, "1.10.1", "Firmware_downgrade")]
        [InlineData(DeviceTypes.dtTGS, "", "Firmware_need_update")]
        [InlineData(DeviceTypes.dtIPR, "1.0.0", "Firmware_no_file")]
        [InlineData(DeviceTypes.dtIGS, "1.0.0", "Firmware_no_file")]
        public void FirmwareStatusComparesTheDeviceWithTheChosenFile(DeviceTypes type, string deviceVersion, string status)
        {
            FirmwareFileSearch.FirmwareInfo chosen = new FirmwareFileSearch.FirmwareInfo();
            chosen.versionInfo.FromString("1.10.0");
            chosen.UseForUpdate = true;
            FirmwareFileSearch.FirmwareInfoDeviceType[] all = new FirmwareFileSearch.FirmwareInfoDeviceType[]
            {
                new FirmwareFileSearch.FirmwareInfoDeviceType { deviceType = DeviceTypes.dtTGS, firmwares = new[] { chosen } },
                new FirmwareFileSearch.FirmwareInfoDeviceType { deviceType = DeviceTypes.dtIPR },
            };
            // The expected status is the localized text, so the comparison holds in any resource
            // language.
            Assert.Equal(ResourcenLoader.GetString(status), FirmwareFileSearch.CheckFirmwareStatus(all, type, deviceVersion));
        }

        /// <summary>
        /// NeedUpdate is asked of the current version with the offered one, part by part: 1.2.10
        /// beats 1.2.9 because 10 &gt; 9, while 1.0.12 loses on its second part despite its larger
        /// third.
        /// </summary>
        [Theory]
        [InlineData("1.2.9", "1.3.0", true)]
        [InlineData("1.2.9", "1.2.10", true)]
        [InlineData("1.2.9", "2.0.0", true)]
        [InlineData("1.2.9", "1.2.9", false)]
        [InlineData("1.2.9", "1.0.12", false)]
        [InlineData("2.0.0", "1.9.9", false)]
        public void NeedUpdateOnlyForANewerVersion(string current, string offered, bool needed)
        {
            FirmwareFileSearch.VersionInfo a = new FirmwareFileSearch.VersionInfo();
            FirmwareFileSearch.VersionInfo b = new FirmwareFileSearch.VersionInfo();
            a.FromString(current);
            b.FromString(offered);
            Assert.Equal(needed, a.NeedUpdate(b));
        }

        /// <summary>
        /// The backup keeps what follows the first blank line of the answer, blank lines inside
        /// the configuration included; an answer of only a header leaves an empty backup, one
        /// without a blank line is kept whole, and a download that breaks off is no backup. The
        /// local name follows the MAC set last.
        /// </summary>
        [Theory]
        [InlineData("HTTP/1.0 200 OK\r\nContent-Length: 24\r\n\r\nDeviceName=A\r\n\r\nRoom=B\r\n", "DeviceName=A\r\n\r\nRoom=B\r\n", false)]
        [InlineData("HTTP/1.0 200 OK\r\n\r\n", "", false)]
        [InlineData("DeviceName=A\r\n", "DeviceName=A\r\n", false)]
        [InlineData("HTTP/1.0 200 OK\r\n\r\nDeviceName=A\r\n", null, true)]
        public void BackupDropsTheHttpHeader(string answer, string backup, bool reset)
        {
            // A loopback listener on port 80 that serves one request: it reads up to 256 bytes of
            // the request, then writes the canned answer.
            TcpListener server = new TcpListener(IPAddress.Loopback, 80);
            server.Start();
            Thread serve = new Thread(() =>
            {
                using (TcpClient c = server.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    s.Read(new byte[256], 0, 256);
                    byte[] bytes = Encoding.ASCII.GetBytes(answer);
                    s.Write(bytes, 0, bytes.Length);
                    if (reset)
                    {
                        Thread.Sleep(200);
                        // A linger time of zero makes Close reset the connection, so the client
                        // sees the download break off instead of a normal end.
                        c.Client.LingerState = new LingerOption(true, 0);
                        c.Client.Close();
                    }
                }
            });
            serve.Start();
            ConfigurationManager cfg = new ConfigurationManager(IPAddress.Loopback, "02:00:00:00:00:01");
            // The MAC set after construction decides the backup's local name, with its colons
            // written as dashes.
            cfg.MacAddress = "02:00:00:00:00:02";
            Assert.Equal("backup_02-00-00-00-00-02.tgs", cfg.LocalBackupFilename);
            List<int> progress = new List<int>();
            bool? finished = null;
            cfg.OnBackupProgress += p => progress.Add(p);
            cfg.OnBackupFinished += r => finished = r;
            try
            {
                // Success is reported three ways, and all must agree: the return value, the
                // finished event's argument and a progress report of 100.
                Assert.Equal(backup != null, cfg.Backup(1000));
                Assert.Equal(backup != null, finished);
                Assert.Equal(backup != null, progress.Contains(100));
                if (backup != null)
                {
                    // The first case keeps the blank line inside the body, because only the first
                    // blank line ends the header.
                    Assert.Equal(Encoding.ASCII.GetBytes(backup), File.ReadAllBytes(cfg.LocalBackupFilename));
                }
            }
            finally
            {
                // The join is limited so that a stuck server thread cannot block the test forever;
                // the backup file is deleted even when an assertion failed.
                serve.Join(5000);
                server.Stop();
                cfg.DeleteLocalBackupFile();
            }
        }

        [Fact]
        public void FtpUploadFailureIsReportedInTheResult()
        {
            // Takes a port the system just handed out and stops listening on it, so the FTP
            // connection is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            FtpFirmwareUpdate.FtpFirmwareUpdateParameter param = new FtpFirmwareUpdate.FtpFirmwareUpdateParameter();
            param.Uri = new Uri("ftp://127.0.0.1:" + port + "/.app.bin");
            param.User = "app";
            param.Pwd = "x";
            param.Firmware = UpdateTests.WriteImage(Path.GetTempPath(), "IGS", "1.0.0");
            FtpFirmwareUpdate.FtpFirmwareUpdateResult result = new FtpFirmwareUpdate(1).StartUploadFirmware(param);
            // The failure comes back in the result, with its exception, rather than being thrown.
            Assert.False(result.FirmwareUpdateSuccessful);
            Assert.NotNull(result.Exception);
            Assert.StartsWith("StatusCode=", result.ToString());
        }

        /// <summary>
        /// From the window: an IPR row while IPR has no firmware files ends red with the "no
        /// firmware file" message; then a TGS row whose chosen file vanished since the start fails
        /// with the "does not exist" message.
        /// </summary>
        [Fact]
        public void UpdateWithoutFirmwareFileEndsWithItsMessages()
        {
            // The IPR row has no IPR firmware files, and the TGS image written here is deleted by
            // the callback that UpdateFromWindow takes.
            const string ipr = "02:5A:52:00:00:31";
            string tgs = UpdateTests.WriteImage(FirmwareFolder, "TGS", "9.0.0");
            try
            {
                MainForm form = UpdateTests.UpdateFromWindow(() => File.Delete(tgs), ipr, "02:5A:54:00:00:11");
                string[] lines = UpdateTests.StatusLines(form);
                Assert.Contains(ipr + " " + ResourcenLoader.GetString("deviceUpdateStatus_error") + " " + ResourcenLoader.GetString("Firmware_no_file"), lines);
                Assert.Contains(tgs + " " + ResourcenLoader.GetString("firmwareNoExist"), lines);
                // The final summary is formatted with 0 and 2 for this run of two rows.
                Assert.Contains(string.Format(ResourcenLoader.GetString("deviceUpdateFinalStatusMessage"), 0, 2), lines);
                // Forms live on FormHost's single UI thread, so they are closed there too.
                FormHost.Ui(() => form.Close());
            }
            finally
            {
                // Deleting again is harmless, since File.Delete does not throw for a file that no
                // longer exists.
                File.Delete(tgs);
            }
        }
    }
}
