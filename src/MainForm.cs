/*
 * Runs the main window: it searches the chosen network adapter for up to four device types, lists
 * the results per type and in a combined list, and starts firmware updates, blink or restart
 * commands on the selected rows. Each long action runs on its own BackgroundWorker. The device
 * handlers report back through callbacks that hop onto the UI thread via Invoke before they touch
 * the lists. The shared flags _buttonsLocked and _searchActive, together with ChangeStateUI, keep
 * the buttons disabled while a worker runs. Network, logging and language choices go to
 * Settings.Default through SaveSetting, and only once the constructor has finished.
 */
#region using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.Reflection;
using System.IO;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Globalization;
using System.Runtime.InteropServices;

using ZenroTix.Properties;
using ListViewEmbeddedControls;
using System.Drawing.Imaging;


#endregion

namespace ZenroTix
{
    /// <summary>
    /// Referenzanwendungsimplementierung für Firmware-Update.
    /// </summary>
    public partial class MainForm : Form
    {
        #region private Member

        /// <summary>
        /// Stays false for the whole constructor. SaveSetting and the language handler check it, so
        /// the control changes made during start-up do not write settings back or pop up the
        /// language dialog.
        /// </summary>
        private bool _formInitialized = false;

        /// <summary>
        /// Holds the culture as an LCID rather than a CultureInfo, because each worker thread
        /// builds its own CultureInfo from it. It starts as the invariant culture and changes only
        /// when the stored language index selects German.
        /// </summary>
        private int _currentCulture = CultureInfo.InvariantCulture.LCID;
        /// <summary>
        /// Reset at the start of each discovery run and counted up on the UI thread for every
        /// device outside the adapter's subnet. The completion handler reads it to decide whether
        /// to show the "not local network" notice.
        /// </summary>
        private int _countDevicesOutOfNetwork = 0;
        /// <summary>
        /// True only while backgroundWorkerDiscovery.DoWork is running. ChangeStateUI treats it
        /// like a lock, so even ChangeStateUI(false) keeps every control disabled until the search
        /// ends.
        /// </summary>
        private bool _searchActive = false;
        /// <summary>
        /// Number of selected rows in the list that last raised a selection event. ChangeStateUI
        /// enables Update, Restart and Blink only when this is above zero.
        /// </summary>
        private int _selectedItemsCount = 0;

        /// <summary>
        /// Mirrors the last argument passed to ChangeStateUI. Selection and tab handlers check it,
        /// so rows cannot be selected and the selection state is not reset while a worker runs.
        /// </summary>
        private bool _buttonsLocked = false;

        /// <summary>
        /// One handler per device type, kept for the life of the form. InitCallbacks wires their
        /// events to this form, and MainForm_FormClosing disposes them.
        /// </summary>
        private DeviceHandlerTGS _devHandlerTGS = new DeviceHandlerTGS();
        private DeviceHandlerIGS _devHandlerIGS = new DeviceHandlerIGS();
        private DeviceHandlerIPR _devHandlerIPR = new DeviceHandlerIPR();
        private DeviceHandlerIPS _devHandlerIPS = new DeviceHandlerIPS();

        /// <summary>
        /// A single sorter instance serves all five device lists, so they share one sort state
        /// rather than each keeping its own.
        /// </summary>
        private ListViewColumnSorter _lvwColumnSorter_lv_ALL = new ListViewColumnSorter();

        /// <summary>
        /// Sized by the number of DeviceTypes values, and the constructor fills slots 0 to 4.
        /// ListViewManager receives the whole array, so that row colouring and marking hit every
        /// list at once.
        /// </summary>
        private ListViewEx[] _arrLV = new ListViewEx[Enum.GetValues(typeof(DeviceTypes)).Length];

        /// <summary>
        /// Local adapter address with port 0. It is passed to every handler call as the local
        /// endpoint, and it is replaced whenever another adapter is picked.
        /// </summary>
        private IPEndPoint _IPendPoint;
        /// <summary>
        /// Subnet mask of the chosen adapter as text. Discovery parses it to decide whether each
        /// found device lies in the local network.
        /// </summary>
        private string _SubNetMask = string.Empty;

        /// <summary>
        /// Firmware files found on disk, grouped by device type. Each entry's UseForUpdate flag
        /// records which version the combo boxes chose, and both the update and the status checks
        /// read from here.
        /// </summary>
        private FirmwareFileSearch.FirmwareInfoDeviceType[] _firmwares;

        #endregion

        #region Constructor

        /// <summary>
        /// The order of steps matters: culture first, then the controls, then the list and combo
        /// wiring, then firmware and adapter data. Only at the very end is the form marked
        /// initialised.
        /// </summary>
        public MainForm()
        {
            // Any stored index above 0 selects German. 0 or the unset value -1 leaves the
            // invariant culture, so index 1 gives German and index 0 gives the default texts.
            if (Settings.Default.IndexLanguage > 0)
            {
                _currentCulture = Convert.ToInt32(Language.German);
            }

            // Set before InitializeComponent, because ComponentResourceManager.ApplyResources
            // localises control texts from the current UI culture. A language change therefore
            // only takes effect on the next start.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(_currentCulture);
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

            // Builds the designer controls. Every later line that touches controls depends on this
            // having run.
            InitializeComponent();

            // An unset index of -1 falls back to the first entry. Setting SelectedIndex fires
            // cbLanguage_SelectedIndexChanged, which does nothing yet because _formInitialized is
            // still false.
            cbLanguage.SelectedIndex = (Settings.Default.IndexLanguage != -1) ? Settings.Default.IndexLanguage : 0;
            // Discovery results arrive through ProgressChanged, which runs on the UI thread. This
            // lets the per-type batches be added to the lists while the worker keeps searching.
            backgroundWorkerDiscovery.ProgressChanged += new ProgressChangedEventHandler(BackgroundWorkerDiscovery_ProgressChanged);
            backgroundWorkerDiscovery.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerDiscovery_WorkerCompleted);

            backgroundWorkerUpdate.ProgressChanged += new ProgressChangedEventHandler(backgroundWorkerUpdate_ProgressChanged);
            backgroundWorkerUpdate.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerUpdate_WorkerCompleted);

            // Every list shares the same sorter object, so a sort set up on one list applies the
            // same comparer to all of them.
            lv_all.ListViewItemSorter = _lvwColumnSorter_lv_ALL;
            lv_tgs.ListViewItemSorter = _lvwColumnSorter_lv_ALL;
            lv_ips.ListViewItemSorter = _lvwColumnSorter_lv_ALL;
            lv_ipr.ListViewItemSorter = _lvwColumnSorter_lv_ALL;
            lv_igs.ListViewItemSorter = _lvwColumnSorter_lv_ALL;

            // The Tag holds the list's device type, so code that only gets a ListView can tell
            // which device type it shows.
            lv_all.Tag = DeviceTypes.dtAll;
            lv_tgs.Tag = DeviceTypes.dtTGS;
            lv_igs.Tag = DeviceTypes.dtIGS;
            lv_ips.Tag = DeviceTypes.dtIPS;
            lv_ipr.Tag = DeviceTypes.dtIPR;

            // The slot order here (all, TGS, IPS, IPR, IGS) is the order in which the
            // ListViewManager helpers walk the lists. It differs from the order of the Tag values
            // above.
            _arrLV[0] = lv_all;
            _arrLV[1] = lv_tgs;
            _arrLV[2] = lv_ips;
            _arrLV[3] = lv_ipr;
            _arrLV[4] = lv_igs;


            labelIGSFirmware.Text = ResourcenLoader.GetString("deviceType_IGS");
            labelTGSFirmware.Text = ResourcenLoader.GetString("deviceType_TGS");
            labelIPSFirmware.Text = ResourcenLoader.GetString("deviceType_IPS");
            labelIPRFirmware.Text = ResourcenLoader.GetString("deviceType_IPR");

            // Keeps the one status column a few pixels narrower than the list, so long messages
            // use the full width. statusMsgList_SizeChanged repeats this on every resize.
            ch_msg.Width = statusMsgList.Size.Width - 5;
            // Messages are read and copied, not edited: under Mono a right click (the copy menu)
            // on a message whose label edit a second click began ends the program.
            statusMsgList.LabelEdit = false;

            // The Tag lets the shared cbFirmware_SelectedIndexChanged handler find the matching
            // entry in _firmwares for whichever combo fired.
            cbTGSFirmware.Tag = DeviceTypes.dtTGS;
            cbIGSFirmware.Tag = DeviceTypes.dtIGS;
            cbIPRFirmware.Tag = DeviceTypes.dtIPR;
            cbIPSFirmware.Tag = DeviceTypes.dtIPS;

            // Must run before discovery. It removes the tab of any device type whose name resource
            // is empty, and discovery searches only device types whose tab is still present.
            LoadRescource();

            InitCallbacks();

            // Reads every firmware file first and then flags the newest per type for update.
            // InitialUpdateCommonDialogFirmware depends on those flags to preselect combo entries.
            _firmwares = FirmwareFileSearch.FindFirmwareAllTypes();

            FirmwareFileSearch.MarkMostRecentFirmwareForUpdate(ref _firmwares);

            // Fills the four firmware combos from _firmwares. It needs the most-recent flags set
            // just before it.
            InitialUpdateCommonDialogFirmware();

            // The search's worker reports through statusMsgList and lv_all, whose InvokeRequired
            // is true only once their handles exist (Mono looks at the control's own handle), so
            // they are made here; else the worker fills the lists while Show builds them.
            IntPtr listHandle = statusMsgList.Handle;
            listHandle = lv_all.Handle;

            // Selecting the stored adapter here raises cbIPAddresses_SelectedIndexChanged, so a
            // first device search already starts during construction. Its SaveSetting call is
            // skipped because _formInitialized is still false.
            GetAllIPAddresses();

            // A stored log file name is restored only if it is non-empty. Setting Checked fires
            // cbLoggingTextFile_CheckedChanged, which checks the folder but cannot save yet.
            if (Settings.Default.LogFilename != null)
            {
                if (Settings.Default.LogFilename.Length > 0)
                {
                    tbLoggingFile.Text = Settings.Default.LogFilename;
                    cbLoggingTextFile.Checked = Settings.Default.EnableFileLogging;
                    // Places the caret at the end, so the file name rather than the start of a
                    // long path shows in the box.
                    tbLoggingFile.SelectionStart = tbLoggingFile.Text.Length;
                }
            }

            // The help text comes from an embedded RTF resource chosen by culture. German gets its
            // own file and every other culture gets the default one.
            Stream helpStream = null;
            if (_currentCulture == Convert.ToInt32(Language.German))
            {
                helpStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenroTix.Resources.Hilfe_FWU_DE.rtf");
            }
            else
            {
                helpStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenroTix.Resources.Hilfe_FWU.rtf");
            }

            // A missing resource yields null, and the help box then keeps the text the designer
            // put in it.
            if (helpStream != null)
            {
                rtHelp.LoadFile(helpStream, RichTextBoxStreamType.RichText);
                helpStream.Close();
            }

            // this.Text already holds the localised title set by LoadRescource, so the version
            // label reads "<title> v<product version>".
            StringBuilder versionText = new StringBuilder(this.Text);
            versionText.Append(" v");
            versionText.Append(Application.ProductVersion);
            labelToolVersion.Text = versionText.ToString();

            Icon = ResourcenLoader.GetIcon("Icon");

