/*
 * Builds and maintains the rows of ListViewEx device lists from discovery data, with one row per
 * device keyed by MAC address. The Add methods create a row only when no item Name already
 * matches the MAC; each row's Name is its MAC, as Mono's Items.Find matches only the item's
 * Name, and every subitem gets its value as its Name. The static helpers find rows again by MAC
 * to refresh text, recolour them, and add, update or remove embedded progress bars. Each list's
 * column layout depends on the DeviceTypes value stored in lv.Tag, so the hard-coded indices in
 * the static methods must match the subitem order that the Add methods build. Each row's Tag
 * holds its DiscoveryData.
 */
using System;
using System.Text;
using System.Windows.Forms;
using ListViewEmbeddedControls;
using System.Drawing;

namespace ZenroTix
{
    /// <summary>
    /// Instance methods insert new rows, and static methods work on rows that already exist.
    /// </summary>
    public class ListViewManager
    {
        /// <summary>
        /// Adds one row to a per-type device list. Only TGS, IPR, IPS and IGS devices produce a
        /// row, and any other DeviceType leaves the list unchanged.
        /// </summary>
        public void AddItemsToDeviceListView(DiscoveryClient.DiscoveryData data, ref ListViewEx lv, string FirmwareStatus)
        {
            // Find searches item keys (the row's Name is its MAC), so rediscovering the same
            // device returns here without a duplicate row.
            ListViewItem[] items = lv.Items.Find(data.MacAddress, true);
            if (items.Length > 0)
                return;

            // TGS, IPR and IPS share one layout: 0 running number, 1 name, 2 physical address, 3
            // IP, 4 MAC, 5 firmware version, 6 firmware status, 7 progress bar, 8 update status.
            // UpdateDeviceInfo and DeleteAllProgressBarCurrentActions assume these indices for
            // lists whose Tag is not IGS or All.
            switch (data.DeviceType)
            {
                case DeviceTypes.dtTGS:
                case DeviceTypes.dtIPR:
                case DeviceTypes.dtIPS:
                    ListViewItem i = new ListViewItem();
                    i.Name = data.MacAddress;
                    i.Tag = data;
                    StringBuilder s = new StringBuilder();

                    //Control number
                    i.Text = (lv.Items.Count + 1).ToString();

                    //Name
                    ListViewItem.ListViewSubItem subItem = new ListViewItem.ListViewSubItem();
                    // Name is set along with Text; the lookups by MAC use the row's own Name.
                    subItem.Name = data.DeviceName;
                    subItem.Text = subItem.Name;
                    i.SubItems.Add(subItem);

                    // Physical addr
                    subItem = new ListViewItem.ListViewSubItem();
                    subItem.Name = data.PhyAddress;
                    subItem.Text = subItem.Name;
                    i.SubItems.Add(subItem);

                    // ip
                    subItem = new ListViewItem.ListViewSubItem();
                    subItem.Name = data.IpAddress;
                    subItem.Text = subItem.Name;
                    i.SubItems.Add(subItem);

                    // mac
                    subItem = new ListViewItem.ListViewSubItem();
                    subItem.Name = data.MacAddress;
                    subItem.Text = subItem.Name;
                    i.SubItems.Add(subItem);

                    // firmwareversion
                    subItem = new ListViewItem.ListViewSubItem();
                    subItem.Name = data.FirmwareVersion;
                    subItem.Text = subItem.Name;
                    i.SubItems.Add(subItem);

                    // firmware status
                    subItem = new ListViewItem.ListViewSubItem();
                    subItem.Name = FirmwareStatus;
                    subItem.Text = subItem.Name;
                    i.SubItems.Add(subItem);

                    // progressbar
                    subItem = new ListViewItem.ListViewSubItem();
                    // Empty placeholder cell for the progress bar column, so that an embedded bar
                    // has a subitem to sit over and later column indices stay aligned.
                    subItem.Name = string.Empty;
                    subItem.Text = subItem.Name;
                    i.SubItems.Add(subItem);

                    // update status
                    subItem = new ListViewItem.ListViewSubItem();
                    // The update status column must exist, because
                    // DeleteAllProgressBarCurrentActions writes SubItems[8] on every row of these
                    // lists and would go out of range without it.
                    subItem.Name = string.Empty;
                    subItem.Text = subItem.Name;
                    i.SubItems.Add(subItem);

                    // Tooltip lines take the form key=value, and the firmware version gets a "v"
                    // prefix, so version 1.2 shows as "Firmwareversion=v1.2". ExtendedData is
                    // appended last, without a trailing newline.
                    s.Append("Name=");
                    s.Append(data.DeviceName);
                    s.Append(Environment.NewLine);

                    s.Append("PhyAddr=");
                    s.Append(data.PhyAddress);
                    s.Append(Environment.NewLine);

                    s.Append("Firmwareversion=v");
                    s.Append(data.FirmwareVersion);
                    s.Append(Environment.NewLine);

                    s.Append("MAC=");
                    s.Append(data.MacAddress);
                    s.Append(Environment.NewLine);

                    s.Append("IpAddr=");
                    s.Append(data.IpAddress);
                    s.Append(Environment.NewLine);

                    s.Append(data.ExtendedData);

                    i.ToolTipText = s.ToString();

                    lv.Items.Add(i);
                    break;

                // IGS rows have no name column: 0 number, 1 physical address, 2 IP, 3 MAC, 4
                // firmware version, 5 firmware status, 6 progress bar, 7 update status. This
                // matches the IGS indices 6 and 7 in DeleteAllProgressBarCurrentActions.
                case DeviceTypes.dtIGS:
                    ListViewItem igsItem = new ListViewItem();
                    igsItem.Name = data.MacAddress;

                    // The IGS tooltip also leaves out the device name.
                    StringBuilder s2 = new StringBuilder();
                    s2.Append("PhyAddr=");
                    s2.Append(data.PhyAddress);
                    s2.Append(Environment.NewLine);

                    s2.Append("Firmwareversion=v");
                    s2.Append(data.FirmwareVersion);
                    s2.Append(Environment.NewLine);

                    s2.Append("MAC=");
                    s2.Append(data.MacAddress);
                    s2.Append(Environment.NewLine);

                    s2.Append("IpAddr=");
                    s2.Append(data.IpAddress);
                    s2.Append(Environment.NewLine);

                    s2.Append(data.ExtendedData);
                    igsItem.ToolTipText = s2.ToString();

                    //Control number
                    igsItem.Text = (lv.Items.Count + 1).ToString();
                    igsItem.Tag = data;
                    // Physical addr
                    ListViewItem.ListViewSubItem igsSubItem = new ListViewItem.ListViewSubItem();
                    igsSubItem.Name = data.PhyAddress;
                    igsSubItem.Text = igsSubItem.Name;
                    igsItem.SubItems.Add(igsSubItem);

                    // ip
                    igsSubItem = new ListViewItem.ListViewSubItem();
                    igsSubItem.Name = data.IpAddress;
                    igsSubItem.Text = igsSubItem.Name;
                    igsItem.SubItems.Add(igsSubItem);

                    // mac
                    igsSubItem = new ListViewItem.ListViewSubItem();
                    igsSubItem.Name = data.MacAddress;
                    igsSubItem.Text = igsSubItem.Name;
                    igsItem.SubItems.Add(igsSubItem);

                    // firmwareversion
                    igsSubItem = new ListViewItem.ListViewSubItem();
                    igsSubItem.Name = data.FirmwareVersion;
                    igsSubItem.Text = igsSubItem.Name;
                    igsItem.SubItems.Add(igsSubItem);

                    // firmware status
                    igsSubItem = new ListViewItem.ListViewSubItem();
                    igsSubItem.Name = FirmwareStatus;
                    igsSubItem.Text = igsSubItem.Name;
                    igsItem.SubItems.Add(igsSubItem);

                    // progressbar
                    igsSubItem = new ListViewItem.ListViewSubItem();
                    igsSubItem.Name = string.Empty;
                    igsSubItem.Text = igsSubItem.Name;
                    igsItem.SubItems.Add(igsSubItem);

                    //update status
                    igsSubItem = new ListViewItem.ListViewSubItem();
                    igsSubItem.Name = string.Empty;
                    igsSubItem.Text = igsSubItem.Name;
                    igsItem.SubItems.Add(igsSubItem);

                    lv.Items.Add(igsItem);
                    break;
            }
        }
        /// <summary>
        /// Adds a row to the general list, which holds all device types. A device type column at
        /// index 1 shifts every later column up by one: 2 name, 3 physical address, 4 IP, 5 MAC, 6
        /// firmware version, 7 firmware status, 8 progress bar, 9 update status. These are the
        /// dtAll indices used by the static methods.
        /// </summary>
        public void AddItemsToGeneralListView(DiscoveryClient.DiscoveryData data, ref ListViewEx lv, string FirmwareStatus)
        {
            ListViewItem[] items = lv.Items.Find(data.MacAddress, true);
            if (items.Length > 0)
                return;

            ListViewItem i = new ListViewItem();
            i.Name = data.MacAddress;
            i.Tag = data;


            //Control number
            i.Text = (lv.Items.Count + 1).ToString();

            // Device type
            string strDeviceType = string.Empty;
            // Localized type names come from ResourcenLoader. A type not listed here leaves
            // strDeviceType empty, but the row is still added.
            switch (data.DeviceType)
            {
                case DeviceTypes.dtTGS: strDeviceType = ResourcenLoader.GetString("deviceType_TGS"); break;
                case DeviceTypes.dtIPS: strDeviceType = ResourcenLoader.GetString("deviceType_IPS"); break;
                case DeviceTypes.dtIPR: strDeviceType = ResourcenLoader.GetString("deviceType_IPR"); break;
                case DeviceTypes.dtIGS: strDeviceType = ResourcenLoader.GetString("deviceType_IGS"); break;
            }
            ListViewItem.ListViewSubItem subItem = new ListViewItem.ListViewSubItem();
            subItem.Name = strDeviceType;
            subItem.Text = subItem.Name;
            i.SubItems.Add(subItem);

            //Name
            subItem = new ListViewItem.ListViewSubItem();
            subItem.Name = data.DeviceName;
            subItem.Text = subItem.Name;
            i.SubItems.Add(subItem);

            // Physical addr
            subItem = new ListViewItem.ListViewSubItem();
            subItem.Name = data.PhyAddress;
            subItem.Text = subItem.Name;
            i.SubItems.Add(subItem);

            // ip
            subItem = new ListViewItem.ListViewSubItem();
            subItem.Name = data.IpAddress;
            subItem.Text = subItem.Name;
            i.SubItems.Add(subItem);

            // mac
            subItem = new ListViewItem.ListViewSubItem();
            subItem.Name = data.MacAddress;
            subItem.Text = subItem.Name;
            i.SubItems.Add(subItem);

            // firmwareversion
            subItem = new ListViewItem.ListViewSubItem();
            subItem.Name = data.FirmwareVersion;
            subItem.Text = subItem.Name;
            i.SubItems.Add(subItem);

            // firmware status
            subItem = new ListViewItem.ListViewSubItem();
            subItem.Name = FirmwareStatus;
            subItem.Text = subItem.Name;
            i.SubItems.Add(subItem);

            // progressbar
            subItem = new ListViewItem.ListViewSubItem();
            subItem.Name = string.Empty;
            subItem.Text = subItem.Name;
            i.SubItems.Add(subItem);

            // update status
            subItem = new ListViewItem.ListViewSubItem();
            subItem.Name = string.Empty;
            subItem.Text = subItem.Name;
            i.SubItems.Add(subItem);

            // The tooltip begins with the device type, then has the same lines as the per-type
            // tooltip.
            StringBuilder s = new StringBuilder();
            s.Append("Devicetype=");
            s.Append(strDeviceType);
            s.Append(Environment.NewLine);

            s.Append("Name=");
            s.Append(data.DeviceName);
            s.Append(Environment.NewLine);

            s.Append("PhyAddr=");
            s.Append(data.PhyAddress);
            s.Append(Environment.NewLine);

            s.Append("Firmwareversion=v");
            s.Append(data.FirmwareVersion);
            s.Append(Environment.NewLine);

            s.Append("MAC=");
            s.Append(data.MacAddress);
            s.Append(Environment.NewLine);

            s.Append("IpAddr=");
            s.Append(data.IpAddress);
            s.Append(Environment.NewLine);

            s.Append(data.ExtendedData);

            i.ToolTipText = s.ToString();

            lv.Items.Add(i);
        }
        /// <summary>
        /// Refreshes the row for strMacAddr in every given list, so one device shown in both a
        /// per-type list and the general list stays consistent. Each lv.Tag must hold a DeviceTypes
        /// value, or the cast throws. Only the first matching row in each list is updated, and its
        /// firmware status is recomputed against the available firmwares.
        /// </summary>
        public static void UpdateDeviceInfo(string strMacAddr, ListViewEx[] lvs, FirmwareFileSearch.FirmwareInfoDeviceType[] firmwares, DiscoveryClient.DiscoveryData data)
        {
            ListViewItem[] items;
            DeviceTypes dt;
            int ColNameIndex, ColPhyIndex, ColFirmwareVersionIndex, ColFirmwareStatusIndex, ColIPIndex, ColMACIndex;
            foreach (ListViewEx lv in lvs)
            {
                items = lv.Items.Find(strMacAddr, true);
                dt = (DeviceTypes)lv.Tag;

                // The defaults match the TGS/IPR/IPS layout.
                ColNameIndex = 1;
                ColPhyIndex = 2;
                ColFirmwareVersionIndex = 5;
                ColFirmwareStatusIndex = 6;
                ColIPIndex = 3;
                ColMACIndex = 4;
                switch (dt)
                {
                    // IGS lists have no name column, so the version and status indices move down
                    // by one, and the name write is skipped below.
                    case DeviceTypes.dtIGS:
                        ColPhyIndex = 1;
                        ColFirmwareVersionIndex = 4;
                        ColFirmwareStatusIndex = 5;
                        ColIPIndex = 2;
                        ColMACIndex = 3;
                        break;

                    // The general list has the extra device type column at index 1, so every index
                    // moves up by one.
                    case DeviceTypes.dtAll:
                        ColNameIndex = 2;
                        ColPhyIndex = 3;
                        ColFirmwareVersionIndex = 6;
                        ColFirmwareStatusIndex = 7;
                        ColIPIndex = 4;
                        ColMACIndex = 5;
                        break;
                }

                // A list that does not contain this MAC is left untouched.
                if (items.Length > 0)
                {
                    // For IGS, index 1 is not a name column, so the name is not written there.
                    if (dt != DeviceTypes.dtIGS)
                        items[0].SubItems[ColNameIndex].Text = data.DeviceName;
                    items[0].SubItems[ColFirmwareVersionIndex].Text = data.FirmwareVersion;
                    items[0].SubItems[ColFirmwareStatusIndex].Text = FirmwareFileSearch.CheckFirmwareStatus(firmwares, data.DeviceType, data.FirmwareVersion);
                    items[0].SubItems[ColIPIndex].Text = data.IpAddress;
                    items[0].SubItems[ColMACIndex].Text = data.MacAddress;
                    items[0].SubItems[ColPhyIndex].Text = data.PhyAddress;
                }
            }
        }
        /// <summary>
        /// Toggles sorting on a column. view.ListViewItemSorter must be a ListViewColumnSorter, or
        /// the cast fails. Clicking column 3 three times sorts it ascending, then descending, then
        /// ascending again. Clicking a different column always starts ascending.
        /// </summary>
        public static void SortListView(ListView view, int sortColumn)
        {
            ListViewColumnSorter sorter = (ListViewColumnSorter)view.ListViewItemSorter;

            // Determine what the last sort was. if the sort column selected
            // is the same, invert the sort order, otherwise, do a
            // standard ascending sort.
            if (sortColumn == sorter.SortColumn)
            {
                if (sorter.Order == SortOrder.Ascending)
                {
                    sorter.Order = SortOrder.Descending;
                }
                else
                {
                    sorter.Order = SortOrder.Ascending;
                }
            }
            else
            {
                sorter.SortColumn = sortColumn;
                sorter.Order = SortOrder.Ascending;
            }

            // Call the sort method to manually sort.
            view.Sort();
        }

