/*
 * Stand-in for an outside control library: a ListView that can lay other controls (the update
 * progress bars) over single cells. A control is tied to a row's item and a column, so it stays
 * with its row when the list is sorted. A timer places every embedded control over its cell's
 * bounds ten times a second while any is embedded, so it follows scrolling, column resizing and
 * reordering, sorting and resizing the same way on Windows and under Mono. A control whose row
 * is scrolled above the first visible row is moved out of sight; one whose row left the list is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ListViewEmbeddedControls
{
    public class ListViewEx : ListView
    {
        private class EmbeddedControl
        {
            public Control Control;
            public int Column;
            public ListViewItem Item;
        }

        private List<EmbeddedControl> _embeddedControls = new List<EmbeddedControl>();
        private Timer _layoutTimer = new Timer();

        public ListViewEx()
        {
            _layoutTimer.Interval = 100;
            _layoutTimer.Tick += new EventHandler(LayoutTimer_Tick);
        }

        /// <summary>
        /// Lays control over the cell in column of the item now at index row.
        /// </summary>
        public void AddEmbeddedControl(Control control, int column, int row)
        {
            EmbeddedControl embedded = new EmbeddedControl();
            embedded.Control = control;
            embedded.Column = column;
            embedded.Item = Items[row];
            _embeddedControls.Add(embedded);
            Controls.Add(control);
            PlaceEmbeddedControls();
            _layoutTimer.Start();
        }

        /// <summary>
        /// Returns the control over the cell in column of the item now at index row, or null.
        /// </summary>
        public Control GetEmbeddedControl(int column, int row)
        {
            foreach (EmbeddedControl embedded in _embeddedControls)
            {
                if (embedded.Column == column && embedded.Item.ListView == this && embedded.Item.Index == row)
                    return embedded.Control;
            }
            return null;
        }

        /// <summary>
        /// Takes control off the list; the control itself is left to the caller.
        /// </summary>
        public void RemoveEmbeddedControl(Control control)
        {
            _embeddedControls.RemoveAll(delegate(EmbeddedControl embedded) { return embedded.Control == control; });
            Controls.Remove(control);
            if (_embeddedControls.Count == 0)
                _layoutTimer.Stop();
        }

        private void LayoutTimer_Tick(object sender, EventArgs e)
        {
            PlaceEmbeddedControls();
        }

        /// <summary>
        /// Moves each control onto its cell, setting Bounds only when they change.
        /// </summary>
        private void PlaceEmbeddedControls()
        {
            ListViewItem topItem = Items.Count > 0 ? TopItem : null;
            foreach (EmbeddedControl embedded in _embeddedControls.ToArray())
            {
                if (embedded.Item.ListView != this)
                {
                    // The row was removed or the list cleared.
                    RemoveEmbeddedControl(embedded.Control);
                    continue;
                }
                Rectangle bounds = embedded.Item.SubItems[embedded.Column].Bounds;
                // A row scrolled up under the header is moved out of sight above the list;
                // toggling Visible instead leaves the control undrawn under Mono.
                if (topItem == null || bounds.Top < topItem.Bounds.Top)
                    bounds.Y = -bounds.Height;
                if (embedded.Control.Bounds != bounds)
                    embedded.Control.Bounds = bounds;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _layoutTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
