using System.Windows.Forms;
using Xunit;

namespace ZenroTix.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void WindowOpens()
        {
            MainForm form = FormHost.Ui(() => { MainForm f = new MainForm(); f.Show(); return f; });
            TabControl tabs = FormHost.Field<TabControl>(form, "tcDevices");
            Assert.Equal(7, FormHost.Ui(() => tabs.TabPages.Count));
            FormHost.Ui(() => form.Close());
        }
    }
}
