/*
 * The firmware combo box of the Common tab. Besides its items it remembers the index of the
 * newest firmware and the last accepted choice, which cbFirmware_SelectedIndexChanged compares
 * to snap a refused pick back. The designer sets it to OwnerDrawFixed, so it draws its own items.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZenroTix
{
    public class ComboBoxEx : ComboBox
    {
        public bool AllowChoosingOlderFirmware { get; set; }
        public int MostRecentFirmwareIndex { get; set; } = -1;
        public int PrevIndex { get; set; } = -1;

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0)
            {
                TextRenderer.DrawText(e.Graphics, Items[e.Index].ToString(), e.Font, e.Bounds, e.ForeColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            }
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }
    }
}
