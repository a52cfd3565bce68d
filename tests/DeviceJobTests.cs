using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using ListViewEmbeddedControls;
using Xunit;

namespace ZenroTix.Tests
{
    /// <summary>
    /// One main window for the job tests; its first search, started by the constructor, has ended.
    /// </summary>
    public class MainWindow : IDisposable
    {
        public MainForm Form;

        public MainWindow()
        {
            // The form is created and shown on the UI thread, which owns it and its controls from
            // then on.
            Form = FormHost.Ui(() => { MainForm f = new MainForm(); f.Show(); return f; });
            // Waits up to a minute for bt_SearchDevices to be enabled again, which marks the end
            // of the search the window starts by itself.
            FormHost.WaitFor(() => FormHost.Field<Button>(Form, "bt_SearchDevices").Enabled, 60000);
        }

        public void Dispose()
        {
            // Runs on the UI thread that created the form, after the last test of the class.
            FormHost.Ui(() => Form.Close());
        }
    }

    /// <summary>
    /// Search, show, blink and restart from the main window against the device stand-in.
    /// </summary>
    public class DeviceJobTests : IClassFixture<MainWindow>
    {
        private const string North = "02:5A:54:00:00:11", South = "02:5A:54:00:00:12", Annex = "02:5A:54:00:00:13";
        private const string Boiler = "02:5A:49:00:00:21", Router1 = "02:5A:52:00:00:31", Router2 = "02:5A:52:00:00:32";
        private const string East = "02:5A:53:00:00:41", West = "02:5A:53:00:00:42";
        private readonly MainForm _form;

        public DeviceJobTests(MainWindow window)
        {
            _form = window.Form;
        }

        private T F<T>(string name)
        {
            return FormHost.Field<T>(_form, name);
        }

        private string Text(string key)
        {
            return FormHost.Ui(() => ResourcenLoader.GetString(key));
        }

        /// <summary>
        /// Clicks the button and waits until its worker has ended and the window is unlocked.
        /// </summary>
        private void Click(string button, int timeoutMs)
        {
            // The click returns before the worker ends, so the wait polls bt_SearchDevices, which
            // is enabled again once the window is unlocked.
            FormHost.Ui(() => F<Button>(button).PerformClick());
            Assert.True(FormHost.WaitFor(() => F<Button>("bt_SearchDevices").Enabled, timeoutMs));
        }

        private void Select(string tab, string list, params string[] macs)
        {
            // The tab is switched first and the old selection cleared, so only the given rows end
            // up selected and the selection handlers see them.
            FormHost.Ui(() =>
            {
                F<TabControl>("tcDevices").SelectedTab = F<TabPage>(tab);
                F<ListViewEx>(list).SelectedItems.Clear();
                foreach (string mac in macs)
                    F<ListViewEx>(list).Items[mac].Selected = true;
            });
        }

        private ListViewItem Row(string list, string mac)
        {
            return FormHost.Ui(() => F<ListViewEx>(list).Items[mac]);
        }