            // Set last, so every control change above runs its handlers without saving settings or
            // asking about the language.
            _formInitialized = true;
        }

        #endregion

        #region Ressourcenhandling

        /// <summary>
        /// Copies the localised device type names onto the tabs and the form title. A type whose
        /// name resource comes back empty loses its tab. Discovery then skips that type, and its
        /// devices cannot be searched or shown on their own tab.
        /// </summary>
        private void LoadRescource()
        {
            tabPage_IPS.Text = ResourcenLoader.GetString("deviceType_IPS");
            tabPage_IGS.Text = ResourcenLoader.GetString("deviceType_IGS");
            tabPage_IPR.Text = ResourcenLoader.GetString("deviceType_IPR");
            tabPage_TGS.Text = ResourcenLoader.GetString("deviceType_TGS");

            this.Text = ResourcenLoader.GetString("MainFormTitle");

            if (tabPage_IPS.Text == String.Empty)
            {
                tcDevices.TabPages.Remove(tabPage_IPS);
            }

            if (tabPage_IGS.Text == String.Empty)
            {
                tcDevices.TabPages.Remove(tabPage_IGS);
            }

            if (tabPage_IPR.Text == String.Empty)
            {
                tcDevices.TabPages.Remove(tabPage_IPR);
            }

            if (tabPage_TGS.Text == String.Empty)
            {
                tcDevices.TabPages.Remove(tabPage_TGS);
            }
        }

        /// <summary>
        /// Lists every address IPAddressUtil reports as valid. It selects the one stored in the
        /// settings or else the first, and derives the endpoint and subnet from it.
        /// </summary>
        private void GetAllIPAddresses()
        {
            try
            {
                string[] validIPAddress = IPAddressUtil.ReturnAllValidIPAddresses();

                foreach (string ip in validIPAddress)
                {
                    this.cbIPAddresses.Items.Add(ip);
                }

                // With no usable address the combo stays empty, _IPendPoint stays null and
                // _SubNetMask stays empty, and later discovery calls run with those values.
                if (this.cbIPAddresses.Items.Count > 0)
                {
                    int indexOfCombobox = 0;
                    if (Settings.Default.IPAddress != null)
                    {
                        // FindStringExact returns -1 when the stored address is no longer present,
                        // for example after a network change, and the code then falls back to
                        // index 0.
                        int index = this.cbIPAddresses.FindStringExact(Settings.Default.IPAddress);
                        indexOfCombobox = (index >= 0) ? index : 0;
                    }

                    // This selection raises SelectedIndexChanged, whose handler also sets the
                    // endpoint and subnet and starts a search. The two assignments below set the
                    // same values again directly.
                    this.cbIPAddresses.SelectedItem = this.cbIPAddresses.Items[indexOfCombobox];

                    _IPendPoint = new IPEndPoint(IPAddress.Parse(this.cbIPAddresses.Items[indexOfCombobox].ToString()), 0);
                    _SubNetMask = IPAddressUtil.SubnetForIP(this.cbIPAddresses.Items[indexOfCombobox].ToString());
                }
            }
            catch (System.Exception ex)
            {
                // Failures are written both to the log file (when enabled) and to the on-screen
                // status list. Every handler in this form uses this same pair of calls.
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        #endregion Ressourcenhandling

        #region UI Event Handler

        private void bt_ClearStatus_Click(Object sender, EventArgs e)
        {
            statusMsgList.Items.Clear();
        }

        /// <summary>
        /// Starts a fresh discovery. Old rows are removed first, so each device appears only once
        /// per search.
        /// </summary>
        private void bt_SearchDevices_Click(Object sender, EventArgs e)
        {
            try
            {
                statusMsgList.Items.Clear();
                lv_all.Items.Clear();
                lv_tgs.Items.Clear();
                lv_ipr.Items.Clear();
                lv_ips.Items.Clear();
                lv_igs.Items.Clear();

                // RunWorkerAsync throws InvalidOperationException if a search is still running.
                // Because the UI is locked only after this call returns, such a failure leaves the
                // controls usable and is reported by the catch below.
                backgroundWorkerDiscovery.RunWorkerAsync(_IPendPoint);

                // Locks the controls until backgroundWorkerDiscovery_WorkerCompleted calls
                // ChangeStateUI(false).
                ChangeStateUI(true);
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Collects the selected rows of the visible tab into a worker argument, and attaches the
        /// firmware file chosen for each device type. It asks for confirmation, and asks again if
        /// any row is a downgrade, before starting backgroundWorkerUpdate.
        /// </summary>
        private void btUpdate_Click(Object sender, EventArgs e)
        {
            try
            {
                backgroundWorkerUpdateArg args = new backgroundWorkerUpdateArg();
                args.endPoint = _IPendPoint;

                // The firmware status column sits at different positions. The designer places it
                // seventh in lv_all, which has an extra device-type column, sixth in lv_tgs,
                // lv_ips and lv_ipr, and fifth in lv_igs, which has no name column. The offset is
                // therefore switched for the all-devices and IGS tabs.
                short softwareDevicesColumnOffset = (short)UpdateColumnIndices.ESWColumnOffset;
                ListView curListView;


                // Tab names decide which list the selection comes from. The Common and Help tabs
                // fall through to the default and the click does nothing.
                switch (tcDevices.SelectedTab.Name)
                {
                    case "tabPage_ALL":
                        curListView = lv_all;
                        softwareDevicesColumnOffset = (short)UpdateColumnIndices.ESWColumnOffsetInAllDeviceListview;
                        break;

                    case "tabPage_TGS":
                        curListView = lv_tgs;
                        break;

                    case "tabPage_IGS":
                        curListView = lv_igs;
                        softwareDevicesColumnOffset = (short)UpdateColumnIndices.ESWColumnOffsetInIGSDeviceListview;
                        break;

                    case "tabPage_IPR":
                        curListView = lv_ipr;
                        break;

                    case "tabPage_IPS":
                        curListView = lv_ips;
                        break;

                    default:
                        return;
                }


                // The array is sized from the selection count before the loop, so its slots map
                // one-to-one to the selected rows.
                args.DeviceInfos = new backgroundWorkerDeviceInfo[curListView.SelectedItems.Count];

                short i = 0;
                bool downgradeDetected = false;
                string strDowngradeStatus = ResourcenLoader.GetString("Firmware_downgrade");

                foreach (ListViewItem itm in curListView.SelectedItems)
                {
                    backgroundWorkerDeviceInfo devInfo = new backgroundWorkerDeviceInfo();
                    // Each row's Tag must hold the DiscoveryData that discovery attached.
                    // Everything the update needs (address, subnet, gateway, MAC, bootloader flag,
                    // version) is taken from there rather than from the column texts.
                    devInfo.DeviceType = (itm.Tag as DiscoveryClient.DiscoveryData).DeviceType;
                    devInfo.IsBootloader = (itm.Tag as DiscoveryClient.DiscoveryData).IsBootloader;
                    devInfo.DeviceSubnet = (itm.Tag as DiscoveryClient.DiscoveryData).SubNetMask;
                    devInfo.DeviceGateway = (itm.Tag as DiscoveryClient.DiscoveryData).Gateway;
                    devInfo.DeviceIP = (itm.Tag as DiscoveryClient.DiscoveryData).IpAddress;
                    devInfo.DeviceMAC = (itm.Tag as DiscoveryClient.DiscoveryData).MacAddress;
                    devInfo.FirmwareVersion = (itm.Tag as DiscoveryClient.DiscoveryData).FirmwareVersion;

                    // Looks up the firmware currently flagged for this device type. If none is
                    // found, Firmware stays null and the worker's file-existence check lets the
                    // device through to the per-type branch.
                    FirmwareFileSearch.FirmwareInfo firmwareInfo = FirmwareFileSearch.GetFirmwareInfoForUpdate(devInfo.DeviceType, _firmwares);

                    if (null != firmwareInfo)
                    {
                        devInfo.Firmware = firmwareInfo.firmwarename;
                    }

                    args.DeviceInfos[i++] = devInfo;

                    // A downgrade is recognised by comparing the row's status text with the
                    // localised "Firmware_downgrade" string. This only works while
                    // CheckFirmwareStatus writes that same resource text into the column.
                    if (itm.SubItems[softwareDevicesColumnOffset].Text == strDowngradeStatus)
                    {
                        downgradeDetected = true;
                    }
                }

                // Marks the chosen devices in every list at once through _arrLV, passing no
                // explicit colours.
                ListViewManager.MarkListViewRows(args.DeviceInfos, ref _arrLV, default(Color?), default(Color?));

                // The warning dialog shows how many devices will be updated. Anything but OK
                // aborts, and after OK a downgrade needs a second confirmation, where No aborts.
                StartUpdateWarningForm formStart = new StartUpdateWarningForm(args.DeviceInfos.Length);

                if (formStart.ShowDialog() == DialogResult.OK)
                {
                    if (downgradeDetected)
                    {
                        DowngradeWarningForm formDowngrade = new DowngradeWarningForm();
                        if (formDowngrade.ShowDialog() == DialogResult.No)
                        {
                            return;
                        }
                    }
                }
                else
                {
                    return;
                }

                // With nothing selected the dialogs still appear, but no worker starts and the UI
                // stays unlocked.
                if (args.DeviceInfos.Length > 0)
                {
                    backgroundWorkerUpdate.RunWorkerAsync(args);
                    ChangeStateUI(true);
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Methode zum aktivieren bzw. deaktivieren der Buttons im User Interface
        /// </summary>
        /// <param name="LockButtons">false = aktivieren, true = deaktivieren</param>
        private void ChangeStateUI(bool LockButtons)
        {
            // Stored first, so the selection and tab handlers see the new lock state even if a
            // later line throws.
            _buttonsLocked = LockButtons;

            // A running search keeps everything disabled even when LockButtons is false. This
            // covers the update, blink or restart workers finishing while discovery is still
            // active.
            if (LockButtons || _searchActive)
            {
                btUpdate.Enabled = false;
                btRestartDevice.Enabled = false;
                btBlink.Enabled = false;
                bt_SearchDevices.Enabled = false;
                cbIPAddresses.Enabled = false;
                cbTGSFirmware.Enabled = false;
                cbIGSFirmware.Enabled = false;
                cbIPSFirmware.Enabled = false;
                cbIPRFirmware.Enabled = false;
                cb_allowOlderFirmware.Enabled = false;
                tbLoggingFile.Enabled = false;
                cbLanguage.Enabled = false;
                cbLoggingTextFile.Enabled = false;
                btLogFile.Enabled = false;
            }
            else
            {
                // The three device actions need at least one selected row. The other controls only
                // need the absence of a lock.
                btUpdate.Enabled = _selectedItemsCount > 0;
                btRestartDevice.Enabled = _selectedItemsCount > 0;
                btBlink.Enabled = _selectedItemsCount > 0;
                bt_SearchDevices.Enabled = true;
                cbIPAddresses.Enabled = true;
                cbTGSFirmware.Enabled = true;
                cbIGSFirmware.Enabled = true;
                cbIPSFirmware.Enabled = true;
                cbIPRFirmware.Enabled = true;
                cb_allowOlderFirmware.Enabled = true;
                tbLoggingFile.Enabled = true;
                cbLanguage.Enabled = true;
                cbLoggingTextFile.Enabled = true;
                btLogFile.Enabled = true;
            }
        }

        /// <summary>
        /// Sorting is handed to ListViewManager with the clicked column index. Because all lists
        /// share one sorter, the column and direction state carry over between lists.
        /// </summary>
        private void lv_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            try
            {
                ListViewManager.SortListView(sender as ListView, e.Column);
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        #endregion

        #region Background Worker Events - Update

        /// <summary>
        /// Runs on a worker thread. For each device it creates a progress bar, tries the update up
        /// to three times, colours the row green or red, and removes the bar. It finishes with a
        /// summary of successes and failures, and all UI work goes through the Invoke-based On...
        /// methods.
        /// </summary>
        private void backgroundWorkerUpdate_DoWork(object sender, DoWorkEventArgs e)
        {
            // Worker threads in .NET Framework 4.5 do not take over the UI thread's culture.
            // Without these two lines, ResourcenLoader texts written from this thread would come
            // out in the default language.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(_currentCulture);
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

            backgroundWorkerUpdateArg args = (backgroundWorkerUpdateArg)e.Argument;

            // Counters for the final summary. For example, three devices where one fails all
            // attempts give 2 successes and 1 failure.
            int UpdateSuccess = 0;
            int UpdateFailure = 0;

            try
            {
                if (args.DeviceInfos != null)
                {
                    foreach (backgroundWorkerDeviceInfo di in args.DeviceInfos)
                    {
                        // The bar is created before any checks, and every branch below ends by
                        // removing it again with OnRemovePB.
                        OnCreateDeviceProgressBar(di.DeviceMAC, di.DeviceType);

                        bool updateReturn = false;
                        int i = 0;

                        // Only runs when a firmware path was assigned and that file is gone. An
                        // empty or null path skips this check.
                        if (!string.IsNullOrEmpty(di.Firmware) && !File.Exists(di.Firmware))
                        {
                            OnAddLogInfo("", String.Format("{0} {1}", di.Firmware, ResourcenLoader.GetString("firmwareNoExist")));
                            OnAddStatusInfo("", String.Format("{0} {1}", di.Firmware, ResourcenLoader.GetString("firmwareNoExist")));
                            // This device fails, and the loop goes on with the next one.
                            OnSetDeviceColor(di.DeviceMAC, di.DeviceType, Color.Red);
                            UpdateFailure++;
                            OnRemovePB(di.DeviceMAC, di.DeviceType);
                            continue;
                        }

                        // The four branches share one pattern: a retry loop while the type's combo
                        // has entries, otherwise a "no firmware file" message with the bar forced
                        // to 100. Then the result colour, a counter and the bar removal. Each
                        // branch ends with continue, so nothing runs after the switch for a
                        // device.
                        switch (di.DeviceType)
                        {
                            case DeviceTypes.dtTGS:
                                {
                                    // The combo's item count stands for "firmware files exist for
                                    // this type". It was filled once at start-up from _firmwares.
                                    if (cbTGSFirmware.Items.Count > 0)
                                    {
                                        // i counts attempts, so at most three calls are made (i =
                                        // 0, 1, 2). The loop also stops at the first success.
                                        while (!updateReturn && i < 3)
                                        {

                                            // Set before every attempt, because the TGS handler
                                            // instance is shared by all TGS devices and the next
                                            // device may differ in bootloader state.
                                            _devHandlerTGS.BootloaderMode = di.IsBootloader;

                                            updateReturn = _devHandlerTGS.StartUpdate(args.endPoint, di.DeviceIP, di.DeviceSubnet, di.DeviceGateway, di.DeviceMAC, di.Firmware, DiscoveryClient.DiscoveryResponseTimeout);

                                            // The retry message receives the 1-based attempt
                                            // number, so the third failure reports 3.
                                            if (!updateReturn)
                                            {
                                                OnAddLogInfo(di.DeviceMAC, String.Format(ResourcenLoader.GetString("deviceUpdateErrorRetryMessage"), i + 1));
                                                OnAddStatusInfo(di.DeviceMAC, String.Format("{0} {1}", di.DeviceMAC, String.Format(ResourcenLoader.GetString("deviceUpdateErrorRetryMessage"), i + 1)));
                                            }

                                            i++;
                                        }
                                    }
                                    else
                                    {
                                        // Without firmware files no update is attempted and
                                        // updateReturn stays false. The device is therefore
                                        // coloured red and counted as a failure below.
                                        OnAddLogInfo(di.DeviceMAC, String.Format("{0} {1}", ResourcenLoader.GetString("deviceUpdateStatus_error"), ResourcenLoader.GetString("Firmware_no_file")));
                                        OnAddStatusInfo(di.DeviceMAC, String.Format("{0} {1} {2}", di.DeviceMAC, ResourcenLoader.GetString("deviceUpdateStatus_error"), ResourcenLoader.GetString("Firmware_no_file")));
                                        OnCurrentDeviceAction(di.DeviceType, di.DeviceMAC, ResourcenLoader.GetString("Firmware_no_file"));
                                        // Fills the bar to 100 so the row shows as finished even
                                        // though nothing was sent.
                                        OnSetProgressBarDevice(di.DeviceType, di.DeviceMAC, 100);
                                    }

                                    // The colour is applied to the row in lv_all and in the
                                    // per-type list, matched by MAC.
                                    OnSetDeviceColor(di.DeviceMAC, di.DeviceType, updateReturn ? Color.LightGreen : Color.Red);
                                    if (!updateReturn)
                                    {
                                        UpdateFailure++;
                                    }
                                    else
                                    {
                                        UpdateSuccess++;
                                    }
                                    OnRemovePB(di.DeviceMAC, DeviceTypes.dtTGS);

                                    continue;
                                }

                            // IGS devices get an extra check. A device in bootloader mode is
                            // updated only if its bootloader version passes the NeedUpdate
                            // comparison against "1.4".
                            case DeviceTypes.dtIGS:
                                {
                                    if (cbIGSFirmware.Items.Count > 0)
                                    {
                                        while (!updateReturn && i < 3)
                                        {
                                            _devHandlerIGS.BootloaderMode = di.IsBootloader;

                                            // Reset to true on every attempt. Only the bootloader
                                            // branch below can clear it.
                                            bool isUpdatable = true;

                                            // The version check applies only to bootloader mode.
                                            // In that mode di.FirmwareVersion holds the version
                                            // reported by discovery, and it is compared against
                                            // the fixed value.
                                            if (di.IsBootloader)
                                            {
                                                FirmwareFileSearch.VersionInfo minimumBootloaderVersion = new FirmwareFileSearch.VersionInfo();
                                                minimumBootloaderVersion.FromString("1.4");

                                                FirmwareFileSearch.VersionInfo currentBootloaderVersion = new FirmwareFileSearch.VersionInfo();
                                                currentBootloaderVersion.FromString(di.FirmwareVersion);

                                                // A true result from NeedUpdate marks the device as
                                                // not updatable, and no update call is sent to it.
                                                if (currentBootloaderVersion.NeedUpdate(minimumBootloaderVersion))
                                                {
                                                    isUpdatable = false;
                                                }
                                            }

                                            if (isUpdatable)
                                            {
                                                updateReturn = _devHandlerIGS.StartUpdate(args.endPoint, di.DeviceIP, di.DeviceSubnet, di.DeviceGateway, di.DeviceMAC, di.Firmware, DiscoveryClient.DiscoveryResponseTimeout);
                                                if (!updateReturn)
                                                {
                                                    OnAddLogInfo(di.DeviceMAC, String.Format(ResourcenLoader.GetString("deviceUpdateErrorRetryMessage"), i + 1));
                                                    OnAddStatusInfo(di.DeviceMAC, String.Format("{0} {1}", di.DeviceMAC, String.Format(ResourcenLoader.GetString("deviceUpdateErrorRetryMessage"), i + 1)));
                                                }
                                            }
                                            else
                                            {
                                                OnCurrentDeviceAction(di.DeviceType, di.DeviceMAC, ResourcenLoader.GetString("IGS_BootloaderVersion_Error"));
                                                OnAddLogInfo(di.DeviceMAC, ResourcenLoader.GetString("IGS_BootloaderVersion_Error_FullMsg"));
                                                OnAddStatusInfo(di.DeviceMAC, String.Format("{0} {1}", di.DeviceMAC, ResourcenLoader.GetString("IGS_BootloaderVersion_Error_FullMsg")));
                                                // Setting i to 3 and breaking ends the retry loop at
                                                // once. updateReturn stays false, so the device is
                                                // coloured red and counted as a failure.
                                                i = 3;
                                                break;
                                            }

                                            i++;
                                        }
                                    }
                                    else
                                    {
                                        OnAddLogInfo(di.DeviceMAC, String.Format("{0} {1}", ResourcenLoader.GetString("deviceUpdateStatus_error"), ResourcenLoader.GetString("Firmware_no_file")));
                                        OnAddStatusInfo(di.DeviceMAC, String.Format("{0} {1} {2}", di.DeviceMAC, ResourcenLoader.GetString("deviceUpdateStatus_error"), ResourcenLoader.GetString("Firmware_no_file")));
                                        OnCurrentDeviceAction(di.DeviceType, di.DeviceMAC, ResourcenLoader.GetString("Firmware_no_file"));
                                        OnSetProgressBarDevice(di.DeviceType, di.DeviceMAC, 100);
                                    }

                                    // In this branch the progress bar is removed before the row is
                                    // coloured, the reverse of the other three types.
                                    OnRemovePB(di.DeviceMAC, DeviceTypes.dtIGS);
                                    OnSetDeviceColor(di.DeviceMAC, di.DeviceType, updateReturn ? Color.LightGreen : Color.Red);

                                    // Both paths continue to the next device. The only difference
                                    // is which counter goes up.
                                    if (!updateReturn)
                                    {
                                        UpdateFailure++;
                                        continue;
                                    }

                                    UpdateSuccess++;
                                    continue;
                                }

                            // IPR and IPS follow the TGS pattern but set no bootloader mode on
                            // their handlers.
                            case DeviceTypes.dtIPR:
                                {
                                    if (cbIPRFirmware.Items.Count > 0)
                                    {
                                        while (!updateReturn && i < 3)
                                        {
                                            updateReturn = _devHandlerIPR.StartUpdate(args.endPoint, di.DeviceIP, di.DeviceSubnet, di.DeviceGateway, di.DeviceMAC, di.Firmware, DiscoveryClient.DiscoveryResponseTimeout);

                                            if (!updateReturn)
                                            {
                                                OnAddLogInfo(di.DeviceMAC, String.Format(ResourcenLoader.GetString("deviceUpdateErrorRetryMessage"), i + 1));
                                                OnAddStatusInfo(di.DeviceMAC, String.Format("{0} {1}", di.DeviceMAC, String.Format(ResourcenLoader.GetString("deviceUpdateErrorRetryMessage"), i + 1)));
                                            }

                                            i++;
                                        }
                                    }
                                    else
                                    {
                                        OnAddLogInfo(di.DeviceMAC, String.Format("{0} {1}", ResourcenLoader.GetString("deviceUpdateStatus_error"), ResourcenLoader.GetString("Firmware_no_file")));
                                        OnAddStatusInfo(di.DeviceMAC, String.Format("{0} {1} {2}", di.DeviceMAC, ResourcenLoader.GetString("deviceUpdateStatus_error"), ResourcenLoader.GetString("Firmware_no_file")));
                                        OnCurrentDeviceAction(di.DeviceType, di.DeviceMAC, ResourcenLoader.GetString("Firmware_no_file"));
                                        OnSetProgressBarDevice(di.DeviceType, di.DeviceMAC, 100);
                                    }

                                    OnSetDeviceColor(di.DeviceMAC, di.DeviceType, updateReturn ? Color.LightGreen : Color.Red);
                                    if (!updateReturn)
                                    {
                                        UpdateFailure++;
                                    }
                                    else
                                    {
                                        UpdateSuccess++;
                                    }
                                    OnRemovePB(di.DeviceMAC, DeviceTypes.dtIPR);

                                    continue;
                                }

                            case DeviceTypes.dtIPS:
                                {
                                    if (cbIPSFirmware.Items.Count > 0)
                                    {
                                        while (!updateReturn && i < 3)
                                        {

                                            updateReturn = _devHandlerIPS.StartUpdate(args.endPoint, di.DeviceIP, di.DeviceSubnet, di.DeviceGateway, di.DeviceMAC, di.Firmware, DiscoveryClient.DiscoveryResponseTimeout);

                                            if (!updateReturn)
                                            {
                                                OnAddLogInfo(di.DeviceMAC, String.Format(ResourcenLoader.GetString("deviceUpdateErrorRetryMessage"), i + 1));
                                                OnAddStatusInfo(di.DeviceMAC, String.Format("{0} {1}", di.DeviceMAC, String.Format(ResourcenLoader.GetString("deviceUpdateErrorRetryMessage"), i + 1)));
                                            }

                                            i++;
                                        }
                                    }
                                    else
                                    {
                                        OnAddLogInfo(di.DeviceMAC, String.Format("{0} {1}", ResourcenLoader.GetString("deviceUpdateStatus_error"), ResourcenLoader.GetString("Firmware_no_file")));
                                        OnAddStatusInfo(di.DeviceMAC, String.Format("{0} {1} {2}", di.DeviceMAC, ResourcenLoader.GetString("deviceUpdateStatus_error"), ResourcenLoader.GetString("Firmware_no_file")));
                                        OnCurrentDeviceAction(di.DeviceType, di.DeviceMAC, ResourcenLoader.GetString("Firmware_no_file"));
                                        OnSetProgressBarDevice(di.DeviceType, di.DeviceMAC, 100);
                                    }

                                    OnSetDeviceColor(di.DeviceMAC, di.DeviceType, updateReturn ? Color.LightGreen : Color.Red);
                                    if (!updateReturn)
                                    {
                                        UpdateFailure++;
                                    }
                                    else
                                    {
                                        UpdateSuccess++;
                                    }
                                    OnRemovePB(di.DeviceMAC, DeviceTypes.dtIPS);

                                    continue;
                                }
                        }
                    }

                    // The summary is written only when the argument held a device array. The
                    // localised format string receives the success count as {0} and the failure
                    // count as {1}.
                    string finalMsg = string.Format(ResourcenLoader.GetString("deviceUpdateFinalStatusMessage"), UpdateSuccess, UpdateFailure);
                    OnAddLogInfo("", finalMsg);
                    OnAddStatusInfo("", finalMsg);
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns, including after an exception caught inside
        /// DoWork, and unlocks the controls.
        /// </summary>
        private void backgroundWorkerUpdate_WorkerCompleted(object obj, RunWorkerCompletedEventArgs args)
        {
            try
            {
                ChangeStateUI(false);
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// The update worker never calls ReportProgress, so this handler receives nothing. Progress
        /// goes through OnSetProgressBarDevice instead.
        /// </summary>
        private void backgroundWorkerUpdate_ProgressChanged(object obj, ProgressChangedEventArgs args)
        {
        }
        #endregion

        #region Background Worker Events - Blink

        /// <summary>
        /// Builds the same worker argument as the update, but reads IP and MAC from the visible
        /// columns instead of from the row's DiscoveryData. It then starts backgroundWorkerBlink.
        /// </summary>
        private void btBlink_Click(Object sender, EventArgs e)
        {
            try
            {
                backgroundWorkerUpdateArg args = new backgroundWorkerUpdateArg();
                args.endPoint = _IPendPoint;

                TabPage tp = tcDevices.SelectedTab;
                // Column positions for IP and MAC differ between lv_all, lv_igs and the other
                // lists, in the same way as the firmware status column in btUpdate_Click.
                short devIPColumnOffset = (short)BlinkColumnIndices.DevIPColumnOffset;
                short devMACColumnOffset = (short)BlinkColumnIndices.DevMACColumnOffset;
                ListView curListView;

                switch (tp.Name)
                {
                    case "tabPage_ALL":
                        curListView = lv_all;
                        devIPColumnOffset = (short)BlinkColumnIndices.DevIPColumnOffsetInAllDeviceListview;
                        devMACColumnOffset = (short)BlinkColumnIndices.DevMACColumnOffsetInAllDeviceListview;
                        break;

                    case "tabPage_TGS":
                        curListView = lv_tgs;
                        break;

                    case "tabPage_IGS":
                        curListView = lv_igs;
                        devIPColumnOffset = (short)BlinkColumnIndices.DevIPColumnOffsetIGSDeviceListview;
                        devMACColumnOffset = (short)BlinkColumnIndices.DevMACColumnOffsetIGSDeviceListview;
                        break;

                    case "tabPage_IPR":
                        curListView = lv_ipr;
                        break;

                    case "tabPage_IPS":
                        curListView = lv_ips;
                        break;

                    default:
                        return;
                }

                // Only type, IP and MAC are filled in. Blinking needs no firmware, subnet or
                // gateway.
                args.DeviceInfos = new backgroundWorkerDeviceInfo[curListView.SelectedItems.Count];

                short i = 0;
                
                foreach (ListViewItem itm in curListView.SelectedItems)
                {
                    backgroundWorkerDeviceInfo devInfo = new backgroundWorkerDeviceInfo();
                    devInfo.DeviceType = (itm.Tag as DiscoveryClient.DiscoveryData).DeviceType;
                    devInfo.DeviceIP = itm.SubItems[devIPColumnOffset].Text;
                    devInfo.DeviceMAC = itm.SubItems[devMACColumnOffset].Text;
                    args.DeviceInfos[i++] = devInfo;
                }

                ListViewManager.MarkListViewRows(args.DeviceInfos, ref _arrLV, default(Color?), default(Color?));

                // An empty selection starts nothing and leaves the UI unlocked.
                if (args.DeviceInfos.Length > 0)
                {
                    backgroundWorkerBlink.RunWorkerAsync(args);
                    ChangeStateUI(true);
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Sends a blink command to each selected device in turn through the matching handler. No
        /// result colour or counter is kept, and any exception ends the remaining blinks.
        /// </summary>
        private void backgroundWorkerBlink_DoWork(object sender, DoWorkEventArgs e)
        {

            // The worker thread sets its own culture, so messages raised by the handlers during
            // this run use the chosen language.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(_currentCulture);
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

            backgroundWorkerUpdateArg args = (backgroundWorkerUpdateArg)e.Argument;

            try
            {
                if (args.DeviceInfos != null)
                {
                    foreach (backgroundWorkerDeviceInfo di in args.DeviceInfos)
                    {
                        // A device type outside the four cases is skipped without a message.
                        switch (di.DeviceType)
                        {
                            case DeviceTypes.dtIPR:
                                _devHandlerIPR.DeviceBlink(args.endPoint, di.DeviceIP, di.DeviceMAC);
                                continue;
                            case DeviceTypes.dtIPS:
                                _devHandlerIPS.DeviceBlink(args.endPoint, di.DeviceIP, di.DeviceMAC);
                                continue;
                            case DeviceTypes.dtTGS:
                                _devHandlerTGS.DeviceBlink(args.endPoint, di.DeviceIP, di.DeviceMAC);
                                continue;
                            case DeviceTypes.dtIGS:
                                _devHandlerIGS.DeviceBlink(args.endPoint, di.DeviceIP, di.DeviceMAC);
                                continue;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        private void backgroundWorkerBlink_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                ChangeStateUI(false);
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        #endregion

        #region Background Worker Events - RestartDevice

        /// <summary>
        /// Restarts each selected device and colours its row green or red from the handler's return
        /// value. Colouring goes through OnSetDeviceColor, which marshals onto the UI thread.
        /// </summary>
        private void backgroundWorkerRestart_DoWork(object sender, DoWorkEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(_currentCulture);
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

            backgroundWorkerUpdateArg args = (backgroundWorkerUpdateArg)e.Argument;

            try
            {
                if (args.DeviceInfos != null)
                {
                    foreach (backgroundWorkerDeviceInfo di in args.DeviceInfos)
                    {
                        switch (di.DeviceType)
                        {
                            case DeviceTypes.dtIPR:
                                bool resIPR = _devHandlerIPR.DeviceRestart(args.endPoint, di.DeviceIP, di.DeviceMAC);
                                OnSetDeviceColor(di.DeviceMAC, di.DeviceType, resIPR ? Color.LightGreen : Color.Red);
                                continue;
                            case DeviceTypes.dtIPS:
                                bool resIPS = _devHandlerIPS.DeviceRestart(args.endPoint, di.DeviceIP, di.DeviceMAC);
                                OnSetDeviceColor(di.DeviceMAC, di.DeviceType, resIPS ? Color.LightGreen : Color.Red);
                                continue;
                            case DeviceTypes.dtTGS:
                                bool resTGS = _devHandlerTGS.DeviceRestart(args.endPoint, di.DeviceIP, di.DeviceMAC);
                                OnSetDeviceColor(di.DeviceMAC, di.DeviceType, resTGS ? Color.LightGreen : Color.Red);
                                continue;
                            case DeviceTypes.dtIGS:
                                bool resIGS = _devHandlerIGS.DeviceRestart(args.endPoint, di.DeviceIP, di.DeviceMAC);
                                OnSetDeviceColor(di.DeviceMAC, di.DeviceType, resIGS ? Color.LightGreen : Color.Red);
                                continue;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        private void backgroundWorkerRestart_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                ChangeStateUI(false);
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Gathers the selected devices like btBlink_Click, but uses the UpdateColumnIndices
        /// offsets for IP and MAC, and starts backgroundWorkerRestart.
        /// </summary>
        private void btRestartDevice_Click(Object sender, EventArgs e)
        {
            try
            {
                backgroundWorkerUpdateArg args = new backgroundWorkerUpdateArg();
                args.endPoint = _IPendPoint;

                TabPage tp = tcDevices.SelectedTab;
                // IP and MAC come from the column texts, so the offsets must match the column
                // layout of the tab being used.
                short devIPColumnOffset = (short)UpdateColumnIndices.DevIPColumnOffset;
                short devMACColumnOffset = (short)UpdateColumnIndices.DevMACColumnOffset;
                ListView curListView;

                switch (tp.Name)
                {
                    case "tabPage_ALL":
                        curListView = lv_all;
                        devIPColumnOffset = (short)UpdateColumnIndices.DevIPColumnOffsetInAllDeviceListview;
                        devMACColumnOffset = (short)UpdateColumnIndices.DevMACColumnOffsetInAllDeviceListview;
                        break;

                    case "tabPage_TGS":
                        curListView = lv_tgs;
                        break;

                    case "tabPage_IGS":
                        curListView = lv_igs;
                        devIPColumnOffset = (short)UpdateColumnIndices.DevIPColumnOffsetIGSDeviceListview;
                        devMACColumnOffset = (short)UpdateColumnIndices.DevMACColumnOffsetIGSDeviceListview;
                        break;

                    case "tabPage_IPR":
                        curListView = lv_ipr;
                        break;

                    case "tabPage_IPS":
                        curListView = lv_ips;
                        break;

                    default:
                        return;
                }

                args.DeviceInfos = new backgroundWorkerDeviceInfo[curListView.SelectedItems.Count];

                short i = 0;
                foreach (ListViewItem itm in curListView.SelectedItems)
                {
                    backgroundWorkerDeviceInfo devInfo = new backgroundWorkerDeviceInfo();
                    devInfo.DeviceType = (itm.Tag as DiscoveryClient.DiscoveryData).DeviceType;
                    devInfo.DeviceIP = itm.SubItems[devIPColumnOffset].Text;
                    devInfo.DeviceMAC = itm.SubItems[devMACColumnOffset].Text;

                    // The firmware for the device type is attached here, but the restart worker
                    // only reads type, IP and MAC.
                    FirmwareFileSearch.FirmwareInfo firmwareInfo = FirmwareFileSearch.GetFirmwareInfoForUpdate(devInfo.DeviceType, _firmwares);

                    if (null != firmwareInfo)
                    {
                        devInfo.Firmware = firmwareInfo.firmwarename;
                    }

                    args.DeviceInfos[i++] = devInfo;
                }

                ListViewManager.MarkListViewRows(args.DeviceInfos, ref _arrLV, default(Color?), default(Color?));

                // As with the other actions, the UI is locked only once a worker has actually been
                // started.
                if (args.DeviceInfos.Length > 0)
                {
                    backgroundWorkerRestart.RunWorkerAsync(args);
                    ChangeStateUI(true);
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        #endregion

        #region Background Worker Events - Discovery

        /// <summary>
        /// Searches each device type that still has a tab, one after the other with the same
        /// timeout. Each type's results are handed to the UI thread through ReportProgress, so rows
        /// appear type by type rather than only at the end.
        /// </summary>
        private void backgroundWorkerDiscovery_DoWork(object sender, DoWorkEventArgs e)
        {
            // Reset here rather than in the click handler. The count therefore covers exactly the
            // run that backgroundWorkerDiscovery_WorkerCompleted reports on.
            _countDevicesOutOfNetwork = 0;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(_currentCulture);
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

            try
            {
                // Raised for the whole search, so ChangeStateUI keeps everything disabled even if
                // another worker finishes meanwhile. The finally block clears it on success and on
                // error.
                _searchActive = true;
                IPEndPoint localIPendPoint = e.Argument as IPEndPoint;

                DiscoveryClient.DiscoveryData[] DataForDiscovery = null;

                // LoadRescource removes the tabs of types without a name resource, and this check
                // makes those types unsearchable.
                if (tcDevices.TabPages.Contains(tabPage_IPR))
                {
                    DataForDiscovery = _devHandlerIPR.SearchDevices(localIPendPoint, DiscoveryClient.DiscoveryResponseTimeout);
                    // The percentage is always 0 and is not used. The UserState carries the result
                    // array and device type to BackgroundWorkerDiscovery_ProgressChanged.
                    backgroundWorkerDiscovery.ReportProgress(0, new BackgroundWorkerDiscoveryArg(DataForDiscovery, DeviceTypes.dtIPR));
                }

                if (tcDevices.TabPages.Contains(tabPage_IPS))
                {
                    DataForDiscovery = _devHandlerIPS.SearchDevices(localIPendPoint, DiscoveryClient.DiscoveryResponseTimeout);
                    backgroundWorkerDiscovery.ReportProgress(0, new BackgroundWorkerDiscoveryArg(DataForDiscovery, DeviceTypes.dtIPS));
                }

                if (tcDevices.TabPages.Contains(tabPage_TGS))
                {
                    DataForDiscovery = _devHandlerTGS.SearchDevices(localIPendPoint, DiscoveryClient.DiscoveryResponseTimeout);
                    backgroundWorkerDiscovery.ReportProgress(0, new BackgroundWorkerDiscoveryArg(DataForDiscovery, DeviceTypes.dtTGS));
                }

                if (tcDevices.TabPages.Contains(tabPage_IGS))
                {
                    DataForDiscovery = _devHandlerIGS.SearchDevices(localIPendPoint, DiscoveryClient.DiscoveryResponseTimeout);
                    backgroundWorkerDiscovery.ReportProgress(0, new BackgroundWorkerDiscoveryArg(DataForDiscovery, DeviceTypes.dtIGS));
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
            finally
            {
                // Cleared before RunWorkerCompleted runs, so ChangeStateUI(false) there can
                // re-enable the controls.
                _searchActive = false;
            }
        }

        /// <summary>
        /// Unlocks the UI, then adds one status line if any found device lay outside the adapter's
        /// subnet.
        /// </summary>
        private void backgroundWorkerDiscovery_WorkerCompleted(object obj, RunWorkerCompletedEventArgs args)
        {
            try
            {
                ChangeStateUI(false);

                // The notice goes to the status list only, not to the log file.
                if(_countDevicesOutOfNetwork > 0)
                {
                    OnAddStatusInfo("", ResourcenLoader.GetString("discovery_devices_not_local_network"));
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread once per searched device type. It fills the type's own list and
        /// lv_all, and greys out and counts every device outside the local subnet.
        /// </summary>
        private void BackgroundWorkerDiscovery_ProgressChanged(object obj, ProgressChangedEventArgs args)
        {
            try
            {
                // A fresh ListViewManager per batch. Only its instance Add methods are used here,
                // and the rest of this form calls the static helpers.
                ListViewManager mgr = new ListViewManager();
                BackgroundWorkerDiscoveryArg arg = args.UserState as BackgroundWorkerDiscoveryArg;

                // A null result array, for example when a handler found nothing, leaves the lists
                // unchanged.
                if (arg != null && arg.datas != null)
                {
                    String strmsg;

                    foreach (DiscoveryClient.DiscoveryData data in arg.datas)
                    {

                        // The status text compares the device's reported version with the firmware
                        // flagged for its type. UpdateFirmwareStatus recomputes it the same way
                        // when the choice changes.
                        strmsg = FirmwareFileSearch.CheckFirmwareStatus(_firmwares, data.DeviceType, data.FirmwareVersion);

                        // The device counts as local when it shares a network area with the
                        // adapter address under the adapter's mask. That result is stored on the
                        // DiscoveryData the row keeps, and selection and colouring later rely on
                        // it.
                        data.IsInLocalNetwork = IPAddressUtil.CheckForSameNetworkArea(_IPendPoint.Address.GetAddressBytes(), IPAddress.Parse(_SubNetMask).GetAddressBytes(), IPAddress.Parse(data.IpAddress).GetAddressBytes());

                        switch (data.DeviceType)
                        {
                            case DeviceTypes.dtTGS:
                                mgr.AddItemsToDeviceListView(data, ref lv_tgs, strmsg);
                                break;
                            case DeviceTypes.dtIGS:
                                mgr.AddItemsToDeviceListView(data, ref lv_igs, ResourcenLoader.GetString("Firmware_no_file"));
                                break;
                            case DeviceTypes.dtIPR:
                                mgr.AddItemsToDeviceListView(data, ref lv_ipr, strmsg);
                                break;
                            case DeviceTypes.dtIPS:
                                mgr.AddItemsToDeviceListView(data, ref lv_ips, strmsg);
                                break;
                        }

                        // Every device is added a second time to the combined list, with the same
                        // status text.
                        mgr.AddItemsToGeneralListView(data, ref lv_all, strmsg);

                        // Devices outside the subnet are painted light grey in both lists.
                        // lv_ItemSelectionChanged refuses to select them.
                        if(!data.IsInLocalNetwork)
                        {
                            OnSetDeviceColor(data.MacAddress, data.DeviceType, Color.LightGray);
                            _countDevicesOutOfNetwork++;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }
        #endregion

        #region Callback Implementierung

        /// <summary>
        /// Connects the five events of each device handler to this form. The handlers raise them
        /// from worker threads, so every target method below either marshals via Invoke or does not
        /// touch controls.
        /// </summary>
        public void InitCallbacks()
        {
            _devHandlerTGS._AddLogInfo += OnAddLogInfo;
            _devHandlerTGS._UpdateDeviceInfo += OnUpdateDeviceInfo;
            _devHandlerTGS._AddStatusInfo += OnAddStatusInfo;
            _devHandlerTGS._CurrentDeviceAction += OnCurrentDeviceAction;
            _devHandlerTGS._SetProgressBarDevice += OnSetProgressBarDevice;

            _devHandlerIGS._AddLogInfo += OnAddLogInfo;
            _devHandlerIGS._UpdateDeviceInfo += OnUpdateDeviceInfo;
            _devHandlerIGS._AddStatusInfo += OnAddStatusInfo;
            _devHandlerIGS._CurrentDeviceAction += OnCurrentDeviceAction;
            _devHandlerIGS._SetProgressBarDevice += OnSetProgressBarDevice;

            _devHandlerIPR._AddLogInfo += OnAddLogInfo;
            _devHandlerIPR._UpdateDeviceInfo += OnUpdateDeviceInfo;
            _devHandlerIPR._AddStatusInfo += OnAddStatusInfo;
            _devHandlerIPR._CurrentDeviceAction += OnCurrentDeviceAction;
            _devHandlerIPR._SetProgressBarDevice += OnSetProgressBarDevice;

            _devHandlerIPS._AddLogInfo += OnAddLogInfo;
            _devHandlerIPS._UpdateDeviceInfo += OnUpdateDeviceInfo;
            _devHandlerIPS._AddStatusInfo += OnAddStatusInfo;
            _devHandlerIPS._CurrentDeviceAction += OnCurrentDeviceAction;
            _devHandlerIPS._SetProgressBarDevice += OnSetProgressBarDevice;
        }

        #region DevHandler Delegates

        /// <summary>
        /// These signatures match the On... methods, so each method can pass itself to
        /// Control.Invoke and run again on the UI thread.
        /// </summary>
        private delegate void MainFormCreateDeviceProgressBar(String strMacAddr, DeviceTypes devType);
        private delegate void MainFormCurrentDeviceAction(DeviceTypes type, String strMacAddr, String strAction);
        private delegate void MainFormUpdateDeviceInfo(String strMacAddr, DiscoveryClient.DiscoveryData data);
        private delegate void MainFormUpdateProgressbarDevice(DeviceTypes devType, String strMacAddr, int value);
        private delegate void MainFormAddStatusInfo(String MAC, String msgText);
        private delegate void MainFormRemovePB(String strMacAddr, DeviceTypes type);
        private delegate void MainFormSetDeviceColor(String MAC, DeviceTypes type, Color col);

        #endregion

        #region DevHandler Functionaons - Thread Safe

        /// <summary>
        /// Writes a status text into the "current action" column of the device's row, in its
        /// per-type list and in lv_all. When called from a worker it re-invokes itself on the UI
        /// thread first.
        /// </summary>
        public void OnCurrentDeviceAction(DeviceTypes type, String strMacAddr, String strAction)
        {
            try
            {
                // InvokeRequired on lv_all tells whether the call came from a worker thread. All
                // lists share the form's UI thread, so one check covers them.
                if (lv_all.InvokeRequired)
                {
                    MainFormCurrentDeviceAction me = new MainFormCurrentDeviceAction(OnCurrentDeviceAction);
                    statusMsgList.Invoke(me, type, strMacAddr, strAction);
                }
                else
                {
                    ListView curListView = new ListView();
                    int colIndex = -1;

                    switch (type)
                    {
                        case DeviceTypes.dtTGS:
                            colIndex = lv_tgs.Columns.IndexOf(ch_tgs_currentaction);
                            curListView = lv_tgs;
                            break;

                        case DeviceTypes.dtIPS:
                            colIndex = lv_ips.Columns.IndexOf(ch_ips_currentaction);
                            curListView = lv_ips;
                            break;

                        case DeviceTypes.dtIPR:
                            colIndex = lv_ipr.Columns.IndexOf(ch_ipr_currentaction);
                            curListView = lv_ipr;
                            break;

                        case DeviceTypes.dtIGS:
                            colIndex = lv_igs.Columns.IndexOf(ch_igs_currentaction);
                            curListView = lv_igs;
                            break;
                    }

                    // Items.Find matches the item key (Name), so this only updates rows whose key
                    // is the MAC string passed in. Only the first match is changed.
                    ListViewItem[] itms = curListView.Items.Find(strMacAddr, true);
                    if (itms.Length > 0)
                    {
                        itms[0].SubItems[colIndex].Text = strAction;
                    }

                    //For the lv_all list
                    itms = lv_all.Items.Find(strMacAddr, true);

                    // The action column of lv_all is looked up by header rather than by a fixed
                    // number, so reordering columns in the designer does not break it.
                    if (itms.Length > 0)
                    {
                        itms[0].SubItems[lv_all.Columns.IndexOf(ch_all_currentaction)].Text = strAction;
                    }
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Removes the embedded progress bar from the status column of the device's row, first in
        /// lv_all and then in the list for its type.
        /// </summary>
        public void OnRemovePB(String strMacAddr, DeviceTypes type)
        {
            try
            {
                if (lv_all.InvokeRequired)
                {
                    MainFormRemovePB me = new MainFormRemovePB(OnRemovePB);
                    lv_all.Invoke(me, strMacAddr, type);
                }
                else
                {
                    // The column index comes from the header object, so the bar is looked for in
                    // the status column whatever its position.
                    ListViewManager.RemoveProgressBar(ref lv_all, strMacAddr, lv_all.Columns.IndexOf(ch_all_devicestatus));

                    switch (type)
                    {
                        case DeviceTypes.dtTGS:
                            ListViewManager.RemoveProgressBar(ref lv_tgs, strMacAddr, lv_tgs.Columns.IndexOf(ch_tgs_devicestatus));
                            break;

                        case DeviceTypes.dtIGS:
                            ListViewManager.RemoveProgressBar(ref lv_igs, strMacAddr, lv_igs.Columns.IndexOf(ch_igs_devicestatus));
                            break;

                        case DeviceTypes.dtIPS:
                            ListViewManager.RemoveProgressBar(ref lv_ips, strMacAddr, lv_ips.Columns.IndexOf(ch_ips_devicestatus));
                            break;

                        case DeviceTypes.dtIPR:
                            ListViewManager.RemoveProgressBar(ref lv_ipr, strMacAddr, lv_ipr.Columns.IndexOf(ch_ipr_devicestatus));
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Colours the device's row, matched by MAC, in lv_all and in the per-type list. Updates
        /// use green or red, restarts the same, and discovery light grey for devices outside the
        /// subnet.
        /// </summary>
        public void OnSetDeviceColor(String strMacAddr, DeviceTypes type, Color col)
        {
            try
            {
                if (lv_all.InvokeRequired)
                {
                    MainFormSetDeviceColor me = new MainFormSetDeviceColor(OnSetDeviceColor);
                    lv_all.Invoke(me, strMacAddr, type, col);
                }
                else
                {
                    ListViewManager.ChangeColorDeviceRow(strMacAddr, ref lv_all, col);

                    switch (type)
                    {
                        case DeviceTypes.dtTGS:
                            ListViewManager.ChangeColorDeviceRow(strMacAddr, ref lv_tgs, col);
                            break;
                        case DeviceTypes.dtIGS:
                            ListViewManager.ChangeColorDeviceRow(strMacAddr, ref lv_igs, col);
                            break;
                        case DeviceTypes.dtIPS:
                            ListViewManager.ChangeColorDeviceRow(strMacAddr, ref lv_ips, col);
                            break;
                        case DeviceTypes.dtIPR:
                            ListViewManager.ChangeColorDeviceRow(strMacAddr, ref lv_ipr, col);
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Appends one line per message to the chosen log file. Nothing is written while file
        /// logging is off or no file name is set. File.AppendAllText creates the file if needed and
        /// opens and closes it on every call.
        /// </summary>
        public void OnAddLogInfo(String strMacAddr, String strLoggingText)
        {
            if (cbLoggingTextFile.Checked && tbLoggingFile.Text.Length > 0)
            {
                // Each line holds the current local time, the MAC (empty for general messages) and
                // the text, separated as "time MAC - text".
                String addLogText = String.Format(@"{0} {1} - {2}" + Environment.NewLine, DateTime.Now.ToString(), strMacAddr, strLoggingText);
                System.IO.File.AppendAllText(tbLoggingFile.Text, addLogText);
            }
        }

        /// <summary>
        /// Passes fresh device data reported by a handler to ListViewManager, which updates the
        /// rows for that MAC in all lists and reads _firmwares while doing so.
        /// </summary>
        public void OnUpdateDeviceInfo(String strMacAddr, DiscoveryClient.DiscoveryData data)
        {
            try
            {
                if (lv_all.InvokeRequired)
                {
                    MainFormUpdateDeviceInfo me = new MainFormUpdateDeviceInfo(OnUpdateDeviceInfo);
                    lv_all.Invoke(me, strMacAddr, data);
                }
                else
                {
                    ListViewManager.UpdateDeviceInfo(strMacAddr, _arrLV, _firmwares, data);
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Adds a line to the on-screen status list. Worker calls are re-invoked on the UI thread
        /// with the same arguments.
        /// </summary>
        public void OnAddStatusInfo(String strMacAddr, String strStatusText)
        {
            ListViewItem itm = new ListViewItem(strStatusText);

            if (statusMsgList.InvokeRequired)
            {
                MainFormAddStatusInfo me = new MainFormAddStatusInfo(OnAddStatusInfo);
                statusMsgList.Invoke(me, strMacAddr, strStatusText);
            }
            else
            {
                statusMsgList.Items.Add(itm);
                // Update forces an immediate repaint, so messages become visible even while the UI
                // thread is busy.
                statusMsgList.Update();
            }
        }

        /// <summary>
        /// Sets the progress bar of the device's row in lv_all and in its per-type list, matched by
        /// MAC.
        /// </summary>
        public void OnSetProgressBarDevice(DeviceTypes type, String strMacAddr, int nCurrent)
        {
            try
            {
                if (lv_all.InvokeRequired)
                {
                    MainFormUpdateProgressbarDevice me = new MainFormUpdateProgressbarDevice(OnSetProgressBarDevice);
                    // Values above 100 are capped to 100 on the way from a worker thread, so a
                    // handler reporting 120 shows as 100.
                    nCurrent = (nCurrent > 100) ? 100 : nCurrent;
                    lv_all.Invoke(me, type, strMacAddr, nCurrent);
                }
                else
                {
                    ListViewManager.UpdateProgressbarDevice(strMacAddr, lv_all.Columns.IndexOf(ch_all_devicestatus),  ref lv_all, nCurrent);

                    switch (type)
                    {
                        case DeviceTypes.dtTGS:
                            ListViewManager.UpdateProgressbarDevice(strMacAddr, lv_tgs.Columns.IndexOf(ch_tgs_devicestatus), ref lv_tgs, nCurrent);
                            break;
                        case DeviceTypes.dtIGS:
                            ListViewManager.UpdateProgressbarDevice(strMacAddr, lv_igs.Columns.IndexOf(ch_igs_devicestatus), ref lv_igs, nCurrent);
                            break;
                        case DeviceTypes.dtIPS:
                            ListViewManager.UpdateProgressbarDevice(strMacAddr, lv_ips.Columns.IndexOf(ch_ips_devicestatus), ref lv_ips, nCurrent);
                            break;
                        case DeviceTypes.dtIPR:
                            ListViewManager.UpdateProgressbarDevice(strMacAddr, lv_ipr.Columns.IndexOf(ch_ipr_devicestatus), ref lv_ipr, nCurrent);
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Creates the embedded progress bar in the status column of the device's row in lv_all and
        /// in the per-type list. The update worker calls it once per device before any attempt.
        /// </summary>
        public void OnCreateDeviceProgressBar(String strMacAddr, DeviceTypes devType)
        {
            try
            {
                if (lv_all.InvokeRequired)
                {
                    MainFormCreateDeviceProgressBar me = new MainFormCreateDeviceProgressBar(OnCreateDeviceProgressBar);
                    lv_all.Invoke(me, strMacAddr, devType);
                }
                else
                {
                    ListViewManager.CreateProgressbarDevice(strMacAddr, lv_all.Columns.IndexOf(ch_all_devicestatus), ref lv_all);

                    switch (devType)
                    {
                        case DeviceTypes.dtTGS:
                            ListViewManager.CreateProgressbarDevice(strMacAddr, lv_tgs.Columns.IndexOf(ch_tgs_devicestatus), ref lv_tgs);
                            break;
                        case DeviceTypes.dtIGS:
                            ListViewManager.CreateProgressbarDevice(strMacAddr, lv_igs.Columns.IndexOf(ch_igs_devicestatus), ref lv_igs);
                            break;
                        case DeviceTypes.dtIPS:
                            ListViewManager.CreateProgressbarDevice(strMacAddr, lv_ips.Columns.IndexOf(ch_ips_devicestatus), ref lv_ips);
                            break;
                        case DeviceTypes.dtIPR:
                            ListViewManager.CreateProgressbarDevice(strMacAddr, lv_ipr.Columns.IndexOf(ch_ipr_devicestatus), ref lv_ipr);
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Keeps the single message column as wide as the list, minus the same margin as in the
        /// constructor.
        /// </summary>
        private void statusMsgList_SizeChanged(object sender, EventArgs e)
        {
            ch_msg.Width = statusMsgList.Size.Width - 5;
        }

        /// <summary>
        /// Rewrites the firmware status column of every row in all lists after the firmware chosen
        /// for an update changes. Status texts follow the new UseForUpdate flags in _firmwares.
        /// </summary>
        private void UpdateFirmwareStatus()
        {
            String strmsg;
            DiscoveryClient.DiscoveryData data;
            short colIndex;

            foreach (var lv in _arrLV)
            {
                colIndex = 0;

                // lv_all and lv_igs each have their own column layout. The other three lists have
                // the same nine columns in the same order in the designer, so the TGS header index
                // is valid for the IPS and IPR lists too.
                if (lv == lv_all)
                {
                    colIndex = (short)lv_all.Columns.IndexOf(ch_all_firmwarestatus);
                }
                else if (lv == lv_igs)
                {
                    colIndex = (short)lv_igs.Columns.IndexOf(ch_igs_firmwarestatus);
                }
                else
                {
                    
                    colIndex = (short)lv_tgs.Columns.IndexOf(ch_tgs_firmwarestatus);
                }

                
                // IndexOf returns -1 for a header that is not in the list, and then the list is
                // skipped.
                if (colIndex != -1)
                {
                    foreach (ListViewItem itm in lv.Items)
                    {
                        // Each row's Tag must hold its DiscoveryData. The version it reported at
                        // discovery is checked again against the current firmware choice.
                        data = itm.Tag as DiscoveryClient.DiscoveryData;
                        strmsg = FirmwareFileSearch.CheckFirmwareStatus(_firmwares, data.DeviceType, data.FirmwareVersion);
                        itm.SubItems[colIndex].Text = strmsg;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one entry per found firmware file to the combo of its device type, and records
        /// which entry is the newest and which one is flagged for update.
        /// </summary>
        private void InitialUpdateCommonDialogFirmware()
        {
            foreach (var firmwareDevType in _firmwares)
            {
                ComboBoxEx cb = null;

                // Types outside the four cases leave cb null, and their firmwares are skipped.
                switch (firmwareDevType.deviceType)
                {
                    case DeviceTypes.dtTGS:
                        cb = cbTGSFirmware;
                        break;
                    case DeviceTypes.dtIPS:
                        cb = cbIPSFirmware;
                        break;
                    case DeviceTypes.dtIPR:
                        cb = cbIPRFirmware;
                        break;
                    case DeviceTypes.dtIGS:
                        cb = cbIGSFirmware;
                        break;
                }

                if (firmwareDevType.firmwares != null)
                {
                    foreach (var firmware in firmwareDevType.firmwares)
                    {
                        if (cb != null)
                        {
                            // Items.Add returns the new index. That index is stored, so the
                            // combo's entries keep the order of the firmwares list.
                            int itmIndex = cb.Items.Add(firmware.versionInfo.ToString());

                            if (firmware.MostRecentVersion)
                            {
                                cb.MostRecentFirmwareIndex = itmIndex;
                            }

                            // Setting SelectedIndex raises cbFirmware_SelectedIndexChanged while
                            // PrevIndex still holds its old value, -1 at first. PrevIndex is
                            // brought in line right after, so later picks compare against this
                            // entry.
                            if (firmware.UseForUpdate)
                            {
                                cb.SelectedIndex = itmIndex;
                                cb.PrevIndex = itmIndex;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Switching adapters sets the new endpoint and subnet and then starts a new search at
        /// once. The address, not the index, is saved.
        /// </summary>
        private void cbIPAddresses_SelectedIndexChanged(object sender, EventArgs e)
        {
            _IPendPoint = new IPEndPoint(IPAddress.Parse(this.cbIPAddresses.Items[this.cbIPAddresses.SelectedIndex].ToString()), 0);
            _SubNetMask = IPAddressUtil.SubnetForIP(this.cbIPAddresses.Items[this.cbIPAddresses.SelectedIndex].ToString());
            // Passing a null EventArgs is fine, because the click handler ignores both arguments.
            bt_SearchDevices_Click(this, null);
            SaveSetting();
        }

        /// <summary>
        /// Shared by the four firmware combos. It flags the picked version for update, or, while
        /// older firmware is not allowed, forces the combo back to the newest version, then
        /// refreshes all status columns.
        /// </summary>
        private void cbFirmware_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBoxEx cb = (sender as ComboBoxEx);
            // PrevIndex holds the last accepted choice. A repeat event for the same index, for
            // example one raised by the code below, changes nothing.
            if (cb.SelectedIndex != cb.PrevIndex)
            {
                // Any choice is accepted when older firmware is allowed. Otherwise only the newest
                // entry is accepted. For example, with the newest at index 0 and the box
                // unchecked, picking index 2 falls to the else branch.
                if (cb_allowOlderFirmware.Checked || cb.SelectedIndex == cb.MostRecentFirmwareIndex)
                {
                    foreach (var deviceFirmware in _firmwares)
                    {
                        if (deviceFirmware.deviceType == (DeviceTypes)cb.Tag)
                        {
                            foreach (var firmware in deviceFirmware.firmwares)
                            {
                                // Clears the flag on all versions of this type and sets it again
                                // only on the one whose text equals the combo text, so at most one
                                // version per type stays flagged.
                                firmware.UseForUpdate = false;
                                if (firmware.versionInfo.ToString().Equals(cb.Text))
                                {
                                    firmware.UseForUpdate = true;
                                }
                            }
                            break;
                        }
                    }

                    // Recorded before the status refresh, so a nested event for the same index is
                    // ignored.
                    cb.PrevIndex = cb.SelectedIndex;
                    UpdateFirmwareStatus();
                }
                else if (cb.SelectedIndex != cb.MostRecentFirmwareIndex)
                {
                    // This assignment raises this handler again. The nested call takes the first
                    // branch, flags the newest version and sets PrevIndex, and the two lines below
                    // then repeat that state.
                    cb.SelectedIndex = cb.MostRecentFirmwareIndex;
                    cb.PrevIndex = cb.SelectedIndex;

                    UpdateFirmwareStatus();
                }
            }
        }

        /// <summary>
        /// Unchecking forces every firmware combo back to its newest entry. Each assignment raises
        /// cbFirmware_SelectedIndexChanged, which flags that version and refreshes the status
        /// columns. Checking the box changes nothing until the next pick.
        /// </summary>
        private void cb_allowOlderFirmware_CheckStateChanged(object sender, EventArgs e)
        {
            if (!cb_allowOlderFirmware.Checked)
            {
                if (cbIGSFirmware.SelectedIndex != cbIGSFirmware.MostRecentFirmwareIndex)
                {
                    cbIGSFirmware.SelectedIndex = cbIGSFirmware.MostRecentFirmwareIndex;
                }

                if (cbIPSFirmware.SelectedIndex != cbIPSFirmware.MostRecentFirmwareIndex)
                {
                    cbIPSFirmware.SelectedIndex = cbIPSFirmware.MostRecentFirmwareIndex;
                }

                if (cbIPRFirmware.SelectedIndex != cbIPRFirmware.MostRecentFirmwareIndex)
                {
                    cbIPRFirmware.SelectedIndex = cbIPRFirmware.MostRecentFirmwareIndex;
                }

                if (cbTGSFirmware.SelectedIndex != cbTGSFirmware.MostRecentFirmwareIndex)
                {
                    cbTGSFirmware.SelectedIndex = cbTGSFirmware.MostRecentFirmwareIndex;
                }
            }
        }

        /// <summary>
        /// Handles selection changes in all five lists. While unlocked it shows the selected
        /// device's details, refuses devices outside the subnet, highlights the chosen device in
        /// every list, and updates the button state. While locked, or on a deselect, it clears the
        /// details and disables the device actions when nothing is left selected, and forces the
        /// row unselected.
        /// </summary>
        private void lv_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            ListViewEx curLV = sender as ListViewEx;
            if (curLV != null)
            {
                // Only a selection made while no worker runs gets here. Deselect events, and any
                // event while locked, go to the else branch.
                if (!_buttonsLocked && e.IsSelected)
                {
                    if(curLV.SelectedItems.Count == 0)
                    {
                        tbExtendedDeviceInfo.Text = "";
                        tbExtendedDeviceInfo.ScrollBars = ScrollBars.None;
                        ListViewManager.ResetColorDeviceRow(ref _arrLV);
                    }
                    else if(curLV.SelectedItems.Count < 2)
                    {
                        // With a single selection, the result colours and progress bars of the
                        // previous run are cleared in all lists, so old results do not mix with
                        // the new choice.
                        ListViewManager.ResetColorDeviceRow(ref _arrLV);

                        ListViewManager.DeleteAllProgressBarCurrentActions(ref _arrLV);
                    }

                    if(e.IsSelected)
                    {
                        // The tooltip holds the device details with \n or \r\n breaks. A TextBox
                        // needs \r\n, and Mono's draws \r\r\n lines over each other.
                        tbExtendedDeviceInfo.Text = e.Item.ToolTipText.Replace("\r\n", "\n").Replace("\n", "\r\n");
                        tbExtendedDeviceInfo.ScrollBars = ScrollBars.Vertical;

                        DiscoveryClient.DiscoveryData data = (curLV.Items[e.ItemIndex].Tag as DiscoveryClient.DiscoveryData);

                        // Devices outside the local subnet are deselected right away, so no action
                        // can be started on them.
                        if (data != null && !data.IsInLocalNetwork)
                        {
                            //The device is off the local network
                            curLV.Items[e.ItemIndex].Selected = false;
                        }else if(data != null)
                        {
                            var devInfo = new backgroundWorkerDeviceInfo();

                            devInfo.DeviceType = data.DeviceType;
                            devInfo.DeviceIP = data.IpAddress;
                            devInfo.DeviceMAC = data.MacAddress;

                            var arrDevInfo = new backgroundWorkerDeviceInfo[1];
                            arrDevInfo[0] = devInfo;

                            // Highlights the chosen device in all lists, matched through the
                            // single-entry device array, with the menu highlight colour and white
                            // text.
                            ListViewManager.MarkListViewRows(arrDevInfo, ref _arrLV, SystemColors.MenuHighlight, Color.White);
                        }
                        
                    }

                    // The button state follows the count of the list that raised the event.
                    // ChangeStateUI is called with the current lock, so it only re-evaluates which
                    // buttons apply.
                    _selectedItemsCount = curLV.SelectedItems.Count;
                    ChangeStateUI(_buttonsLocked);
                }
                else
                {
                    // On a deselect in an unlocked list, the details and row colours are cleared
                    // once no row is left selected.
                    if (!_buttonsLocked && curLV.SelectedItems.Count == 0)
                    {
                        tbExtendedDeviceInfo.Text = "";
                        tbExtendedDeviceInfo.ScrollBars = ScrollBars.None;
                        ListViewManager.ResetColorDeviceRow(ref _arrLV);
                        // With nothing selected, the device actions are disabled.
                        _selectedItemsCount = 0;
                        ChangeStateUI(_buttonsLocked);
                    }

                    // Forces the row unselected. While a worker runs this reverts every selection
                    // attempt. The nested event this raises reports IsSelected false and comes
                    // back here without any further change.
                    curLV.Items[e.ItemIndex].Selected = false;
                }
            }
        }

        /// <summary>
        /// Opens a file dialog in the program's folder with a dated default name, and takes the
        /// chosen path into the log file box.
        /// </summary>
        private void btLogFile_Click(object sender, EventArgs e)
        {
            try
            {
                String defaultDir = Assembly.GetExecutingAssembly().Location;

                // GetDirectoryName turns "C:\Tools\app.exe" into "C:\Tools", which the dialog then
                // uses as its start folder.
                defaultDir = Path.GetDirectoryName(defaultDir);

                // The default name is the localised prefix followed by day, month and year joined
                // by underscores, without zero padding. The .log extension comes from the dialog
                // filter.
                String defaultFile = ResourcenLoader.GetString("OEM_LogFile_Prefix") + DateTime.Today.Day + "_" + DateTime.Today.Month + "_" + DateTime.Today.Year;

                // CheckFileExists is false, so a new file name can be entered. OnAddLogInfo
                // creates it on the first write.
                openfileDlg.CheckPathExists = true;
                openfileDlg.InitialDirectory = defaultDir;
                openfileDlg.CheckFileExists = false;
                openfileDlg.FileName = defaultFile;
                openfileDlg.Filter = "Logfiles(*.log)|*.log";

                // Cancel keeps the previous text. The caret is moved to the end in both cases.
                if (DialogResult.OK == openfileDlg.ShowDialog())
                {
                    tbLoggingFile.Text = openfileDlg.FileName;
                }
                tbLoggingFile.SelectionStart = tbLoggingFile.Text.Length;
            }
            catch (System.Exception ex)
            {
                OnAddLogInfo("", ex.Message);
                OnAddStatusInfo("", ex.Message);
            }
        }

        /// <summary>
        /// When logging is switched on, a file is requested if none is set or its folder does not
        /// exist. If no usable folder results, the name is cleared and the box unchecked. The
        /// outcome is saved either way.
        /// </summary>
        private void cbLoggingTextFile_CheckedChanged(object sender, EventArgs e)
        {
            if (cbLoggingTextFile.Checked)
            {
                // With an empty name the dialog opens, and if it is cancelled the check below
                // switches logging off again.
                if (tbLoggingFile.Text.Length == 0)
                {
                    btLogFile_Click(this, null);
                }
                else if (!Directory.Exists(Path.GetDirectoryName(tbLoggingFile.Text)))
                {
                    // A second folder check after the dialog covers a cancel as well as a choice
                    // that still points nowhere.
                    btLogFile_Click(this, null);
                    if (!Directory.Exists(Path.GetDirectoryName(tbLoggingFile.Text)))
                    {
                        //Still no directory -> no logfile -> uncheck checkbox
                        tbLoggingFile.Text = "";
                        cbLoggingTextFile.Checked = false;
                    }
                }
            }

            // An empty file name never stays checked. Unchecking raises this handler once more,
            // which then only saves.
            if (tbLoggingFile.Text.Length == 0)
            {
                cbLoggingTextFile.Checked = false;
            }

            // Saved on every change. During construction _formInitialized stops this.
            SaveSetting();
        }

        /// <summary>
        /// Writes adapter address, log file, logging flag and language index to the user settings.
        /// It does nothing until the constructor has finished, and it runs again on close.
        /// </summary>
        private void SaveSetting()
        {
            try
            {
                if (_formInitialized)
                {

                    // The adapter is stored as its address text. GetAllIPAddresses looks it up
                    // again by exact match at the next start.
                    Settings.Default.IPAddress = _IPendPoint.Address.ToString();
                    Settings.Default.LogFilename = tbLoggingFile.Text;
                    Settings.Default.EnableFileLogging = cbLoggingTextFile.Checked;
                    Settings.Default.IndexLanguage = cbLanguage.SelectedIndex;
                    Settings.Default.Save();
                }
            }
            catch (System.Exception ex)
            {
                // Errors while saving go only to the log file, not to the status list.
                OnAddLogInfo("", ex.Message);
            }
        }

        /// <summary>
        /// Settings are saved first and the four device handlers are disposed afterwards.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveSetting();

            if (_devHandlerTGS != null)
            {
                _devHandlerTGS.Dispose();
            }

            if (_devHandlerIPS != null)
            {
                _devHandlerIPS.Dispose();
            }

            if (_devHandlerIPR != null)
            {
                _devHandlerIPR.Dispose();
            }

            if (_devHandlerIGS != null)
            {
                _devHandlerIGS.Dispose();
            }
        }

        /// <summary>
        /// A language change only applies at the next start, because the culture is set in the
        /// constructor. The dialog tells the user so, and the new index is saved straight away.
        /// </summary>
        private void cbLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_formInitialized)
            {
                LanguageChangedForm formLanguageChanged = new LanguageChangedForm();
                formLanguageChanged.ShowDialog();
                SaveSetting();
            }
        }

        /// <summary>
        /// Copies the text of every non-empty cell of the selected rows to the clipboard, one cell
        /// per line, row after row.
        /// </summary>
        private void CopyItemInfoToClipBoard(System.Windows.Forms.ListView lv)
        {
            if (lv != null)
            {
                StringBuilder copyStringBuilder = new StringBuilder();

                foreach (ListViewItem itm in lv.SelectedItems)
                {
                    foreach (ListViewItem.ListViewSubItem itmDetail in itm.SubItems)
                    {
                        // Empty cells are skipped, so a row with five filled cells adds five
                        // lines.
                        if (itmDetail.Text.Length > 0)
                        {
                            copyStringBuilder.AppendLine(itmDetail.Text);
                        }
                    }
                }

                // Clipboard.SetText throws on an empty string, so nothing is copied when the
                // selection yields no text.
                if (copyStringBuilder.Length > 0)
                {
                    Clipboard.SetText(copyStringBuilder.ToString());
                }
            }
        }

        /// <summary>
        /// SourceControl is the control the context menu was opened on. The tab control also owns
        /// this menu, and the cast then yields null, so the copy does nothing.
        /// </summary>
        private void toolStripMenuItem1_Click(object sender, EventArgs e)
        {
            CopyItemInfoToClipBoard(contextMenuListView.SourceControl as ListViewEx);
        }

        /// <summary>
        /// Runs when the log file box loses focus while file logging is on. It cuts over-long paths
        /// and asks for a file again when the folder is missing. If the user cancels, focus stays
        /// in the box and logging is switched off.
        /// </summary>
        private void tbLoggingFile_Validating(object sender, CancelEventArgs e)
        {
            TextBox tbLogging = (TextBox)sender;

            try
            {
                // With logging off, any text is accepted unchecked.
                if (tbLogging != null && cbLoggingTextFile.Checked)
                {
                    bool openFileDialog = true;
                    if (tbLogging.Text.Length > 0)
                    {
                        // Paths longer than 260 characters are cut to their first 259. For
                        // example, a 300-character entry keeps characters 0 to 258.
                        if (tbLogging.Text.Length > 260)
                        {
                            tbLogging.Text = tbLogging.Text.Substring(0, 259);
                        }

                        // An empty box skips this, so openFileDialog stays true and the dialog
                        // opens. FileInfo throws on invalid path characters, which sends the call
                        // to the catch below.
                        FileInfo file = new FileInfo(tbLogging.Text);
                        openFileDialog = !Directory.Exists(file.DirectoryName);
                    }

                    // The dialog starts with the current text, so the user can correct the path.
                    if (openFileDialog)
                    {
                        openfileDlg.CheckPathExists = true;
                        openfileDlg.FileName = tbLogging.Text;
                        DialogResult result = openfileDlg.ShowDialog();

                        if (DialogResult.OK != result)
                        {
                            //No valid path -> Cancel = True and checkbox will be unckecked
                            cbLoggingTextFile.Checked = false;
                            // Setting Cancel keeps focus in the box. Logging was unchecked just
                            // before, and that state is saved.
                            e.Cancel = true;
                            tbLogging.Focus();
                            SaveSetting();
                        }
                        else
                        {
                            tbLoggingFile.Text = openfileDlg.FileName;
                            SaveSetting();
                        }
                    }
                    else
                    {
                        e.Cancel = false;
                    }
                }
                else
                {
                    e.Cancel = false;
                }
            }
            catch(System.Exception)
            {
                // An unusable path clears the box, switches logging off and saves that state.
                e.Cancel = true;
                tbLoggingFile.Text = "";
                cbLoggingTextFile.Checked = false;
                SaveSetting();
            }
        }

        private void btClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Adds select-all and copy shortcuts to the device lists.
        /// </summary>
        private void lv_KeyPress(object sender, KeyPressEventArgs e)
        {
            // The check compares with Control alone, so Ctrl+Shift+A or Ctrl+Alt+C do nothing
            // here. In KeyPress, Ctrl+A arrives as character 0x01 and Ctrl+C as 0x03.
            if (Control.ModifierKeys == Keys.Control)
            {
                if (e.KeyChar == '\x01')
                {
                    // The CTRL + A key combination was pressed.
                    ListViewEx lv = sender as ListViewEx;
                    if (lv != null)
                    {
                        for (int i = 0; i < lv.Items.Count; i++)
                        {
                            lv.Items[i].Selected = true;
                        }
                    }
                }
                else if (e.KeyChar == '\x03')
                {
                    // The CTRL + C key combination was pressed.
                    CopyItemInfoToClipBoard(sender as ListViewEx);

                }
            }
        }

        #region Inner Classes and Structures

        /// <summary>
        /// Per-device data passed from a button handler to a worker. As a struct it is copied into
        /// the array, so later edits to the list rows do not reach a running worker. Update fills
        /// every field, while blink and restart fill only type, IP and MAC, plus Firmware for
        /// restart.
        /// </summary>
        public struct backgroundWorkerDeviceInfo
        {
            public DeviceTypes DeviceType;
            public string DeviceIP;
            public string DeviceMAC;
            public string DeviceSubnet;
            public string DeviceGateway;
            public string Firmware;
            public bool IsBootloader;
            public string FirmwareVersion;
        };

        /// <summary>
        /// Argument for the update, blink and restart workers: the local endpoint and the devices
        /// to act on. DoWork unboxes it from e.Argument.
        /// </summary>
        private struct backgroundWorkerUpdateArg
        {
            public IPEndPoint endPoint;
            public backgroundWorkerDeviceInfo[] DeviceInfos;
        };

        /// <summary>
        /// One discovery batch. The worker creates one per searched device type and passes it as
        /// ReportProgress user state to BackgroundWorkerDiscovery_ProgressChanged.
        /// </summary>
        private class BackgroundWorkerDiscoveryArg
        {
            public DeviceTypes devicetype;
            public DiscoveryClient.DiscoveryData[] datas;

            public BackgroundWorkerDiscoveryArg(DiscoveryClient.DiscoveryData[] datas, DeviceTypes devicetype)
            {
                this.datas = datas;
                this.devicetype = devicetype;
            }
        }

        #endregion

        /// <summary>
        /// Switching tabs while no worker runs clears row colours, the detail box and the selection
        /// count, so the action buttons turn off until a row on the new tab is chosen.
        /// </summary>
        private void tcDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!_buttonsLocked)
            {
                ListViewManager.ResetColorDeviceRow(ref _arrLV, false);
                _selectedItemsCount = 0;
                tbExtendedDeviceInfo.Text = "";
                tbExtendedDeviceInfo.ScrollBars = ScrollBars.None;
                ChangeStateUI(_buttonsLocked);
            }
        }

        /// <summary>
        /// Adds Ctrl+A select-all to the device detail box. As in the lists, the check requires
        /// Control alone.
        /// </summary>
        private void tbExtendedDeviceInfo_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (Control.ModifierKeys == Keys.Control && e.KeyChar == '\x01')
            {
                // The CTRL + A key combination was pressed. Select(0, length) rather than
                // SelectAll: Mono's TextBox selects all on Ctrl+A itself, and SelectAll then
                // clears that selection again.
                tbExtendedDeviceInfo.Select(0, tbExtendedDeviceInfo.TextLength);
            }
        }

        /// <summary>
        /// The same select-all and copy shortcuts for the status message list. Copy goes through
        /// CopyItemInfoToClipBoard, which takes every non-empty cell of the selected messages.
        /// </summary>
        private void statusMsgList_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (Control.ModifierKeys == Keys.Control)
            {
                if (e.KeyChar == '\x01')
                {
                    // The CTRL + A key combination was pressed.
                    ListView lv = sender as ListView;
                    if (lv != null)
                    {
                        for (int i = 0; i < lv.Items.Count; i++)
                        {
                            lv.Items[i].Selected = true;
                        }
                    }
                }
                else if (e.KeyChar == '\x03')
                {
                    // The CTRL + C key combination was pressed.
                    CopyItemInfoToClipBoard(sender as ListView);

                }
            }
        }
    }
}
