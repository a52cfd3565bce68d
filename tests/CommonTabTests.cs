/*
 * Drives the main window's Common tab and its shared controls end to end. Each test opens a
 * MainWindow, changes controls through FormHost.Ui, and then checks the controls, Settings.Default
 * after a Reload, or files written to disk. F looks up MainForm's private controls by their field
 * names as strings, so a renamed designer field fails only when the test runs. Modal handles
 * actions that block in a dialog: it notes which forms are open, runs the action away from the
 * test thread, and answers the first new visible form. Tests that touch saved settings or the UI
 * culture restore them in finally, because the next MainWindow reads them when it starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ListViewEmbeddedControls;
using ZenroTix.Properties;
using Xunit;

namespace ZenroTix.Tests
{
    /// <summary>
    /// The Common tab, the log file, the language, the saved settings, the list conveniences,
    /// help and close, each done in the main window through the handlers it wires.
    /// </summary>
    public class CommonTabTests
    {
        /// <summary>
        /// MACs of two rows that the window lists after its search; North is read from lv_tgs and
        /// South from lv_all below.
        /// </summary>
        private const string North = "02:5A:54:00:00:11", South = "02:5A:54:00:00:12";

        /// <summary>
        /// The firmware folder beside the assembly that holds FirmwareFileSearch; the firmware test
        /// writes its images here, and the window's combo box then lists them.
        /// </summary>
        private static readonly string FirmwareFolder =
            Path.Combine(Path.GetDirectoryName(typeof(FirmwareFileSearch).Assembly.Location), "firmware");

        /// <summary>
        /// Back to the defaults, saved, so that later windows start in English without logging.
        /// </summary>
        internal static void ResetSettings()
        {
            // Reset only changes the values held in memory; the Save that follows writes the
            // defaults, so a later Settings.Default.Reload, which the tests call after closing a
            // window, sees them too.
            Settings.Default.Reset();
            Settings.Default.Save();
        }

        /// <summary>
        /// Short form of FormHost.Field for one of the form's controls, looked up by the name of
        /// its field.
        /// </summary>
        private static T F<T>(MainForm form, string name)
        {
            return FormHost.Field<T>(form, name);
        }

        /// <summary>
        /// Runs action on the UI thread while it shows a modal dialog, and closes that dialog
        /// with result; returns the dialog.
        /// </summary>
        private static Form Modal(Action action, DialogResult result)
        {
            // The forms already open are listed on the UI thread first, so the dialog can be told
            // apart from the main window and any other form shown before.
            List<Form> before = FormHost.Ui(() => Application.OpenForms.Cast<Form>().ToList());
            // The action runs in a pool task because a modal ShowDialog inside it blocks until the
            // dialog closes; on the test thread it would never reach the lines below that close
            // the dialog.
            Task run = Task.Run(() => FormHost.Ui(action));
            Form dialog = null;
            // Polls for up to ten seconds for a visible form that is not in the earlier list; the
            // lambda also stores that form in dialog.
            Assert.True(FormHost.WaitFor(() => (dialog = Application.OpenForms.Cast<Form>()
                .FirstOrDefault(f => !before.Contains(f) && f.Visible)) != null, 10000));
            // Setting DialogResult on a modal form closes it, so ShowDialog returns and the task
            // can end.
            FormHost.Ui(() => dialog.DialogResult = result);
            // The action must return within ten seconds of the close; the dialog is returned so
            // callers can check its type.
            Assert.True(run.Wait(10000));
            return dialog;
        }

        [Fact]
        public void OlderFirmwareIsRefusedUnlessAllowedAndRewritesTheStatus()
        {
            // Two TGS images, an older 1.5.7 and a newer 1.6.0, are written before the window
            // opens, so its combo box offers both.
            string[] files = { UpdateTests.WriteImage(FirmwareFolder, "TGS", "1.5.7"), UpdateTests.WriteImage(FirmwareFolder, "TGS", "1.6.0") };
            try
            {
                using (MainWindow window = new MainWindow())
                {
                    MainForm form = window.Form;
                    ComboBoxEx tgs = F<ComboBoxEx>(form, "cbTGSFirmware");
                    CheckBox allow = F<CheckBox>(form, "cb_allowOlderFirmware");
                    ListViewEx lv = F<ListViewEx>(form, "lv_tgs");
                    // Index of the older version, used below to try choosing it with the allow box
                    // unchecked and then checked.
                    int older = FormHost.Ui(() => tgs.FindStringExact("1.5.7"));
                    // Sub-item 6 of a lv_tgs row holds the firmware status, which is compared with
                    // the resource strings below.
                    Func<string, string> status = mac => FormHost.Ui(() => lv.Items[mac].SubItems[6].Text);
                    // The file that FirmwareFileSearch would pick for a TGS update from the form's
                    // _firmwares, so the test checks what an update would use and not only what
                    // the box shows.
                    Func<string> chosen = () => FormHost.Ui(() => FirmwareFileSearch.GetFirmwareInfoForUpdate(DeviceTypes.dtTGS,
                        FormHost.Field<FirmwareFileSearch.FirmwareInfoDeviceType[]>(form, "_firmwares")).firmwarename);
                    // The newest image is selected by default.
                    Assert.Equal("1.6.0", FormHost.Ui(() => tgs.Text));

                    // With the allow box unchecked, choosing 1.5.7 is undone and the box shows
                    // 1.6.0 again, as the next two asserts show.
                    FormHost.Ui(() => tgs.SelectedIndex = older);
                    Assert.Equal("1.6.0", FormHost.Ui(() => tgs.Text));
                    Assert.Equal(files[1], chosen());

                    // The box is checked before the selection in the same UI call; the older
                    // choice then stays and becomes the update file.
                    FormHost.Ui(() => { allow.CheckState = CheckState.Checked; tgs.SelectedIndex = older; });
                    Assert.Equal("1.5.7", FormHost.Ui(() => tgs.Text));
                    Assert.Equal(files[0], chosen());
                    Assert.Equal(ResourcenLoader.GetString("Firmware_equal"), status(North));

                    // Unchecking the box switches back to the newest image on its own, and the
                    // North status goes back to needing an update, so the status follows the
                    // choice both ways.
                    FormHost.Ui(() => allow.CheckState = CheckState.Unchecked);
                    Assert.Equal("1.6.0", FormHost.Ui(() => tgs.Text));
                    Assert.Equal(files[1], chosen());
                    Assert.Equal(ResourcenLoader.GetString("Firmware_need_update"), status(North));
                }
            }
            finally
            {
                // Runs even when an assert fails, so the written images do not stay in the
                // firmware folder.
                foreach (string f in files)
                    File.Delete(f);
            }
        }

        [Fact]
        public void LogFileIsAskedForCheckedAndWritten()
        {
            // A fixed temp file, deleted first so that the line count below counts only what this
            // run writes.
            string log = Path.Combine(Path.GetTempPath(), "zenrotix-common.log");
            File.Delete(log);
            try
            {
                using (MainWindow window = new MainWindow())
                {
                    MainForm form = window.Form;
                    TextBox box = F<TextBox>(form, "tbLoggingFile");
                    CheckBox logging = F<CheckBox>(form, "cbLoggingTextFile");
                    OpenFileDialog dialog = F<OpenFileDialog>(form, "openfileDlg");

                    // No file yet: the dialog opens beside the program with a dated name.
                    Modal(() => logging.Checked = true, DialogResult.Cancel);
                    // After the cancel, the dialog's start folder is the folder of the main
                    // program assembly.
                    Assert.Equal(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), FormHost.Ui(() => dialog.InitialDirectory));
                    // The expected name is the resource prefix followed by day_month_year without
                    // zero padding; day 5 of month 3, for example, gives the prefix then 5_3_ and
                    // the four-digit year.
                    Assert.Equal(ResourcenLoader.GetString("OEM_LogFile_Prefix") + DateTime.Today.Day + "_" + DateTime.Today.Month + "_" + DateTime.Today.Year,
                        Path.GetFileName(FormHost.Ui(() => dialog.FileName)));
                    // Cancelling the dialog leaves logging unchecked, so logging cannot stay on
                    // without a file.
                    Assert.False(FormHost.Ui(() => logging.Checked));

                    // A folder that does not exist: asked again, cancelled, refused.
                    Modal(() => { box.Text = "/nonexistent-zenrotix/x.log"; logging.Checked = true; }, DialogResult.Cancel);
                    // The refused path is also removed from the box.
                    Assert.Equal("", FormHost.Ui(() => box.Text));
                    Assert.False(FormHost.Ui(() => logging.Checked));

                    // Leaving the box with such a path while logging: asked, cancelled, logging off.
                    FormHost.Ui(() => { box.Text = log; logging.Checked = true; });
                    // Validate runs inside the action because checking the box on leave is what
                    // opens the dialog; the assert requires it to return true even though logging
                    // is then switched off.
                    Modal(() => { box.Text = "/nonexistent-zenrotix/y.log"; Assert.True(ListRulesTests.Validate(box)); }, DialogResult.Cancel);
                    Assert.False(FormHost.Ui(() => logging.Checked));

                    // With a valid file, two entries are written in one UI call: one with a MAC
                    // and one with an empty MAC.
                    FormHost.Ui(() => { box.Text = log; logging.Checked = true; form.OnAddLogInfo(North, "first"); form.OnAddLogInfo("", "second"); });
                    string[] lines = File.ReadAllLines(log);
                    // Two lines, one per call, since the file was deleted before the window
                    // opened.
                    Assert.Equal(2, lines.Length);
                    // Each line ends with a space, the MAC, " - " and the text; with an empty MAC
                    // the two spaces remain, which the second check pins down.
                    Assert.EndsWith(" " + North + " - first", lines[0]);
                    Assert.EndsWith("  - second", lines[1]);
                }
            }
            finally
            {
                // Clears the saved file name and logging flag so that later windows start without
                // them.
                ResetSettings();
                File.Delete(log);
            }
        }

        /// <summary>
        /// Deutsch shows the dialog and is saved; the next window, its tabs, the handlers'
        /// messages and the help are German; English again goes back.
        /// </summary>
        [Fact]
        public void LanguageAppliesAtTheNextStart()
        {
            // The UI thread's culture is saved so that finally can restore it, since the German
            // window leaves the thread in German.
            CultureInfo culture = FormHost.Ui(() => Thread.CurrentThread.CurrentUICulture);
            // Neutral German culture, used to fetch the expected resource strings directly.
            CultureInfo de = new CultureInfo("de");
            try
            {
                using (MainWindow window = new MainWindow())
                {
                    ComboBox language = F<ComboBox>(window.Form, "cbLanguage");
                    // Index 1 is German; the change shows a LanguageChangedForm, which Modal
                    // answers with OK.
                    Assert.IsType<LanguageChangedForm>(Modal(() => language.SelectedIndex = 1, DialogResult.OK));
                }
                // Reload reads what was stored, so the assert shows the choice was saved and not
                // only kept in memory.
                Settings.Default.Reload();
                Assert.Equal(1, Settings.Default.IndexLanguage);
                using (MainWindow window = new MainWindow())
                {
                    MainForm form = window.Form;
                    // The second window starts in German; the Common tab title is checked against
                    // its literal German text.
                    Assert.Equal("Einstellungen", FormHost.Ui(() => F<TabPage>(form, "tabPage_Common").Text));
                    Assert.Equal(localizedStrings.ResourceManager.GetString("rtfHelp", de), FormHost.Ui(() => F<RichTextBox>(form, "rtHelp").Text));
                    // The search at start posts its end message in German; 3 and TGS fill the
                    // count and family placeholders, matching the three lv_tgs rows the search
                    // finds.
                    Assert.Contains(string.Format(localizedStrings.ResourceManager.GetString("deviceHandler_search_devices_end", de), 3, "TGS"),
                        FormHost.Ui(() => F<ListView>(form, "statusMsgList").Items.Cast<ListViewItem>().Select(i => i.Text).ToList()));
                    // Index 0 switches back to English; the dialog appears again, and the next
                    // Reload finds 0 saved.
                    Modal(() => F<ComboBox>(form, "cbLanguage").SelectedIndex = 0, DialogResult.OK);
                }
                Settings.Default.Reload();
                Assert.Equal(0, Settings.Default.IndexLanguage);
            }
            finally
            {
                ResetSettings();
                FormHost.Ui(() => { Thread.CurrentThread.CurrentCulture = culture; Thread.CurrentThread.CurrentUICulture = culture; });
            }
        }

        [Fact]
        public void SettingsAreSavedAndRestoredAtTheNextStart()
        {
            // Base log name; the window is closed with this name plus 2 in the box, and only that
            // file is deleted at the end.
            string log = Path.Combine(Path.GetTempPath(), "zenrotix-settings.log");
            try
            {
                string adapter;
                using (MainWindow window = new MainWindow())
                {
                    MainForm form = window.Form;
                    // Whatever adapter the window picked on this machine; the test only checks
                    // that it is saved and restored unchanged.
                    adapter = FormHost.Ui(() => F<ComboBox>(form, "cbIPAddresses").Text);
                    FormHost.Ui(() => { F<TextBox>(form, "tbLoggingFile").Text = log; F<CheckBox>(form, "cbLoggingTextFile").Checked = true; });
                    // Reloading while the window is still open shows that the values are saved as
                    // soon as the controls change, not only when the window closes.
                    Settings.Default.Reload();
                    Assert.Equal(log, Settings.Default.LogFilename);
                    Assert.True(Settings.Default.EnableFileLogging);
                    Assert.Equal(adapter, Settings.Default.IPAddress);
                    // Closing saves what the box holds now.
                    FormHost.Ui(() => F<TextBox>(form, "tbLoggingFile").Text = log + "2");
                }
                // Settings.Default now holds what was saved at close, and the second window reads
                // these values.
                Settings.Default.Reload();
                using (MainWindow window = new MainWindow())
                {
                    // The second window shows the name saved at close, not the one saved when
                    // logging was switched on.
                    Assert.Equal(log + "2", FormHost.Ui(() => F<TextBox>(window.Form, "tbLoggingFile").Text));
                    Assert.True(FormHost.Ui(() => F<CheckBox>(window.Form, "cbLoggingTextFile").Checked));
                    Assert.Equal(adapter, FormHost.Ui(() => F<ComboBox>(window.Form, "cbIPAddresses").Text));
                }
            }
            finally
            {
                ResetSettings();
                // Deletes the file under the name that was saved at close.
                File.Delete(log + "2");
            }
        }

        /// <summary>
        /// Header clicks sort by number and reverse; the context menu copies the selected rows'
        /// non-empty cells one a line; Clear empties the status list.
        /// </summary>
        [Fact]
        public void ListsSortCopyAndClear()
        {
            using (MainWindow window = new MainWindow())
            {
                MainForm form = window.Form;
                ListViewEx lv = F<ListViewEx>(form, "lv_all");
                // OnColumnClick is protected, so it is called through reflection to raise
                // ColumnClick the way a header click does.
                MethodInfo columnClick = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                Func<string[]> numbers = () => FormHost.Ui(() => lv.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
                // The first click sorts the first column from 1 to 9; a second click on the same
                // column reverses the order.
                FormHost.Ui(() => columnClick.Invoke(lv, new object[] { new ColumnClickEventArgs(0) }));
                Assert.Equal(Enumerable.Range(1, 9).Select(n => n.ToString()), numbers());
                FormHost.Ui(() => columnClick.Invoke(lv, new object[] { new ColumnClickEventArgs(0) }));
                Assert.Equal(Enumerable.Range(1, 9).Reverse().Select(n => n.ToString()), numbers());

                ContextMenuStrip menu = F<ContextMenuStrip>(form, "contextMenuListView");
                // A right click on the list sends it WM_CONTEXTMENU, which opens the menu for it.
                MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
                FormHost.Ui(() =>
                {
                    // Only the South row is selected, so the copy below holds that row alone.
                    lv.Items[South].Selected = true;
                    // 0x7B is WM_CONTEXTMENU; an lParam of -1 marks the request as coming from the
                    // keyboard, so the menu opens at the control and not at a mouse position.
                    wndProc.Invoke(lv, new object[] { Message.Create(lv.Handle, 0x7B, lv.Handle, new IntPtr(-1)) });
                });
                // Shows that the message opened the menu for lv.
                Assert.Same(lv, FormHost.Ui(() => menu.SourceControl));
                // Clicking the copy item puts the selected row on the clipboard.
                FormHost.Ui(() => F<ToolStripMenuItem>(form, "toolStripMenuItem1").PerformClick());
                string copied = FormHost.Ui(() => Clipboard.GetText());
                // The expected text is each non-empty cell of the South row on its own line, with
                // a line break after the last cell as well.
                string[] expected = FormHost.Ui(() => lv.Items[South].SubItems.Cast<ListViewItem.ListViewSubItem>()
                    .Select(s => s.Text).Where(t => t.Length > 0).ToArray());
                Assert.Equal(string.Join(Environment.NewLine, expected) + Environment.NewLine, copied);

                // The Clear button empties the status list completely.
                FormHost.Ui(() => F<Button>(form, "bt_ClearStatus").PerformClick());
                Assert.Equal(0, FormHost.Ui(() => F<ListView>(form, "statusMsgList").Items.Count));
            }
        }

        [Fact]
        public void HelpIsShownAndCloseSavesAndDisposes()
        {
            try
            {
                // Not wrapped in using, because btClose itself must close and dispose the form.
                MainWindow window = new MainWindow();
                MainForm form = window.Form;
                // The window builds seven tab pages in tcDevices.
                Assert.Equal(7, FormHost.Ui(() => F<TabControl>(form, "tcDevices").TabPages.Count));
                // After ResetSettings the help box holds the English rtfHelp resource as its text.
                Assert.Equal(localizedStrings.rtfHelp, FormHost.Ui(() => F<RichTextBox>(form, "rtHelp").Text));
                // A name only; the file is never written, since only the name has to reach the
                // saved settings at close.
                FormHost.Ui(() => F<TextBox>(form, "tbLoggingFile").Text = "/tmp/zenrotix-close.log");
                FormHost.Ui(() => F<Button>(form, "btClose").PerformClick());
                Assert.True(FormHost.Ui(() => form.IsDisposed));
                Settings.Default.Reload();
                // Reload reads the name that was saved while the form closed.
                Assert.Equal("/tmp/zenrotix-close.log", Settings.Default.LogFilename);
            }
            finally
            {
                ResetSettings();
            }
        }
    }
}
