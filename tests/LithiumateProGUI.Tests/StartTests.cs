using System.Windows.Forms;
using Xunit;

namespace LithiumateProGUI.Tests {
    public class StartTests {
        [Fact]
        public void FormOpensWithItsTabsAndRestoresSavedPreferences() {
            FormHarness.Run(form => {
                var main = form.Get<TabControl>("tabCtrlMain");
                Assert.Equal(new[] { "TabMonitor", "TabConfigure", "tabTest" },
                             new[] { main.TabPages[0].Name, main.TabPages[1].Name, main.TabPages[2].Name });
                form.Get<ToolStripMenuItem>("showPeakValuesMenuItem").Checked = true;
                FormHarness.ClickMenu(form, "viewMenu", "tripMeterMenuItem", "trip50kWhMenuItem");
                form.Call("SaveAppPreferences");
            });
            try {
                // A fresh form instance must read the values back from saved settings, proving
                // they persisted rather than lingering in the first form's state.
                FormHarness.Run(form => {
                    Assert.True(form.Get<ToolStripMenuItem>("showPeakValuesMenuItem").Checked);
                    Assert.True(form.Get<ToolStripMenuItem>("trip50kWhMenuItem").Checked);
                    Assert.False(form.Get<ToolStripMenuItem>("trip10kWhMenuItem").Checked);
                });
            } finally {
                // Runs even when an assertion fails, so the saved preferences never leak into
                // later tests.
                Fenreza.Properties.Settings.Default.Reset();
            }
        }
    }
}
