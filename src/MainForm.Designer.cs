namespace ZenroTix
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.btPanel = new System.Windows.Forms.Panel();
            this.btClose = new System.Windows.Forms.Button();
            this.bt_ClearStatus = new System.Windows.Forms.Button();
            this.btBlink = new System.Windows.Forms.Button();
            this.btRestartDevice = new System.Windows.Forms.Button();
            this.btUpdate = new System.Windows.Forms.Button();
            this.bt_SearchDevices = new System.Windows.Forms.Button();
            this.tcDevices = new System.Windows.Forms.TabControl();
            this.contextMenuListView = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.tabPage_ALL = new System.Windows.Forms.TabPage();
            this.tabPage_IPR = new System.Windows.Forms.TabPage();
            this.tabPage_IPS = new System.Windows.Forms.TabPage();
            this.tabPage_TGS = new System.Windows.Forms.TabPage();
            this.tabPage_IGS = new System.Windows.Forms.TabPage();
            this.tabPage_Common = new System.Windows.Forms.TabPage();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.labelToolVersion = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbLanguage = new System.Windows.Forms.ComboBox();
            this.gbLogging = new System.Windows.Forms.GroupBox();
            this.btLogFile = new System.Windows.Forms.Button();
            this.labelFilename = new System.Windows.Forms.Label();
            this.tbLoggingFile = new System.Windows.Forms.TextBox();
            this.cbLoggingTextFile = new System.Windows.Forms.CheckBox();
            this.gbNetwork = new System.Windows.Forms.GroupBox();
            this.labelIPAddress = new System.Windows.Forms.Label();
            this.cbIPAddresses = new System.Windows.Forms.ComboBox();
            this.gbFirmware = new System.Windows.Forms.GroupBox();
            this.cb_allowOlderFirmware = new System.Windows.Forms.CheckBox();
            this.labelIPSFirmware = new System.Windows.Forms.Label();
            this.labelIPRFirmware = new System.Windows.Forms.Label();
            this.labelIGSFirmware = new System.Windows.Forms.Label();
            this.labelTGSFirmware = new System.Windows.Forms.Label();
            this.tabPage_Help = new System.Windows.Forms.TabPage();
            this.rtHelp = new System.Windows.Forms.RichTextBox();
            this.backgroundWorkerDiscovery = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerUpdate = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerRestart = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerBlink = new System.ComponentModel.BackgroundWorker();
            this.openfileDlg = new System.Windows.Forms.OpenFileDialog();
            this.tbExtendedDeviceInfo = new System.Windows.Forms.TextBox();
            this.statusMsgList = new ListViewEmbeddedControls.ListViewEx();
            this.ch_msg = new System.Windows.Forms.ColumnHeader();
            this.lv_all = new ListViewEmbeddedControls.ListViewEx();
            this.ch_all_number = new System.Windows.Forms.ColumnHeader();
            this.ch_all_devicetype = new System.Windows.Forms.ColumnHeader();
            this.ch_all_devicename = new System.Windows.Forms.ColumnHeader();
            this.ch_all_phyaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_all_ipaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_all_macaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_all_firmwareversion = new System.Windows.Forms.ColumnHeader();
            this.ch_all_firmwarestatus = new System.Windows.Forms.ColumnHeader();
            this.ch_all_devicestatus = new System.Windows.Forms.ColumnHeader();
            this.ch_all_currentaction = new System.Windows.Forms.ColumnHeader();
            this.lv_ipr = new ListViewEmbeddedControls.ListViewEx();
            this.ch_ipr_number = new System.Windows.Forms.ColumnHeader();
            this.ch_ipr_name = new System.Windows.Forms.ColumnHeader();
            this.ch_ipr_phyaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_ipr_ipaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_ipr_macaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_ipr_firmwareversion = new System.Windows.Forms.ColumnHeader();
            this.ch_ipr_firmwarestatus = new System.Windows.Forms.ColumnHeader();
            this.ch_ipr_devicestatus = new System.Windows.Forms.ColumnHeader();
            this.ch_ipr_currentaction = new System.Windows.Forms.ColumnHeader();
            this.lv_ips = new ListViewEmbeddedControls.ListViewEx();
            this.ch_ips_number = new System.Windows.Forms.ColumnHeader();
            this.ch_ips_name = new System.Windows.Forms.ColumnHeader();
            this.ch_ips_phyaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_ips_ipaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_ips_macaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_ips_firmwareversion = new System.Windows.Forms.ColumnHeader();
            this.ch_ips_firmwarestatus = new System.Windows.Forms.ColumnHeader();
            this.ch_ips_devicestatus = new System.Windows.Forms.ColumnHeader();
            this.ch_ips_currentaction = new System.Windows.Forms.ColumnHeader();
            this.lv_tgs = new ListViewEmbeddedControls.ListViewEx();
            this.ch_tgs_number = new System.Windows.Forms.ColumnHeader();
            this.ch_tgs_name = new System.Windows.Forms.ColumnHeader();
            this.ch_tgs_phyaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_tgs_ipaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_tgs_macaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_tgs_firmwareversion = new System.Windows.Forms.ColumnHeader();
            this.ch_tgs_firmwarestatus = new System.Windows.Forms.ColumnHeader();
            this.ch_tgs_devicestatus = new System.Windows.Forms.ColumnHeader();
            this.ch_tgs_currentaction = new System.Windows.Forms.ColumnHeader();
            this.lv_igs = new ListViewEmbeddedControls.ListViewEx();
            this.ch_igs_number = new System.Windows.Forms.ColumnHeader();
            this.ch_igs_phyaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_igs_ipaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_igs_macaddr = new System.Windows.Forms.ColumnHeader();
            this.ch_igs_firmwareversion = new System.Windows.Forms.ColumnHeader();
            this.ch_igs_firmwarestatus = new System.Windows.Forms.ColumnHeader();
            this.ch_igs_devicestatus = new System.Windows.Forms.ColumnHeader();
            this.ch_igs_currentaction = new System.Windows.Forms.ColumnHeader();
            this.cbIPSFirmware = new ComboBoxEx();
            this.cbIPRFirmware = new ComboBoxEx();
            this.cbIGSFirmware = new ComboBoxEx();
            this.cbTGSFirmware = new ComboBoxEx();
            this.btPanel.SuspendLayout();
            this.tcDevices.SuspendLayout();
            this.contextMenuListView.SuspendLayout();
            this.tabPage_ALL.SuspendLayout();
            this.tabPage_IPR.SuspendLayout();
            this.tabPage_IPS.SuspendLayout();
            this.tabPage_TGS.SuspendLayout();
            this.tabPage_IGS.SuspendLayout();
            this.tabPage_Common.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.gbLogging.SuspendLayout();
            this.gbNetwork.SuspendLayout();
            this.gbFirmware.SuspendLayout();
            this.tabPage_Help.SuspendLayout();
            this.SuspendLayout();
            // 
            // btPanel
            // 
            resources.ApplyResources(this.btPanel, "btPanel");
            this.btPanel.BackColor = System.Drawing.SystemColors.Control;
            this.btPanel.Controls.Add(this.btClose);
            this.btPanel.Controls.Add(this.bt_ClearStatus);
            this.btPanel.Controls.Add(this.btBlink);
            this.btPanel.Controls.Add(this.btRestartDevice);
            this.btPanel.Controls.Add(this.btUpdate);
            this.btPanel.Controls.Add(this.bt_SearchDevices);
            this.btPanel.Name = "btPanel";
            // 
            // btClose
            // 
            resources.ApplyResources(this.btClose, "btClose");
            this.btClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btClose.Name = "btClose";
            this.btClose.UseVisualStyleBackColor = true;
            this.btClose.Click += new System.EventHandler(this.btClose_Click);
            // 
            // bt_ClearStatus
            // 
            resources.ApplyResources(this.bt_ClearStatus, "bt_ClearStatus");
            this.bt_ClearStatus.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bt_ClearStatus.Name = "bt_ClearStatus";
            this.bt_ClearStatus.UseVisualStyleBackColor = true;
            this.bt_ClearStatus.Click += new System.EventHandler(this.bt_ClearStatus_Click);
            // 
            // btBlink
            // 
            resources.ApplyResources(this.btBlink, "btBlink");
            this.btBlink.Name = "btBlink";
            this.btBlink.UseVisualStyleBackColor = true;
            this.btBlink.Click += new System.EventHandler(this.btBlink_Click);
            // 
            // btRestartDevice
            // 
            resources.ApplyResources(this.btRestartDevice, "btRestartDevice");
            this.btRestartDevice.Name = "btRestartDevice";
            this.btRestartDevice.UseVisualStyleBackColor = true;
            this.btRestartDevice.Click += new System.EventHandler(this.btRestartDevice_Click);
            // 
            // btUpdate
            // 
            resources.ApplyResources(this.btUpdate, "btUpdate");
            this.btUpdate.Name = "btUpdate";
            this.btUpdate.UseVisualStyleBackColor = true;
            this.btUpdate.Click += new System.EventHandler(this.btUpdate_Click);
            // 
            // bt_SearchDevices
            // 
            resources.ApplyResources(this.bt_SearchDevices, "bt_SearchDevices");
            this.bt_SearchDevices.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bt_SearchDevices.Name = "bt_SearchDevices";
            this.bt_SearchDevices.UseVisualStyleBackColor = true;
            this.bt_SearchDevices.Click += new System.EventHandler(this.bt_SearchDevices_Click);
            // 
            // tcDevices
            // 
            resources.ApplyResources(this.tcDevices, "tcDevices");
            this.tcDevices.ContextMenuStrip = this.contextMenuListView;
            this.tcDevices.Controls.Add(this.tabPage_ALL);
            this.tcDevices.Controls.Add(this.tabPage_IPR);
            this.tcDevices.Controls.Add(this.tabPage_IPS);
            this.tcDevices.Controls.Add(this.tabPage_TGS);
            this.tcDevices.Controls.Add(this.tabPage_IGS);
            this.tcDevices.Controls.Add(this.tabPage_Common);
            this.tcDevices.Controls.Add(this.tabPage_Help);
            this.tcDevices.Name = "tcDevices";
            this.tcDevices.SelectedIndex = 0;
            this.tcDevices.SelectedIndexChanged += new System.EventHandler(this.tcDevices_SelectedIndexChanged);
            // 
            // contextMenuListView
            // 
            this.contextMenuListView.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.toolStripMenuItem1,
            this.toolStripSeparator2});
            this.contextMenuListView.Name = "contextMenuStrip1";
            resources.ApplyResources(this.contextMenuListView, "contextMenuListView");
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
            this.toolStripMenuItem1.Click += new System.EventHandler(this.toolStripMenuItem1_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            // 
            // tabPage_ALL
            // 
            this.tabPage_ALL.Controls.Add(this.lv_all);
            resources.ApplyResources(this.tabPage_ALL, "tabPage_ALL");
            this.tabPage_ALL.Name = "tabPage_ALL";
            this.tabPage_ALL.UseVisualStyleBackColor = true;
            // 
            // tabPage_IPR
            // 
            this.tabPage_IPR.Controls.Add(this.lv_ipr);
            resources.ApplyResources(this.tabPage_IPR, "tabPage_IPR");
            this.tabPage_IPR.Name = "tabPage_IPR";
            this.tabPage_IPR.UseVisualStyleBackColor = true;
            // 
            // tabPage_IPS
            // 
            this.tabPage_IPS.Controls.Add(this.lv_ips);
            resources.ApplyResources(this.tabPage_IPS, "tabPage_IPS");
            this.tabPage_IPS.Name = "tabPage_IPS";
            this.tabPage_IPS.UseVisualStyleBackColor = true;
            // 
            // tabPage_TGS
            // 
            this.tabPage_TGS.Controls.Add(this.lv_tgs);
            resources.ApplyResources(this.tabPage_TGS, "tabPage_TGS");
            this.tabPage_TGS.Name = "tabPage_TGS";
            this.tabPage_TGS.UseVisualStyleBackColor = true;
            // 
            // tabPage_IGS
            // 
            this.tabPage_IGS.Controls.Add(this.lv_igs);
            resources.ApplyResources(this.tabPage_IGS, "tabPage_IGS");
            this.tabPage_IGS.Name = "tabPage_IGS";
            this.tabPage_IGS.UseVisualStyleBackColor = true;
            // 
            // tabPage_Common
            // 
            this.tabPage_Common.Controls.Add(this.groupBox2);
            this.tabPage_Common.Controls.Add(this.groupBox1);
            this.tabPage_Common.Controls.Add(this.gbLogging);
            this.tabPage_Common.Controls.Add(this.gbNetwork);
            this.tabPage_Common.Controls.Add(this.gbFirmware);
            resources.ApplyResources(this.tabPage_Common, "tabPage_Common");
            this.tabPage_Common.Name = "tabPage_Common";
            this.tabPage_Common.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.labelToolVersion);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // labelToolVersion
            // 
            resources.ApplyResources(this.labelToolVersion, "labelToolVersion");
            this.labelToolVersion.Name = "labelToolVersion";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cbLanguage);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // cbLanguage
            // 
            this.cbLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbLanguage.FormattingEnabled = true;
            this.cbLanguage.Items.AddRange(new object[] {
            resources.GetString("cbLanguage.Items"),
            resources.GetString("cbLanguage.Items1")});
            resources.ApplyResources(this.cbLanguage, "cbLanguage");
            this.cbLanguage.Name = "cbLanguage";
            this.cbLanguage.SelectedIndexChanged += new System.EventHandler(this.cbLanguage_SelectedIndexChanged);
            // 
            // gbLogging
            // 
            this.gbLogging.Controls.Add(this.btLogFile);
            this.gbLogging.Controls.Add(this.labelFilename);
            this.gbLogging.Controls.Add(this.tbLoggingFile);
            this.gbLogging.Controls.Add(this.cbLoggingTextFile);
            resources.ApplyResources(this.gbLogging, "gbLogging");
            this.gbLogging.Name = "gbLogging";
            this.gbLogging.TabStop = false;
            // 
            // btLogFile
            // 
            resources.ApplyResources(this.btLogFile, "btLogFile");
            this.btLogFile.Name = "btLogFile";
            this.btLogFile.UseVisualStyleBackColor = true;
            this.btLogFile.Click += new System.EventHandler(this.btLogFile_Click);
            // 
            // labelFilename
            // 
            resources.ApplyResources(this.labelFilename, "labelFilename");
            this.labelFilename.Name = "labelFilename";
            // 
            // tbLoggingFile
            // 
            resources.ApplyResources(this.tbLoggingFile, "tbLoggingFile");
            this.tbLoggingFile.Name = "tbLoggingFile";
            this.tbLoggingFile.Validating += new System.ComponentModel.CancelEventHandler(this.tbLoggingFile_Validating);
            // 
            // cbLoggingTextFile
            // 
            resources.ApplyResources(this.cbLoggingTextFile, "cbLoggingTextFile");
            this.cbLoggingTextFile.Name = "cbLoggingTextFile";
            this.cbLoggingTextFile.UseVisualStyleBackColor = true;
            this.cbLoggingTextFile.CheckedChanged += new System.EventHandler(this.cbLoggingTextFile_CheckedChanged);
            // 
            // gbNetwork
            // 
            this.gbNetwork.Controls.Add(this.labelIPAddress);
            this.gbNetwork.Controls.Add(this.cbIPAddresses);
            resources.ApplyResources(this.gbNetwork, "gbNetwork");
            this.gbNetwork.Name = "gbNetwork";
            this.gbNetwork.TabStop = false;
            // 
            // labelIPAddress
            // 
            resources.ApplyResources(this.labelIPAddress, "labelIPAddress");
            this.labelIPAddress.Name = "labelIPAddress";
            // 
            // cbIPAddresses
            // 
            this.cbIPAddresses.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbIPAddresses.FormattingEnabled = true;
            resources.ApplyResources(this.cbIPAddresses, "cbIPAddresses");
            this.cbIPAddresses.Name = "cbIPAddresses";
            this.cbIPAddresses.SelectedIndexChanged += new System.EventHandler(this.cbIPAddresses_SelectedIndexChanged);
            // 
            // gbFirmware
            // 
            this.gbFirmware.Controls.Add(this.cb_allowOlderFirmware);
            this.gbFirmware.Controls.Add(this.labelIPSFirmware);
            this.gbFirmware.Controls.Add(this.cbIPSFirmware);
            this.gbFirmware.Controls.Add(this.labelIPRFirmware);
            this.gbFirmware.Controls.Add(this.cbIPRFirmware);
            this.gbFirmware.Controls.Add(this.labelIGSFirmware);
            this.gbFirmware.Controls.Add(this.cbIGSFirmware);
            this.gbFirmware.Controls.Add(this.labelTGSFirmware);
            this.gbFirmware.Controls.Add(this.cbTGSFirmware);
            resources.ApplyResources(this.gbFirmware, "gbFirmware");
            this.gbFirmware.Name = "gbFirmware";
            this.gbFirmware.TabStop = false;
            // 
            // cb_allowOlderFirmware
            // 
            resources.ApplyResources(this.cb_allowOlderFirmware, "cb_allowOlderFirmware");
            this.cb_allowOlderFirmware.Name = "cb_allowOlderFirmware";
            this.cb_allowOlderFirmware.UseVisualStyleBackColor = true;
            this.cb_allowOlderFirmware.CheckStateChanged += new System.EventHandler(this.cb_allowOlderFirmware_CheckStateChanged);
            // 
            // labelIPSFirmware
            // 
            resources.ApplyResources(this.labelIPSFirmware, "labelIPSFirmware");
            this.labelIPSFirmware.Name = "labelIPSFirmware";
            // 
            // labelIPRFirmware
            // 
            resources.ApplyResources(this.labelIPRFirmware, "labelIPRFirmware");
            this.labelIPRFirmware.Name = "labelIPRFirmware";
            // 
            // labelIGSFirmware
            // 
            resources.ApplyResources(this.labelIGSFirmware, "labelIGSFirmware");
            this.labelIGSFirmware.Name = "labelIGSFirmware";
            // 
            // labelTGSFirmware
            // 
            resources.ApplyResources(this.labelTGSFirmware, "labelTGSFirmware");
            this.labelTGSFirmware.Name = "labelTGSFirmware";
            // 
            // tabPage_Help
            // 
            this.tabPage_Help.Controls.Add(this.rtHelp);
            resources.ApplyResources(this.tabPage_Help, "tabPage_Help");
            this.tabPage_Help.Name = "tabPage_Help";
            this.tabPage_Help.UseVisualStyleBackColor = true;
            // 
            // rtHelp
            // 
            resources.ApplyResources(this.rtHelp, "rtHelp");
            this.rtHelp.BackColor = System.Drawing.SystemColors.Window;
            this.rtHelp.Cursor = System.Windows.Forms.Cursors.Default;
            this.rtHelp.Name = "rtHelp";
            this.rtHelp.ReadOnly = true;
            this.rtHelp.Text = localizedStrings.rtfHelp;
            // 
            // backgroundWorkerDiscovery
            // 
            this.backgroundWorkerDiscovery.WorkerReportsProgress = true;
            this.backgroundWorkerDiscovery.WorkerSupportsCancellation = true;
            this.backgroundWorkerDiscovery.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerDiscovery_DoWork);
            // 
            // backgroundWorkerUpdate
            // 
            this.backgroundWorkerUpdate.WorkerReportsProgress = true;
            this.backgroundWorkerUpdate.WorkerSupportsCancellation = true;
            this.backgroundWorkerUpdate.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerUpdate_DoWork);
            // 
            // backgroundWorkerRestart
            // 
            this.backgroundWorkerRestart.WorkerReportsProgress = true;
            this.backgroundWorkerRestart.WorkerSupportsCancellation = true;
            this.backgroundWorkerRestart.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerRestart_DoWork);
            this.backgroundWorkerRestart.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerRestart_RunWorkerCompleted);
            // 
            // backgroundWorkerBlink
            // 
            this.backgroundWorkerBlink.WorkerReportsProgress = true;
            this.backgroundWorkerBlink.WorkerSupportsCancellation = true;
            this.backgroundWorkerBlink.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerBlink_DoWork);
            this.backgroundWorkerBlink.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerBlink_RunWorkerCompleted);
            // 
            // tbExtendedDeviceInfo
            // 
            resources.ApplyResources(this.tbExtendedDeviceInfo, "tbExtendedDeviceInfo");
            this.tbExtendedDeviceInfo.BackColor = System.Drawing.SystemColors.Window;
            this.tbExtendedDeviceInfo.Name = "tbExtendedDeviceInfo";
            this.tbExtendedDeviceInfo.ReadOnly = true;
            this.tbExtendedDeviceInfo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbExtendedDeviceInfo_KeyPress);
            // 
            // statusMsgList
            // 
            resources.ApplyResources(this.statusMsgList, "statusMsgList");
            this.statusMsgList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ch_msg});
            this.statusMsgList.ContextMenuStrip = this.contextMenuListView;
            this.statusMsgList.FullRowSelect = true;
            this.statusMsgList.GridLines = true;
            this.statusMsgList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.statusMsgList.LabelEdit = true;
            this.statusMsgList.Name = "statusMsgList";
            this.statusMsgList.TabStop = false;
            this.statusMsgList.UseCompatibleStateImageBehavior = false;
            this.statusMsgList.View = System.Windows.Forms.View.Details;
            this.statusMsgList.SizeChanged += new System.EventHandler(this.statusMsgList_SizeChanged);
            this.statusMsgList.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.statusMsgList_KeyPress);
            // 
            // lv_all
            // 
            resources.ApplyResources(this.lv_all, "lv_all");
            this.lv_all.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ch_all_number,
            this.ch_all_devicetype,
            this.ch_all_devicename,
            this.ch_all_phyaddr,
            this.ch_all_ipaddr,
            this.ch_all_macaddr,
            this.ch_all_firmwareversion,
            this.ch_all_firmwarestatus,
            this.ch_all_devicestatus,
            this.ch_all_currentaction});
            this.lv_all.ContextMenuStrip = this.contextMenuListView;
            this.lv_all.FullRowSelect = true;
            this.lv_all.GridLines = true;
            this.lv_all.Name = "lv_all";
            this.lv_all.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.lv_all.UseCompatibleStateImageBehavior = false;
            this.lv_all.View = System.Windows.Forms.View.Details;
            this.lv_all.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lv_ColumnClick);
            this.lv_all.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.lv_ItemSelectionChanged);
            this.lv_all.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.lv_KeyPress);
            resources.ApplyResources(this.ch_all_number, "ch_all_number");
            resources.ApplyResources(this.ch_all_devicetype, "ch_all_devicetype");
            resources.ApplyResources(this.ch_all_devicename, "ch_all_devicename");
            resources.ApplyResources(this.ch_all_phyaddr, "ch_all_phyaddr");
            resources.ApplyResources(this.ch_all_ipaddr, "ch_all_ipaddr");
            resources.ApplyResources(this.ch_all_macaddr, "ch_all_macaddr");
            resources.ApplyResources(this.ch_all_firmwareversion, "ch_all_firmwareversion");
            resources.ApplyResources(this.ch_all_firmwarestatus, "ch_all_firmwarestatus");
            resources.ApplyResources(this.ch_all_devicestatus, "ch_all_devicestatus");
            resources.ApplyResources(this.ch_all_currentaction, "ch_all_currentaction");
            // 
            // lv_ipr
            // 
            resources.ApplyResources(this.lv_ipr, "lv_ipr");
            this.lv_ipr.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ch_ipr_number,
            this.ch_ipr_name,
            this.ch_ipr_phyaddr,
            this.ch_ipr_ipaddr,
            this.ch_ipr_macaddr,
            this.ch_ipr_firmwareversion,
            this.ch_ipr_firmwarestatus,
            this.ch_ipr_devicestatus,
            this.ch_ipr_currentaction});
            this.lv_ipr.ContextMenuStrip = this.contextMenuListView;
            this.lv_ipr.Cursor = System.Windows.Forms.Cursors.Default;
            this.lv_ipr.FullRowSelect = true;
            this.lv_ipr.GridLines = true;
            this.lv_ipr.Name = "lv_ipr";
            this.lv_ipr.UseCompatibleStateImageBehavior = false;
            this.lv_ipr.View = System.Windows.Forms.View.Details;
            this.lv_ipr.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lv_ColumnClick);
            this.lv_ipr.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.lv_ItemSelectionChanged);
            this.lv_ipr.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.lv_KeyPress);
            resources.ApplyResources(this.ch_ipr_number, "ch_ipr_number");
            resources.ApplyResources(this.ch_ipr_name, "ch_ipr_name");
            resources.ApplyResources(this.ch_ipr_phyaddr, "ch_ipr_phyaddr");
            resources.ApplyResources(this.ch_ipr_ipaddr, "ch_ipr_ipaddr");
            resources.ApplyResources(this.ch_ipr_macaddr, "ch_ipr_macaddr");
            resources.ApplyResources(this.ch_ipr_firmwareversion, "ch_ipr_firmwareversion");
            resources.ApplyResources(this.ch_ipr_firmwarestatus, "ch_ipr_firmwarestatus");
            resources.ApplyResources(this.ch_ipr_devicestatus, "ch_ipr_devicestatus");
            resources.ApplyResources(this.ch_ipr_currentaction, "ch_ipr_currentaction");
            // 
            // lv_ips
            // 
            resources.ApplyResources(this.lv_ips, "lv_ips");
            this.lv_ips.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ch_ips_number,
            this.ch_ips_name,
            this.ch_ips_phyaddr,
            this.ch_ips_ipaddr,
            this.ch_ips_macaddr,
            this.ch_ips_firmwareversion,
            this.ch_ips_firmwarestatus,
            this.ch_ips_devicestatus,
            this.ch_ips_currentaction});
            this.lv_ips.ContextMenuStrip = this.contextMenuListView;
            this.lv_ips.Cursor = System.Windows.Forms.Cursors.Default;
            this.lv_ips.FullRowSelect = true;
            this.lv_ips.GridLines = true;
            this.lv_ips.Name = "lv_ips";
            this.lv_ips.UseCompatibleStateImageBehavior = false;
            this.lv_ips.View = System.Windows.Forms.View.Details;
            this.lv_ips.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lv_ColumnClick);
            this.lv_ips.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.lv_ItemSelectionChanged);
            this.lv_ips.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.lv_KeyPress);
            resources.ApplyResources(this.ch_ips_number, "ch_ips_number");
            resources.ApplyResources(this.ch_ips_name, "ch_ips_name");
            resources.ApplyResources(this.ch_ips_phyaddr, "ch_ips_phyaddr");
            resources.ApplyResources(this.ch_ips_ipaddr, "ch_ips_ipaddr");
            resources.ApplyResources(this.ch_ips_macaddr, "ch_ips_macaddr");
            resources.ApplyResources(this.ch_ips_firmwareversion, "ch_ips_firmwareversion");
            resources.ApplyResources(this.ch_ips_firmwarestatus, "ch_ips_firmwarestatus");
            resources.ApplyResources(this.ch_ips_devicestatus, "ch_ips_devicestatus");
            resources.ApplyResources(this.ch_ips_currentaction, "ch_ips_currentaction");
            // 
            // lv_tgs
            // 
            resources.ApplyResources(this.lv_tgs, "lv_tgs");
            this.lv_tgs.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ch_tgs_number,
            this.ch_tgs_name,
            this.ch_tgs_phyaddr,
            this.ch_tgs_ipaddr,
            this.ch_tgs_macaddr,
            this.ch_tgs_firmwareversion,
            this.ch_tgs_firmwarestatus,
            this.ch_tgs_devicestatus,
            this.ch_tgs_currentaction});
            this.lv_tgs.ContextMenuStrip = this.contextMenuListView;
            this.lv_tgs.Cursor = System.Windows.Forms.Cursors.Default;
            this.lv_tgs.FullRowSelect = true;
            this.lv_tgs.GridLines = true;
            this.lv_tgs.Name = "lv_tgs";
            this.lv_tgs.UseCompatibleStateImageBehavior = false;
            this.lv_tgs.View = System.Windows.Forms.View.Details;
            this.lv_tgs.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lv_ColumnClick);
            this.lv_tgs.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.lv_ItemSelectionChanged);
            this.lv_tgs.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.lv_KeyPress);
            resources.ApplyResources(this.ch_tgs_number, "ch_tgs_number");
            resources.ApplyResources(this.ch_tgs_name, "ch_tgs_name");
            resources.ApplyResources(this.ch_tgs_phyaddr, "ch_tgs_phyaddr");
            resources.ApplyResources(this.ch_tgs_ipaddr, "ch_tgs_ipaddr");
            resources.ApplyResources(this.ch_tgs_macaddr, "ch_tgs_macaddr");
            resources.ApplyResources(this.ch_tgs_firmwareversion, "ch_tgs_firmwareversion");
            resources.ApplyResources(this.ch_tgs_firmwarestatus, "ch_tgs_firmwarestatus");
            resources.ApplyResources(this.ch_tgs_devicestatus, "ch_tgs_devicestatus");
            resources.ApplyResources(this.ch_tgs_currentaction, "ch_tgs_currentaction");
            // 
            // lv_igs
            // 
            resources.ApplyResources(this.lv_igs, "lv_igs");
            this.lv_igs.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ch_igs_number,
            this.ch_igs_phyaddr,
            this.ch_igs_ipaddr,
            this.ch_igs_macaddr,
            this.ch_igs_firmwareversion,
            this.ch_igs_firmwarestatus,
            this.ch_igs_devicestatus,
            this.ch_igs_currentaction});
            this.lv_igs.ContextMenuStrip = this.contextMenuListView;
            this.lv_igs.Cursor = System.Windows.Forms.Cursors.Default;
            this.lv_igs.FullRowSelect = true;
            this.lv_igs.GridLines = true;
            this.lv_igs.Name = "lv_igs";
            this.lv_igs.UseCompatibleStateImageBehavior = false;
            this.lv_igs.View = System.Windows.Forms.View.Details;
            this.lv_igs.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lv_ColumnClick);
            this.lv_igs.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.lv_ItemSelectionChanged);
            this.lv_igs.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.lv_KeyPress);
            resources.ApplyResources(this.ch_igs_number, "ch_igs_number");
            resources.ApplyResources(this.ch_igs_phyaddr, "ch_igs_phyaddr");
            resources.ApplyResources(this.ch_igs_ipaddr, "ch_igs_ipaddr");
            resources.ApplyResources(this.ch_igs_macaddr, "ch_igs_macaddr");
            resources.ApplyResources(this.ch_igs_firmwareversion, "ch_igs_firmwareversion");
            resources.ApplyResources(this.ch_igs_firmwarestatus, "ch_igs_firmwarestatus");
            resources.ApplyResources(this.ch_igs_devicestatus, "ch_igs_devicestatus");
            resources.ApplyResources(this.ch_igs_currentaction, "ch_igs_currentaction");
            // 
            // cbIPSFirmware
            // 
            this.cbIPSFirmware.AllowChoosingOlderFirmware = false;
            this.cbIPSFirmware.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbIPSFirmware.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbIPSFirmware.FormattingEnabled = true;
            resources.ApplyResources(this.cbIPSFirmware, "cbIPSFirmware");
            this.cbIPSFirmware.MostRecentFirmwareIndex = -1;
            this.cbIPSFirmware.Name = "cbIPSFirmware";
            this.cbIPSFirmware.PrevIndex = -1;
            this.cbIPSFirmware.SelectedIndexChanged += new System.EventHandler(this.cbFirmware_SelectedIndexChanged);
            // 
            // cbIPRFirmware
            // 
            this.cbIPRFirmware.AllowChoosingOlderFirmware = false;
            this.cbIPRFirmware.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbIPRFirmware.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbIPRFirmware.FormattingEnabled = true;
            resources.ApplyResources(this.cbIPRFirmware, "cbIPRFirmware");
            this.cbIPRFirmware.MostRecentFirmwareIndex = -1;
            this.cbIPRFirmware.Name = "cbIPRFirmware";
            this.cbIPRFirmware.PrevIndex = -1;
            this.cbIPRFirmware.SelectedIndexChanged += new System.EventHandler(this.cbFirmware_SelectedIndexChanged);
            // 
            // cbIGSFirmware
            // 
            this.cbIGSFirmware.AllowChoosingOlderFirmware = false;
            this.cbIGSFirmware.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbIGSFirmware.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbIGSFirmware.FormattingEnabled = true;
            resources.ApplyResources(this.cbIGSFirmware, "cbIGSFirmware");
            this.cbIGSFirmware.MostRecentFirmwareIndex = -1;
            this.cbIGSFirmware.Name = "cbIGSFirmware";
            this.cbIGSFirmware.PrevIndex = -1;
            this.cbIGSFirmware.SelectedIndexChanged += new System.EventHandler(this.cbFirmware_SelectedIndexChanged);
            // 
            // cbTGSFirmware
            // 
            this.cbTGSFirmware.AllowChoosingOlderFirmware = false;
            this.cbTGSFirmware.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbTGSFirmware.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbTGSFirmware.FormattingEnabled = true;
            resources.ApplyResources(this.cbTGSFirmware, "cbTGSFirmware");
            this.cbTGSFirmware.MostRecentFirmwareIndex = -1;
            this.cbTGSFirmware.Name = "cbTGSFirmware";
            this.cbTGSFirmware.PrevIndex = -1;
            this.cbTGSFirmware.SelectedIndexChanged += new System.EventHandler(this.cbFirmware_SelectedIndexChanged);
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.tbExtendedDeviceInfo);
            this.Controls.Add(this.statusMsgList);
            this.Controls.Add(this.btPanel);
            this.Controls.Add(this.tcDevices);
            this.Name = "MainForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.btPanel.ResumeLayout(false);
            this.btPanel.PerformLayout();
            this.tcDevices.ResumeLayout(false);
            this.contextMenuListView.ResumeLayout(false);
            this.tabPage_ALL.ResumeLayout(false);
            this.tabPage_IPR.ResumeLayout(false);
            this.tabPage_IPS.ResumeLayout(false);
            this.tabPage_TGS.ResumeLayout(false);
            this.tabPage_IGS.ResumeLayout(false);
            this.tabPage_Common.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.gbLogging.ResumeLayout(false);
            this.gbLogging.PerformLayout();
            this.gbNetwork.ResumeLayout(false);
            this.gbNetwork.PerformLayout();
            this.gbFirmware.ResumeLayout(false);
            this.gbFirmware.PerformLayout();
            this.tabPage_Help.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private ListViewEmbeddedControls.ListViewEx statusMsgList;
        private System.Windows.Forms.Panel btPanel;
        private System.Windows.Forms.Button btBlink;
        private System.Windows.Forms.Button btRestartDevice;
        private System.Windows.Forms.Button btUpdate;
        private System.Windows.Forms.Button bt_SearchDevices;
        private System.Windows.Forms.TabControl tcDevices;
        private System.Windows.Forms.TabPage tabPage_ALL;
        private System.Windows.Forms.TabPage tabPage_IGS;
        private System.Windows.Forms.TabPage tabPage_IPR;
        private System.Windows.Forms.TabPage tabPage_IPS;
        private System.Windows.Forms.TabPage tabPage_TGS;
        private System.Windows.Forms.Button bt_ClearStatus;
        private System.Windows.Forms.ColumnHeader ch_all_number;
        private System.Windows.Forms.ColumnHeader ch_all_devicetype;
        private System.Windows.Forms.ColumnHeader ch_all_devicename;
        private System.Windows.Forms.ColumnHeader ch_all_phyaddr;
        private System.Windows.Forms.ColumnHeader ch_all_ipaddr;
        private System.Windows.Forms.ColumnHeader ch_all_macaddr;
        private System.Windows.Forms.ColumnHeader ch_all_firmwareversion;
        private System.Windows.Forms.ColumnHeader ch_all_firmwarestatus;
        private System.Windows.Forms.ColumnHeader ch_all_devicestatus;
        public System.ComponentModel.BackgroundWorker backgroundWorkerDiscovery;
        private ListViewEmbeddedControls.ListViewEx lv_igs;
        private System.Windows.Forms.ColumnHeader ch_igs_number;
        private System.Windows.Forms.ColumnHeader ch_igs_phyaddr;
        private System.Windows.Forms.ColumnHeader ch_igs_ipaddr;
        private System.Windows.Forms.ColumnHeader ch_igs_macaddr;
        private System.Windows.Forms.ColumnHeader ch_igs_firmwareversion;
        private System.Windows.Forms.ColumnHeader ch_igs_firmwarestatus;
        private System.Windows.Forms.ColumnHeader ch_igs_devicestatus;
        private ListViewEmbeddedControls.ListViewEx lv_ipr;
        private System.Windows.Forms.ColumnHeader ch_ipr_number;
        private System.Windows.Forms.ColumnHeader ch_ipr_name;
        private System.Windows.Forms.ColumnHeader ch_ipr_phyaddr;
        private System.Windows.Forms.ColumnHeader ch_ipr_ipaddr;
        private System.Windows.Forms.ColumnHeader ch_ipr_macaddr;
        private System.Windows.Forms.ColumnHeader ch_ipr_firmwareversion;
        private System.Windows.Forms.ColumnHeader ch_ipr_firmwarestatus;
        private System.Windows.Forms.ColumnHeader ch_ipr_devicestatus;
        private ListViewEmbeddedControls.ListViewEx lv_ips;
        private System.Windows.Forms.ColumnHeader ch_ips_number;
        private System.Windows.Forms.ColumnHeader ch_ips_name;
        private System.Windows.Forms.ColumnHeader ch_ips_phyaddr;
        private System.Windows.Forms.ColumnHeader ch_ips_ipaddr;
        private System.Windows.Forms.ColumnHeader ch_ips_macaddr;
        private System.Windows.Forms.ColumnHeader ch_ips_firmwareversion;
        private System.Windows.Forms.ColumnHeader ch_ips_firmwarestatus;
        private System.Windows.Forms.ColumnHeader ch_ips_devicestatus;
        private ListViewEmbeddedControls.ListViewEx lv_tgs;
        private System.Windows.Forms.ColumnHeader ch_tgs_number;
        private System.Windows.Forms.ColumnHeader ch_tgs_name;
        private System.Windows.Forms.ColumnHeader ch_tgs_phyaddr;
        private System.Windows.Forms.ColumnHeader ch_tgs_ipaddr;
        private System.Windows.Forms.ColumnHeader ch_tgs_macaddr;
        private System.Windows.Forms.ColumnHeader ch_tgs_firmwareversion;
        private System.Windows.Forms.ColumnHeader ch_tgs_firmwarestatus;
        private System.Windows.Forms.ColumnHeader ch_tgs_devicestatus;
        private System.Windows.Forms.ColumnHeader ch_ips_currentaction;
        private System.Windows.Forms.ColumnHeader ch_all_currentaction;
        private System.Windows.Forms.ColumnHeader ch_igs_currentaction;
        private System.Windows.Forms.ColumnHeader ch_ipr_currentaction;
        private System.Windows.Forms.ColumnHeader ch_tgs_currentaction;
        public System.ComponentModel.BackgroundWorker backgroundWorkerUpdate;
        private System.ComponentModel.BackgroundWorker backgroundWorkerRestart;
        private System.ComponentModel.BackgroundWorker backgroundWorkerBlink;
        private System.Windows.Forms.ColumnHeader ch_msg;
        private System.Windows.Forms.TabPage tabPage_Common;
        private System.Windows.Forms.GroupBox gbFirmware;
        private System.Windows.Forms.GroupBox gbLogging;
        private System.Windows.Forms.GroupBox gbNetwork;
        private System.Windows.Forms.Label labelIPAddress;
        private System.Windows.Forms.ComboBox cbIPAddresses;
        private System.Windows.Forms.Label labelIPSFirmware;
        private ComboBoxEx cbIPSFirmware;
        private System.Windows.Forms.Label labelIPRFirmware;
        private ComboBoxEx cbIPRFirmware;
        private System.Windows.Forms.Label labelIGSFirmware;
        private ComboBoxEx cbIGSFirmware;
        private System.Windows.Forms.Label labelTGSFirmware;
        private System.Windows.Forms.Label labelFilename;
        private System.Windows.Forms.TextBox tbLoggingFile;
        private System.Windows.Forms.CheckBox cbLoggingTextFile;
        private System.Windows.Forms.CheckBox cb_allowOlderFirmware;
        public ComboBoxEx cbTGSFirmware;
        private System.Windows.Forms.TabPage tabPage_Help;
        private System.Windows.Forms.RichTextBox rtHelp;
        private System.Windows.Forms.Button btLogFile;
        private System.Windows.Forms.OpenFileDialog openfileDlg;
        public ListViewEmbeddedControls.ListViewEx lv_all;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.ComboBox cbLanguage;
        private System.Windows.Forms.ContextMenuStrip contextMenuListView;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem1;
        private System.Windows.Forms.TextBox tbExtendedDeviceInfo;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label labelToolVersion;
        private System.Windows.Forms.Button btClose;
    }
}