        /// <summary>
        /// The stand-in's log from offset on: one line per request it handled.
        /// </summary>
        private static string Log(long offset)
        {
            using (FileStream s = new FileStream(Environment.GetEnvironmentVariable("STANDIN_LOG"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Skips what was logged before the job, so the matches see only this job's
                // requests.
                s.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(s).ReadToEnd();
            }
        }

        private static long LogLength()
        {
            return new FileInfo(Environment.GetEnvironmentVariable("STANDIN_LOG")).Length;
        }

        [Fact]
        public void SearchListsEachDeviceOnce()
        {
            // A second search on top of the one at start: each device must still be listed once
            // and not added again.
            Click("bt_SearchDevices", 60000);
            FormHost.Ui(() =>
            {
                ListViewEx all = F<ListViewEx>("lv_all");
                Assert.Equal(9, all.Items.Count);
                foreach (string mac in new string[] { North, South, Annex, Boiler, "02:5A:49:00:00:22", Router1, Router2, East, West })
                    Assert.Single(all.Items.Find(mac, false));
                Assert.Equal(3, F<ListViewEx>("lv_tgs").Items.Count);
                Assert.Equal(2, F<ListViewEx>("lv_igs").Items.Count);
                Assert.Equal(2, F<ListViewEx>("lv_ipr").Items.Count);
                Assert.Equal(2, F<ListViewEx>("lv_ips").Items.Count);
                // lv_ipr keeps the device name in sub-item 1, while lv_all has it in sub-item 2,
                // as the next assert shows.
                Assert.Equal("Router Floor 1", F<ListViewEx>("lv_ipr").Items[Router1].SubItems[1].Text);
                Assert.Equal("Interface West", all.Items[West].SubItems[2].Text);
                Assert.Equal(ResourcenLoader.GetString("Firmware_no_file"), F<ListViewEx>("lv_igs").Items[Boiler].SubItems[5].Text);
                // Annex is grey in both lists, and the last status line is the notice about
                // devices outside the local network.
                Assert.Equal(Color.LightGray, all.Items[Annex].BackColor);
                Assert.Equal(Color.LightGray, F<ListViewEx>("lv_tgs").Items[Annex].BackColor);
                // Begin and end of each handler, the name reading of IPR and IPS, the notice.
                ListView status = F<ListView>("statusMsgList");
                // 11 = 2 lines for each of the four handlers (8), plus 1 name reading each for IPR
                // and IPS (2), plus the notice (1).
                Assert.Equal(11, status.Items.Count);
                Assert.Equal(ResourcenLoader.GetString("discovery_devices_not_local_network"), status.Items[10].Text);
            });
        }

        [Fact]
        public void ShowSelectedDevice()
        {
            // Annex is selected together with North but ends up unselected, while North's details
            // are shown.
            Select("tabPage_TGS", "lv_tgs", Annex, North);
            FormHost.Ui(() =>
            {
                Assert.False(F<ListViewEx>("lv_tgs").Items[Annex].Selected);
                string details = F<TextBox>("tbExtendedDeviceInfo").Text;
                // The details are key=value lines separated by CRLF, and no line break carries a
                // doubled CR.
                Assert.Contains("MAC=" + North + "\r\nIpAddr=10.77.0.11\r\n", details);
                Assert.DoesNotContain("\r\r", details);
                // The same device is highlighted in lv_all.
                Assert.Equal(SystemColors.MenuHighlight, F<ListViewEx>("lv_all").Items[North].BackColor);
                Assert.True(F<Button>("btBlink").Enabled && F<Button>("btRestartDevice").Enabled && F<Button>("btUpdate").Enabled);
                // Moving to another tab clears the details and disables the job buttons.
                F<TabControl>("tcDevices").SelectedTab = F<TabPage>("tabPage_IGS");
                Assert.Equal("", F<TextBox>("tbExtendedDeviceInfo").Text);
                Assert.False(F<Button>("btBlink").Enabled);
            });
        }

        [Fact]
        public void BlinkReachesEveryFamily()
        {
            // Log length before the job, so only this job's requests are read later.
            long offset = LogLength();
            Select("tabPage_ALL", "lv_all", North, Boiler, Router1, East);
            Click("btBlink", 60000);
            string log = Log(offset);
            // Index of ch_all_currentaction among lv_all's columns, where each row reports its
            // last action.
            int action = FormHost.Ui(() => F<ListViewEx>("lv_all").Columns.IndexOf(F<ColumnHeader>("ch_all_currentaction")));
            foreach (string mac in new string[] { North, Boiler, Router1, East })
            {
                Assert.Equal(Text("deviceUpdateStatus_ready"), Row("lv_all", mac).SubItems[action].Text);
                Assert.Matches(mac + ".*(GATEWAY_BLINK_REQUEST|LED on)", log);
            }
            // The router and the interface device also had their LED switched off again.
            Assert.Matches(Router1 + ".*LED off", log);
            Assert.Matches(East + ".*LED off", log);
        }

        [Fact]
        public void RestartRefreshesRowsAndPaintsThemGreen()
        {
            long offset = LogLength();
            FormHost.Ui(() =>
            {
                // A name and an address are overwritten with ?, so the refresh after the restart
                // has to restore them from the devices.
                F<ListViewEx>("lv_ipr").Items[Router2].SubItems[1].Text = "?";
                F<ListViewEx>("lv_igs").Items[Boiler].SubItems[2].Text = "?";
            });
            Select("tabPage_ALL", "lv_all", South, Boiler, Router2, West);
            // Restart gets twice the wait allowed for the other jobs.
            Click("btRestartDevice", 120000);
            string log = Log(offset);
            foreach (string mac in new string[] { South, Boiler, Router2, West })
            {
                Assert.Equal(Color.LightGreen, Row("lv_all", mac).BackColor);
                Assert.Matches(mac + ".*restarting into application", log);
            }
            Assert.Equal(Color.LightGreen, Row("lv_ipr", Router2).BackColor);
            // The router's name is read back from the device after the restart.
            Assert.Equal("Router Floor 2", Row("lv_ipr", Router2).SubItems[1].Text);
            // The firmware version and the address are read back from Boiler.
            Assert.Equal("1.2.21", Row("lv_igs", Boiler).SubItems[1].Text);
            Assert.Equal("10.77.0.21", Row("lv_igs", Boiler).SubItems[2].Text);
        }

        [Fact]
        public void BlinkWithoutAnswerFails()
        {
            using (DiscoveryClientTGS client = new DiscoveryClientTGS())
            {
                client.Init(new IPEndPoint(IPAddress.Parse(IPAddressUtil.ReturnAllValidIPAddresses()[0]), 0));
                DiscoveryClient.DiscoveryData device = new DiscoveryClient.DiscoveryData();
                device.MacAddress = North;
                device.IpAddress = "10.77.0.11";
                Assert.True(client.BlinkDevice(device, 2000));
                // Nothing answers on loopback.
                device.IpAddress = IPAddress.Loopback.ToString();
                // Half a second with no answer makes BlinkDevice return false rather than throw.
                Assert.False(client.BlinkDevice(device, 500));
            }
        }

        /// <summary>
        /// Counts CountStatus calls; xUnit creates a new test class instance for each case, so
        /// every theory case starts from its own field.
        /// </summary>
        private int _statusLines;

        private void CountStatus(string mac, string text)
        {
            _statusLines++;
        }

        /// <summary>
        /// A subscriber taken off through the interface with a fresh delegate hears no more.
        /// </summary>
        [Theory]
        [InlineData(DeviceTypes.dtTGS)]
        [InlineData(DeviceTypes.dtIGS)]
        [InlineData(DeviceTypes.dtIPR)]
        [InlineData(DeviceTypes.dtIPS)]
        public void HandlerEventsUnsubscribeThroughTheInterface(DeviceTypes type)
        {
            IDeviceHandler handler = type == DeviceTypes.dtTGS ? new DeviceHandlerTGS() : type == DeviceTypes.dtIGS ? new DeviceHandlerIGS()
                : type == DeviceTypes.dtIPR ? (IDeviceHandler)new DeviceHandlerIPR() : new DeviceHandlerIPS();
            // Each use of the method group makes a new delegate; removal works only if the handler
            // matches it against the added one by target and method.
            handler.AddStatusInfo += CountStatus;
            handler.AddStatusInfo -= CountStatus;
            // Reset after the subscribe and unsubscribe, so only the search is counted.
            _statusLines = 0;
            // A 200 ms search on the first local address; had the removal failed, any status line
            // would have reached CountStatus.
            handler.SearchDevices(new IPEndPoint(IPAddress.Parse(IPAddressUtil.ReturnAllValidIPAddresses()[0]), 0), 200);
            Assert.Equal(0, _statusLines);
        }

        /// <summary>
        /// The KNX client reads names also after a multicast search.
        /// </summary>
        [Fact]
        public void KnxNameAfterMulticastSearch()
        {
            using (KNXDiscoveryClient client = new KNXDiscoveryClient())
            {
                IPEndPoint local = new IPEndPoint(IPAddress.Parse(IPAddressUtil.ReturnAllValidIPAddresses()[0]), 0);
                client.Init(local);
                // A multicast search runs first; the name is then read directly from the router at
                // port 3671, the KNXnet/IP port, within two seconds.
                client.DiscoveryKNXDevices(local, 200);
                Assert.Equal("Router Floor 1", client.GetKNXDeviceName(local, "10.77.0.31", 3671, 2000));
            }
        }

        [Fact]
        public void IgsHandlerLogsAsIgs()
        {
            List<string> lines = new List<string>();
            DeviceHandlerIGS handler = new DeviceHandlerIGS();
            // Collects only the text part of each log entry.
            handler._AddLogInfo += (mac, text) => lines.Add(text);
            handler.DeviceBlink(new IPEndPoint(IPAddress.Parse(IPAddressUtil.ReturnAllValidIPAddresses()[0]), 0), "10.77.0.21", Boiler);
            // The first entry starts with the IGS device type name and a space.
            Assert.StartsWith(ResourcenLoader.GetString("deviceType_IGS") + " ", lines[0]);
        }
    }
}
