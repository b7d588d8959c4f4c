using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LithiumateProGUI.Tests {
    public class ConfigureTests {
        static void EnterSettingsMode(Fenreza.LithiumateProGUI form, BmsStandIn bms, string password) {
            form.Call("ShowConfigTabMenuClick", null, EventArgs.Empty);
            using (new DialogAnswers(DialogAnswers.Enter(password))) form.Call("LockPictClick", null, EventArgs.Empty);
            bms.Poll(form);   // SetVars
            bms.Poll(form);   // GetVars
        }

        [Fact]
        public void SettingWrittenInSettingsModeIsReadBack() {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    bms.Connect(form);
                    EnterSettingsMode(form, bms, "1234");
                    Assert.True(form.Get<PictureBox>("unlockPictBox").Visible);
                    form.Get<TextBox>("vCellMaxBox").Text = "4.1";
                    form.Call("SaveConfigToBms", null, EventArgs.Empty);
                    bms.Poll(form);   // SetStngs
                    form.Get<TextBox>("vCellMaxBox").Text = "";
                    bms.Poll(form);   // GetStngs
                    Assert.Equal("4.10", form.Get<TextBox>("vCellMaxBox").Text);
                }
            });
        }

        [Fact]
        public void WrongPasswordLeavesSettingsModeOff() {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    bms.Connect(form);
                    EnterSettingsMode(form, bms, "4321");
                    Assert.False(form.Get<PictureBox>("unlockPictBox").Visible);
                    Assert.Equal("GetVars", BmsStandIn.State(form));
                }
            });
        }

        [Fact]
        public void SettingsShownAndTakenBackAreUnchanged() {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    string settings = bms.Send("s");
                    settings = settings.Substring(4, settings.Length - 7);
                    form.Set("configurationBuffer", settings);
                    form.Call("UpdateTabsFromConfigStngs");
                    form.Call("GetConfigFromForm");
                    Assert.Equal(settings, form.Get<string>("configurationBuffer"));
                }
            });
        }

        [Theory]
        [InlineData("vCellOVBox", "9", "4.55")]         // above the Tag's maximum
        [InlineData("vCellHighBox", "4.5", "4.19")]     // above the box it must stay below
        public void EntryBeyondItsLimitsIsClamped(string box, string entry, string clamped) {
            FormHarness.Run(form => {
                form.Call("LoadFactoryConfig", null, EventArgs.Empty);
                TextBox textBox = form.Get<TextBox>(box);
                textBox.Text = entry;
                using (var answers = new DialogAnswers(DialogAnswers.Close)) {
                    form.Call("TextBoxValidating", textBox, new CancelEventArgs());
                    Assert.Single(answers.Seen);
                }
                Assert.Equal(clamped, textBox.Text);
            });
        }

        [Theory]
        [InlineData("800", "")]
        [InlineData("7FF", "7FF")]
        public void CanIdOutsideElevenBitsIsCleared(string entry, string kept) {
            FormHarness.Run(form => {
                TextBox idBox = form.Get<TextBox>("custMsgIdBox");
                idBox.Text = entry;
                using (new DialogAnswers(DialogAnswers.Close)) form.Call("CanIdValidating", idBox, EventArgs.Empty);
                Assert.Equal(kept, idBox.Text);
            });
        }

        [Fact]
        public void SettingsSavedToAFileLoadBack() {
            FormHarness.Run(form => {
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
                try {
                    form.Call("LoadFactoryConfig", null, EventArgs.Empty);
                    form.Get<TextBox>("capacityNomBox").Text = "160";
                    string saved = null;
                    form.Get<SaveFileDialog>("saveConfigFileDialog").FileName = file;
                    using (new DialogAnswers(DialogAnswers.Click("Save")))
                        form.Call("SaveConfigToFile", null, EventArgs.Empty);
                    saved = form.Get<string>("configurationBuffer");
                    form.Call("LoadFactoryConfig", null, EventArgs.Empty);
                    form.Get<OpenFileDialog>("openConfigFileDialog").FileName = file;
                    using (new DialogAnswers(DialogAnswers.Click("Open")))
                        form.Call("LoadConfigFromFile", null, EventArgs.Empty);
                    Assert.Equal(saved, form.Get<string>("configurationBuffer"));
                    Assert.Equal("160", form.Get<TextBox>("capacityNomBox").Text);
                } finally { File.Delete(file); }
            });
        }
    }
}
