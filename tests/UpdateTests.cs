using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZenroTix.Tests
{
    /// <summary>
    /// Firmware updates against the device stand-in, each family through its handler called as
    /// backgroundWorkerUpdate calls it, and the IGS row through the window. The updated devices
    /// keep their new firmware in the stand-in afterwards.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        private readonly ushort _responseTimeout = DiscoveryClient.DiscoveryResponseTimeout;
        private readonly List<string> _log = new List<string>();

        public UpdateTests()
        {
            // Each search round waits this long; shorter rounds keep the reset waits short.
            DiscoveryClient.DiscoveryResponseTimeout = 500;
        }

        public void Dispose()
        {
            DiscoveryClient.DiscoveryResponseTimeout = _responseTimeout;
        }

        /// <summary>
        /// A firmware image of a few TFTP blocks; the stand-in takes its first x.y.z as the new
        /// version.
        /// </summary>
        internal static string WriteImage(string folder, string family, string version)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "ZenroTix_" + family + "_V" + version + "_app.bin");
            byte[] head = Encoding.ASCII.GetBytes(family + " application " + version + "\n");
            byte[] image = new byte[3000];
            head.CopyTo(image, 0);
            File.WriteAllBytes(path, image);
            return path;
        }

        private DiscoveryClient.DiscoveryData Update(IDeviceHandler handler, string ip, string mac, string family, string version)
        {
            DiscoveryClient.DiscoveryData found = null;
            handler.UpdateDeviceInfo += (m, d) => found = d;
            handler.AddLogInfo += (m, t) => _log.Add(t);
            string image = WriteImage(Path.Combine(Path.GetTempPath(), "zenrotix-images"), family, version);
            // The adapter's address, as the window's adapter list offers it.
            IPEndPoint local = new IPEndPoint(IPAddress.Parse(IPAddressUtil.ReturnAllValidIPAddresses()[0]), 0);
            bool ok = handler.StartUpdate(local, ip, "255.255.255.0", "10.77.0.1",
                mac, image, DiscoveryClient.DiscoveryResponseTimeout);
            Assert.True(ok, string.Join("\n", _log));
            Assert.Equal(version, found.FirmwareVersion);
            return found;
        }

        [Fact]
        public void TgsUpdateBacksUpAndRestoresTheConfiguration()
        {
            DiscoveryClient.DiscoveryData data = Update(new DeviceHandlerTGS(), "10.77.0.12", "02:5A:54:00:00:12", "TGS", "1.6.0");
            Assert.Equal("Hall South", data.DeviceName);
            Assert.False(File.Exists("backup_02-5A-54-00-00-12.tgs"));
        }

        /// <summary>
        /// A second update on the same handler whose file the device cannot fetch fails, though
        /// the first transfer reached 100; the wait for the transfer is ended early here instead
        /// of after its five minutes. The device is restarted out of its bootloader afterwards.
        /// </summary>
        private void SecondUpdateWithoutTransferFails(IDeviceHandler handler, string ip, string mac)
        {
            IPEndPoint local = new IPEndPoint(IPAddress.Parse(IPAddressUtil.ReturnAllValidIPAddresses()[0]), 0);
            EventWaitHandle transferDone = (EventWaitHandle)handler.GetType().GetField("_arEvent", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(handler);
            string inProgress = ResourcenLoader.GetString("deviceUpdateStatus_update_in_progress");
            AddLogInfo endWait = (m, t) =>
            {
                if (t.EndsWith(inProgress))
                    new Thread(() => { Thread.Sleep(2000); transferDone.Set(); }).Start();
            };
            handler.AddLogInfo += endWait;
            Assert.False(handler.StartUpdate(local, ip, "255.255.255.0", "10.77.0.1", mac, Path.Combine(Path.GetTempPath(), "zenrotix-missing.bin"), DiscoveryClient.DiscoveryResponseTimeout));
            handler.AddLogInfo -= endWait;
            Assert.True(handler.DeviceRestart(local, ip, mac));
        }

        [Fact]
        public void IprUpdateByTftp()
        {
            DeviceHandlerIPR handler = new DeviceHandlerIPR();
            DiscoveryClient.DiscoveryData data = Update(handler, "10.77.0.32", "02:5A:52:00:00:32", "IPR", "2.2.0");
            Assert.Equal("Router Floor 2", data.DeviceName);
            SecondUpdateWithoutTransferFails(handler, "10.77.0.32", "02:5A:52:00:00:32");
        }

        [Fact]
        public void IpsUpdateRestartsTheDeviceLeftInItsBootloader()
        {
            DeviceHandlerIPS handler = new DeviceHandlerIPS();
            DiscoveryClient.DiscoveryData data = Update(handler, "10.77.0.42", "02:5A:53:00:00:42", "IPS", "3.3.0");
            Assert.Equal("Interface West", data.DeviceName);
            Assert.False(data.IsBootloader);
            SecondUpdateWithoutTransferFails(handler, "10.77.0.42", "02:5A:53:00:00:42");
        }

        [Theory]
        [InlineData(false, "10.77.0.21", "02:5A:49:00:00:21")]
        [InlineData(true, "10.77.0.22", "02:5A:49:00:00:22")]
        public void IgsUpdateByFtp(bool bootloader, string ip, string mac)
        {
            DeviceHandlerIGS handler = new DeviceHandlerIGS();
            handler.BootloaderMode = bootloader;
            Assert.False(Update(handler, ip, mac, "IGS", "1.5.0").IsBootloader);
        }

        /// <summary>
        /// Opens the window, waits for its first search, selects these rows in the list of all
        /// devices, runs beforeUpdate, clicks Update and confirms; returns once the final summary
        /// is shown.
        /// </summary>
        internal static MainForm UpdateFromWindow(Action beforeUpdate, params string[] macs)
        {
            MainForm form = FormHost.Ui(() => { MainForm f = new MainForm(); f.Show(); return f; });
            ListView all = FormHost.Field<ListView>(form, "lv_all");
            Button search = FormHost.Field<Button>(form, "bt_SearchDevices");
            Button update = FormHost.Field<Button>(form, "btUpdate");
            Assert.True(FormHost.WaitFor(() => search.Enabled && macs.All(m => all.Items.ContainsKey(m)), 60000));
            FormHost.Ui(() => { foreach (string m in macs) all.Items[m].Selected = true; });
            beforeUpdate();
            form.BeginInvoke((Action)update.PerformClick);
            Func<Form> dialog = () => Application.OpenForms.OfType<StartUpdateWarningForm>().FirstOrDefault();
            Assert.True(FormHost.WaitFor(() => dialog() != null, 10000));
            FormHost.Ui(() => dialog().DialogResult = DialogResult.OK);
            string done = ResourcenLoader.GetString("deviceUpdateFinalStatusMessage").Split('{')[0];
            Assert.True(FormHost.WaitFor(() => StatusLines(form).Any(l => l.StartsWith(done)) && search.Enabled, 120000));
            return form;
        }

        internal static string[] StatusLines(MainForm form)
        {
            ListView status = FormHost.Field<ListView>(form, "statusMsgList");
            return FormHost.Ui(() => status.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
        }

        [Fact]
        public void IgsRowFromTheWindowEndsRedWithoutFirmwareFile()
        {
            const string mac = "02:5A:49:00:00:21";
            MainForm form = UpdateFromWindow(() => { }, mac);
            ListView all = FormHost.Field<ListView>(form, "lv_all");
            int action = FormHost.Ui(() => all.Columns.IndexOf(FormHost.Field<ColumnHeader>(form, "ch_all_currentaction")));
            string noFile = ResourcenLoader.GetString("Firmware_no_file");
            Assert.Equal(Color.Red, FormHost.Ui(() => all.Items[mac].BackColor));
            Assert.Equal(noFile, FormHost.Ui(() => all.Items[mac].SubItems[action].Text));
            string[] lines = StatusLines(form);
            Assert.Contains(mac + " " + ResourcenLoader.GetString("deviceUpdateStatus_error") + " " + noFile, lines);
            Assert.Contains(string.Format(ResourcenLoader.GetString("deviceUpdateFinalStatusMessage"), 0, 1), lines);
            FormHost.Ui(() => form.Close());
        }
    }
}