        /// <summary>
        /// Highlights the rows of the given devices in every list. A null colour falls back to
        /// black text on LightSteelBlue, and a null bSelectItem leaves the selection as it is.
        /// </summary>
        public static void MarkListViewRows(MainForm.backgroundWorkerDeviceInfo[] devInfo, ref ListViewEx[] lvArr, Color? colRow, Color? colText, bool? bSelectItem = null)
        {
            ListViewItem[] items;
            foreach (ListView lv in lvArr)
            {
                foreach (MainForm.backgroundWorkerDeviceInfo dev in devInfo)
                {
                    items = lv.Items.Find(dev.DeviceMAC, true);
                    if (items.Length > 0)
                    {
                        // Selected is assigned only when it differs from the requested state.
                        if (bSelectItem.HasValue && items[0].Selected != bSelectItem.Value)
                            items[0].Selected = bSelectItem.Value;

                        if (colText.HasValue)
                            items[0].ForeColor = colText.Value;
                        else
                            items[0].ForeColor = Color.Black;

                        if (colRow.HasValue)
                            items[0].BackColor = colRow.Value;
                        else
                            items[0].BackColor = Color.LightSteelBlue;

                        //Update all subitems
                        foreach (ListViewItem.ListViewSubItem subItem in items[0].SubItems)
                        {
                            subItem.ForeColor = items[0].ForeColor;
                            subItem.BackColor = items[0].BackColor;
                        }
                    }
                }
                // Update repaints the invalidated areas at once, before the next list is
                // processed.
                lv.Update();
            }
        }
        /// <summary>
        /// Removes the embedded progress bar at colIndex from the row with this MAC. Nothing
        /// happens if there is no such row or the cell holds no ProgressBar.
        /// </summary>
        public static void RemoveProgressBar(ref ListViewEx lv, string macAddr, int colIndex)
        {
            ListViewItem[] items = lv.Items.Find(macAddr, true);
            if (items.Length > 0)
            {
                ProgressBar prog = lv.GetEmbeddedControl(colIndex, items[0].Index) as ProgressBar;
                if (prog != null)
                    lv.RemoveEmbeddedControl(prog);
            }
            lv.Update();
        }
        /// <summary>
        /// Clears every row's update status text and removes every progress bar in all lists.
        /// ProgBarIndex and ColIndex follow the layout chosen by lv.Tag: 7/8 by default, 6/7 for
        /// IGS and 8/9 for the general list, matching the rows that the Add methods build.
        /// </summary>
        public static void DeleteAllProgressBarCurrentActions(ref ListViewEx[] lvArr)
        {
            DeviceTypes dt;
            int ProgBarIndex;
            int ColIndex;
            ProgressBar pBar;

            foreach (ListViewEx lv in lvArr)
            {
                dt = (DeviceTypes)lv.Tag;

                ProgBarIndex = 7;
                ColIndex = 8;
                switch (dt)
                {
                    case DeviceTypes.dtIGS:
                        ProgBarIndex = 6;
                        ColIndex = 7;
                        break;

                    case DeviceTypes.dtAll:
                        ProgBarIndex = 8;
                        ColIndex = 9;
                        break;
                }

                foreach (ListViewItem lvItem in lv.Items)
                {
                    lvItem.SubItems[ColIndex].Text = "";
                    pBar = lv.GetEmbeddedControl(ProgBarIndex, lvItem.Index) as ProgressBar;
                    if (pBar != null)
                        lv.RemoveEmbeddedControl(pBar);
                }
                lv.Update();
            }
        }
        /// <summary>
        /// Resets row colours after highlighting. Rows whose DiscoveryData reports IsInLocalNetwork
        /// go back to black on the window colour. Rows with data outside the local network keep
        /// their current colours. Rows without DiscoveryData get only their background reset, and
        /// their text colour is kept.
        /// </summary>
        public static void ResetColorDeviceRow(ref ListViewEx[] lvArr, bool? bSelectItem = null)
        {
            ListViewItem lvItem;
            DiscoveryClient.DiscoveryData data;

            foreach (ListViewEx lv in lvArr)
            {
                if (lv.Items != null)
                {
                    foreach (ListViewItem item in lv.Items)
                    {
                        // bSelectItem works as in MarkListViewRows: null leaves the selection
                        // unchanged.
                        lvItem = item;
                        if (bSelectItem.HasValue && lvItem.Selected != bSelectItem.Value)
                            lvItem.Selected = bSelectItem.Value;

                        data = lvItem.Tag as DiscoveryClient.DiscoveryData;
                        if (data != null)
                        {
                            if (data.IsInLocalNetwork)
                            {
                                lvItem.ForeColor = Color.Black;
                                lvItem.BackColor = SystemColors.Window;

                                foreach (ListViewItem.ListViewSubItem subItem in lvItem.SubItems)
                                {
                                    subItem.ForeColor = lvItem.ForeColor;
                                    subItem.BackColor = lvItem.BackColor;
                                }
                            }
                        }
                        else
                        {
                            lvItem.BackColor = SystemColors.Window;
                            foreach (ListViewItem.ListViewSubItem subItem in lvItem.SubItems)
                            {
                                subItem.BackColor = lvItem.BackColor;
                            }
                        }
                    }
                    lv.Update();
                }
            }
        }
        /// <summary>
        /// Changes only the background of the first row matching the MAC, and its cells. Unlike the
        /// other helpers, it does not call Update, so the repaint happens whenever the control next
        /// paints.
        /// </summary>
        public static void ChangeColorDeviceRow(string strMac, ref ListViewEx lv, Color col)
        {
            ListViewItem[] items = lv.Items.Find(strMac, true);
            if (items.Length > 0)
            {
                items[0].BackColor = col;
                foreach (ListViewItem.ListViewSubItem subItem in items[0].SubItems)
                {
                    subItem.BackColor = items[0].BackColor;
                }
            }
        }
        /// <summary>
        /// Embeds a ProgressBar in the given column of the device's row. If that cell already holds
        /// a control, the existing one is kept, so repeated calls never stack bars.
        /// </summary>
        public static void CreateProgressbarDevice(string strMacAddr, int indexColumn, ref ListViewEx view)
        {
            ListViewItem[] items = view.Items.Find(strMacAddr, true);
            if (items.Length > 0)
            {
                ProgressBar pb = new ProgressBar();

                if (view.GetEmbeddedControl(indexColumn, items[0].Index) == null)
                    view.AddEmbeddedControl(pb, indexColumn, items[0].Index);
            }
        }
        /// <summary>
        /// Sets the bar's position for the device. The value must lie within the bar's Minimum to
        /// Maximum range (0 to 100 unless changed), or ProgressBar throws. Nothing happens if the
        /// row or the bar is missing.
        /// </summary>
        public static void UpdateProgressbarDevice(string strMacAddr, int indexColumn, ref ListViewEx view, int value)
        {
            ListViewItem[] items = view.Items.Find(strMacAddr, true);
            if (items.Length > 0)
            {
                ProgressBar pb = view.GetEmbeddedControl(indexColumn, items[0].Index) as ProgressBar;

                if (pb != null)
                    pb.Value = value;
            }
        }
    }
}
