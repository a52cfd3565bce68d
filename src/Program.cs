/*
 * Starts the tool: the main window on the single-threaded apartment that Windows Forms needs.
 */
using System;
using System.Windows.Forms;

namespace ZenroTix
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
