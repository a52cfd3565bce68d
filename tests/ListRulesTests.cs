using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ZenroTix.Tests
{
    /// <summary>
    /// The rules the Common tab and the lists rest on: the column sort order, the choice among
    /// equal firmware versions and the log file box's path checks.
    /// </summary>
    public class ListRulesTests
    {
        [Fact]
        public void FirstColumnSortsAsNumbersOthersAsTextEitherWay()
        {
            ListViewItem[] rows = new[] { "10|b", "9|A", "x|c", "1|B" }
                .Select(r => new ListViewItem(r.Split('|'))).ToArray();
            ListViewColumnSorter sorter = new ListViewColumnSorter { Order = SortOrder.Ascending };
            ListViewItem[] sorted = rows.OrderBy(r => r, Comparer(sorter)).ToArray();
            // Text that is no number counts as 0.
            Assert.Equal(new[] { "x", "1", "9", "10" }, sorted.Select(r => r.Text));
            sorter.Order = SortOrder.Descending;
            Assert.Equal(new[] { "10", "9", "1", "x" }, rows.OrderBy(r => r, Comparer(sorter)).Select(r => r.Text));
            sorter.SortColumn = 1;
            sorter.Order = SortOrder.Ascending;
            Assert.Equal(new[] { "A", "b", "B", "c" }, rows.OrderBy(r => r, Comparer(sorter)).Select(r => r.SubItems[1].Text));
            sorter.Order = SortOrder.None;
            Assert.Equal(0, sorter.Compare(rows[0], rows[1]));
        }

        private static System.Collections.Generic.IComparer<ListViewItem> Comparer(ListViewColumnSorter sorter)
        {
            return System.Collections.Generic.Comparer<ListViewItem>.Create((a, b) => sorter.Compare(a, b));
        }

        [Fact]
        public void AmongEqualNewestVersionsTheFirstFileIsChosen()
        {
            FirmwareFileSearch.FirmwareInfo[] files = new[] { "1.5.7", "1.6.0", "1.6.0" }.Select((v, i) =>
            {
                FirmwareFileSearch.FirmwareInfo f = new FirmwareFileSearch.FirmwareInfo { firmwarename = "f" + i, UseForUpdate = true };
                f.versionInfo.FromString(v);
                return f;
            }).ToArray();
            FirmwareFileSearch.FirmwareInfoDeviceType[] all = new[]
            {
                new FirmwareFileSearch.FirmwareInfoDeviceType { deviceType = DeviceTypes.dtTGS, firmwares = files },
                new FirmwareFileSearch.FirmwareInfoDeviceType { deviceType = DeviceTypes.dtIGS },
            };
            FirmwareFileSearch.MarkMostRecentFirmwareForUpdate(ref all);
            Assert.Equal(new[] { false, true, false }, files.Select(f => f.UseForUpdate));
            Assert.Equal(new[] { false, true, false }, files.Select(f => f.MostRecentVersion));
        }

        /// <summary>
        /// Leaving the log file box while logging is on: an over-long path is cut to 259
        /// characters and kept when its folder exists; a path of blanks, no file name, empties
        /// the box and switches logging off.
        /// </summary>
        [Fact]
        public void LeavingTheLogFileBoxChecksThePath()
        {
            try
            {
                using (MainWindow window = new MainWindow())
                {
                    TextBox box = FormHost.Field<TextBox>(window.Form, "tbLoggingFile");
                    CheckBox logging = FormHost.Field<CheckBox>(window.Form, "cbLoggingTextFile");
                    string longPath = Path.Combine(Path.GetTempPath(), new string('l', 300));
                    bool cancel = FormHost.Ui(() =>
                    {
                        box.Text = Path.Combine(Path.GetTempPath(), "zenrotix-rules.log");
                        logging.Checked = true;
                        box.Text = longPath;
                        return Validate(box);
                    });
                    Assert.Equal(longPath.Substring(0, 259), FormHost.Ui(() => box.Text));
                    Assert.True(FormHost.Ui(() => logging.Checked), "logging");
                    Assert.False(cancel);

                    cancel = FormHost.Ui(() => { box.Text = "   "; return Validate(box); });
                    Assert.True(cancel);
                    Assert.Equal("", FormHost.Ui(() => box.Text));
                    Assert.False(FormHost.Ui(() => logging.Checked));
                }
            }
            finally
            {
                CommonTabTests.ResetSettings();
            }
        }

        /// <summary>
        /// Raises the box's Validating event as leaving it does; true when the handler cancels.
        /// </summary>
        internal static bool Validate(TextBox box)
        {
            CancelEventArgs e = new CancelEventArgs();
            typeof(Control).GetMethod("OnValidating", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { e });
            return e.Cancel;
        }
    }
}
