/*
 * The small dialogs of the main window: the confirmation before an update with the number of
 * devices, the second warning when a device would get older firmware, and the note that a new
 * language applies at the next start. Each shows one localised text and its buttons, and
 * ShowDialog returns the clicked button's DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZenroTix
{
    /// <summary>
    /// OK goes on with the update of count devices; Cancel stops it.
    /// </summary>
    public class StartUpdateWarningForm : Form
    {
        public StartUpdateWarningForm(int count)
        {
            MessageForm.Build(this, string.Format(ResourcenLoader.GetString("StartUpdateWarningForm_text"), count),
                DialogResult.OK, DialogResult.Cancel);
        }
    }

    /// <summary>
    /// Yes updates even to older firmware; No stops the update.
    /// </summary>
    public class DowngradeWarningForm : Form
    {
        public DowngradeWarningForm()
        {
            MessageForm.Build(this, ResourcenLoader.GetString("DowngradeWarningForm_text"), DialogResult.Yes, DialogResult.No);
        }
    }

    /// <summary>
    /// Tells that the chosen language applies at the next start.
    /// </summary>
    public class LanguageChangedForm : Form
    {
        public LanguageChangedForm()
        {
            MessageForm.Build(this, ResourcenLoader.GetString("LanguageChangedForm_text"), DialogResult.OK);
        }
    }

    internal static class MessageForm
    {
        /// <summary>
        /// Lays out a fixed dialog: the text on top, one button per result below it, the first
        /// button as the default and the last one as the cancel button.
        /// </summary>
        public static void Build(Form form, string text, params DialogResult[] results)
        {
            form.Text = ResourcenLoader.GetString("MainFormTitle");
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterParent;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.ClientSize = new Size(400, 140);
            form.Controls.Add(new Label { Text = text, Location = new Point(12, 12), Size = new Size(376, 80) });
            for (int i = 0; i < results.Length; i++)
            {
                Button button = new Button
                {
                    Text = ResourcenLoader.GetString("button_" + results[i]),
                    DialogResult = results[i],
                    Location = new Point(400 - (results.Length - i) * 92, 104),
                    Size = new Size(80, 25)
                };
                form.Controls.Add(button);
                if (i == 0)
                {
                    form.AcceptButton = button;
                }
                form.CancelButton = button;
            }
        }
    }
}
