/*
 * Builds ListViewEx lists on the shared UI thread, tagged with a device type as the main form tags
 * them, fills them through ListViewManager's Add methods and then drives the static helpers that
 * find a row by MAC. The expected column indices for a device list, an IGS list without a name
 * column and the general list are passed in, so one test checks all three layouts. Row updates,
 * cell marking, the embedded progress bar and the clearing of bars and actions are traced on the
 * same row.
 */
using System.Drawing;
using System.Windows.Forms;
using ListViewEmbeddedControls;
using Xunit;

namespace ZenroTix.Tests
{
    /// <summary>
    /// The column layouts that the Add methods build and that the static helpers assume, on real
    /// lists tagged the way MainForm tags them.
    /// </summary>
    public class ListViewManagerTests
    {
        /// <summary>
        /// Every device made here has the same MAC, so the helpers find the one row again after an
        /// update.
        /// </summary>
        private static DiscoveryClient.DiscoveryData Device(DeviceTypes type, string ip, string phy, string version, string name)
        {
            DiscoveryClient.DiscoveryData data = new DiscoveryClient.DiscoveryData();
            data.DeviceType = type;
            data.MacAddress = "02:5A:00:00:00:01";
            data.IpAddress = ip;
            data.PhyAddress = phy;
            data.FirmwareVersion = version;
            data.DeviceName = name;
            data.IsInLocalNetwork = true;
            return data;
        }

        // Columns: name, physical address, IP, MAC, version, progress bar, current action (-1: none).
        [Theory]
        [InlineData(DeviceTypes.dtTGS, 1, 2, 3, 4, 5, 7, 8)]
        [InlineData(DeviceTypes.dtIGS, -1, 1, 2, 3, 4, 6, 7)]
        [InlineData(DeviceTypes.dtAll, 2, 3, 4, 5, 6, 8, 9)]
        public void HelpersFindRowsByMacAndUseItsColumns(DeviceTypes listType, int name, int phy, int ip, int mac, int version, int bar, int action)
        {
            FormHost.Ui(() =>
            {
                ListViewEx lv = new ListViewEx();
                lv.View = View.Details;
                lv.Tag = listType;
                ListViewEx[] lists = new ListViewEx[] { lv };
                // The general list is fed an IPR device, so its layout is checked with a concrete
                // family.
                DeviceTypes type = (listType == DeviceTypes.dtAll) ? DeviceTypes.dtIPR : listType;
                ListViewManager mgr = new ListViewManager();
                for (int i = 0; i < 2; i++)
                {
                    // The second search of the same device must not add a second row.
                    if (listType == DeviceTypes.dtAll)
                        mgr.AddItemsToGeneralListView(Device(type, "10.77.0.5", "1.1.5", "1.0.0", "Old"), ref lv, "status");
                    else
                        mgr.AddItemsToDeviceListView(Device(type, "10.77.0.5", "1.1.5", "1.0.0", "Old"), ref lv, "status");
                }
                // Two adds of the same MAC leave one row.
                Assert.Equal(1, lv.Items.Count);
                ListViewItem row = lv.Items[0];

                // With an empty firmware table the new data still overwrites name, physical
                // address, IP and version in place, and the MAC cell keeps its value.
                ListViewManager.UpdateDeviceInfo("02:5A:00:00:00:01", lists, new FirmwareFileSearch.FirmwareInfoDeviceType[0], Device(type, "10.77.0.6", "1.1.6", "2.0.0", "New"));
                if (name >= 0)
                    Assert.Equal("New", row.SubItems[name].Text);
                Assert.Equal("1.1.6", row.SubItems[phy].Text);
                Assert.Equal("10.77.0.6", row.SubItems[ip].Text);
                Assert.Equal("02:5A:00:00:00:01", row.SubItems[mac].Text);
                Assert.Equal("2.0.0", row.SubItems[version].Text);

                MainForm.backgroundWorkerDeviceInfo dev = new MainForm.backgroundWorkerDeviceInfo();
                dev.DeviceMAC = "02:5A:00:00:00:01";
                // Only the current-action cell of the listed device's row is expected to take the
                // mark colour.
                ListViewManager.MarkListViewRows(new MainForm.backgroundWorkerDeviceInfo[] { dev }, ref lists, Color.Orange, Color.White);
                Assert.Equal(Color.Orange, row.SubItems[action].BackColor);

                ListViewManager.CreateProgressbarDevice(dev.DeviceMAC, bar, ref lv);
                ListViewManager.UpdateProgressbarDevice(dev.DeviceMAC, bar, ref lv, 40);
                // The bar is embedded at the given column of row 0 and takes the reported value.
                Assert.Equal(40, ((ProgressBar)lv.GetEmbeddedControl(bar, 0)).Value);
                row.SubItems[action].Text = "Ready";
                ListViewManager.DeleteAllProgressBarCurrentActions(ref lists);
                // Clearing removes the bar, empties the action text and keeps the cell count at
                // action + 1, so the action column stays the last one.
                Assert.Null(lv.GetEmbeddedControl(bar, 0));
                Assert.Equal("", row.SubItems[action].Text);
                Assert.Equal(action + 1, row.SubItems.Count);
                lv.Dispose();
            });
        }
    }
}
