/*
 * Tests the configuration tab. GetConfigFromForm packs the setting boxes into the hex
 * configurationBuffer, UpdateTabsFromConfigStngs unpacks it, and polls in the SetStngs and
 * GetStngs states move it to and from the BMS. Writing to the BMS first needs settings mode.
 * EnterSettingsMode gets it by answering the lock picture's password prompt and then polling
 * SetVars and GetVars. Other tests cover clamping on validation, presets that fill groups of
 * boxes, factory defaults per revision, clearing cells followed by a reset, file save and load,
 * and the curve pictures drawn from slider values.
 */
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
            // The password exchange takes these two polls before the lock picture shows the
            // outcome.
            bms.Poll(form);   // SetVars
            bms.Poll(form);   // GetVars
        }

        [Fact]
        public void SettingWrittenInSettingsModeIsReadBack() {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    bms.Connect(form);
                    EnterSettingsMode(form, bms, "1234");
                    // The unlocked picture shows that settings mode is on.
                    Assert.True(form.Get<PictureBox>("unlockPictBox").Visible);
                    TextBox vCellMaxBox = form.Get<TextBox>("vCellMaxBox");
                    vCellMaxBox.Text = "4.1";
                    // A key press in a setting box marks the write button orange as unsaved.
                    vCellMaxBox.Call("OnKeyPress", new KeyPressEventArgs('1'));
                    Button writeBtn = form.Get<Button>("writeConfigToBmsBtn");
                    Assert.Equal(System.Drawing.Color.Orange, writeBtn.BackColor);
                    form.Call("SaveConfigToBms", null, EventArgs.Empty);
                    // Saving clears the mark and queues the write, which the next poll carries
                    // out.
                    Assert.NotEqual(System.Drawing.Color.Orange, writeBtn.BackColor);
                    bms.Poll(form);   // SetStngs
                    // Blanking the box proves that the value shown next is the one read back,
                    // formatted to two decimals.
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
                    // A rejected password returns polling to GetVars.
                    Assert.Equal("GetVars", BmsStandIn.State(form));
                }
            });
        }

        [Fact]
        public void NewPasswordIsClampedWhenItsBoxIsLeft() {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    bms.Connect(form);
                    EnterSettingsMode(form, bms, "1234");
                    string shown = null;
                    using (new DialogAnswers(dialog => {
                        Control box = dialog.Controls.Find("entryBox", true)[0];
                        // 70000 is beyond 16 bits, so validation clamps it to 65535.
                        box.Text = "70000";
                        dialog.ValidateChildren();
                        shown = box.Text;
                        ((Button)dialog.AcceptButton).PerformClick();
                    })) form.Call("LockPictClick", null, EventArgs.Empty);
                    Assert.Equal("65535", shown);
                }
            });
        }

        [Fact]
        public void SettingsShownAndTakenBackAreUnchanged() {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    string settings = bms.Send("s");
                    // Drops the four-character '|s' and length header, and the last three
                    // characters: the checksum byte and the closing '|'.
                    settings = settings.Substring(4, settings.Length - 7);
                    form.Set("configurationBuffer", settings);
                    form.Call("UpdateTabsFromConfigStngs");
                    form.Call("GetConfigFromForm");
                    // The boxes must hold every setting exactly, so unpacking and repacking gives
                    // back the same hex.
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
                    // Validation shows one dialog about the limit and writes the clamped value
                    // back to the box.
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
                // Eleven-bit IDs end at 7FF, so 800 is cleared.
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
                    // Saving packs the form into configurationBuffer, so the buffer is read after
                    // the save.
                    saved = form.Get<string>("configurationBuffer");
                    // Resetting to factory values first makes the reload visible in both the
                    // buffer and the box.
                    form.Call("LoadFactoryConfig", null, EventArgs.Empty);
                    form.Get<OpenFileDialog>("openConfigFileDialog").FileName = file;
                    using (new DialogAnswers(DialogAnswers.Click("Open")))
                        form.Call("LoadConfigFromFile", null, EventArgs.Empty);
                    Assert.Equal(saved, form.Get<string>("configurationBuffer"));
                    Assert.Equal("160", form.Get<TextBox>("capacityNomBox").Text);
                } finally { File.Delete(file); }
            });
        }
    
        [Theory]
        [InlineData("00E2", "B8", 115)]
        [InlineData("00CC", "A8", 114)]   // 2.04 takes the settings without the curve parameters
        public void ClearedCellsAreWrittenThenTheBmsIsReset(string revision, string settingsBytes, int variablesBytes) {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    bms.SetData("identity", "02" + revision + "04D2");
                    bms.SetData("settings", bms.Send("s").Substring(4, 2 * Convert.ToInt32(settingsBytes, 16)));
                    bms.SetData("variables", bms.Send("x").Substring(4, 2 * variablesBytes));
                    bms.Connect(form);
                    EnterSettingsMode(form, bms, "1234");
                    form.Get<TextBox>("tbBankCells12Box").Text = "4";
                    // Clearing cells is expected to lead through the ReLearn and ResetBMS states,
                    // one poll each.
                    form.Call("ClearCellsBtnClick", null, EventArgs.Empty);
                    bms.Poll(form);   // ReLearn
                    // The settings written start with 32 zero bytes after the header, at either
                    // revision's size.
                    Assert.StartsWith("|s" + settingsBytes + new string('0', 64), bms.Send("s"));
                    bms.Poll(form);   // ResetBMS
                    // After the reset the form starts over at GetConst.
                    Assert.Equal("GetConst", BmsStandIn.State(form));
                    Assert.StartsWith("|x" + variablesBytes.ToString("X2") + "00", bms.Send("x"));
                }
            });
        }

        [Theory]
        [InlineData(1, 256, "FF")]
        [InlineData(2, 65536, "FFFF")]
        public void StuffedValueIsCappedAtWhatItsBytesHold(int bytes, int value, string stored) {
            FormHarness.Run(form => {
                // An array is passed so the first argument, as updated by the call, can be read
                // back from args[0]. Offset 01 is byte 1, so hex characters 2 onward.
                object[] args = { "000000", value, "01", bytes };
                form.Call("StuffDataInt", args);
                // 256 does not fit one byte and 65536 does not fit two, so each is stored as all
                // FF.
                Assert.Equal(stored, ((string)args[0]).Substring(2, 2 * bytes));
            });
        }

        [Fact]
        public void ChemistryPresetFillsTheLimitsAndIsWritten() {
            FormHarness.Run(form => {
                // The LFP button fills the cell and temperature limits and schedules SetStngs to
                // write them.
                form.Call("CellChemBtnClick", form.Get<Button>("lfpChemBtn"), EventArgs.Empty);
                Assert.Equal("3.6", form.Get<TextBox>("vCellMaxBox").Text);
                Assert.Equal("-30", form.Get<TextBox>("dchMinTempBox").Text);
                Assert.Equal("SetStngs", form.Get<object>("nextCommToBmsState").ToString());
            });
        }

        [Fact]
        public void CurrentSensorPresetsAndZeroing() {
            FormHarness.Run(form => {
                form.Call("LoadFactoryConfig", null, EventArgs.Empty);
                form.Get<ComboBox>("srcCurrSnsrInCmbBox").SelectedIndex = 1;
                // Index 1 selects the source current input; the 200 preset then gives gain 50 and
                // offset 0.
                form.Call("CurSnsPresetClick", form.Get<Button>("sourcePreset200Btn"), EventArgs.Empty);
                Assert.Equal("50", form.Get<TextBox>("sourceCurGainBox").Text);
                Assert.Equal("0", form.Get<TextBox>("sourceCurOfstBox").Text);
                form.Call("CurSnsPresetClick", form.Get<Button>("loadPreset20Btn"), EventArgs.Empty);
                Assert.Equal("10", form.Get<TextBox>("loadCurGainBox").Text);
                // The 20 preset on the load side gives gain 10 and offset 4095.
                Assert.Equal("4095", form.Get<TextBox>("loadCurOfstBox").Text);
                form.Get<TextBox>("loadCurRdngBox").Text = "2051";
                // Zeroing copies the present reading, 2051, into the offset.
                form.Call("ZeroLoadCurSnsClick", null, EventArgs.Empty);
                Assert.Equal("2051", form.Get<TextBox>("loadCurOfstBox").Text);
            });
        }

        [Fact]
        public void ChargerPresetFillsTheSourceCurrentMessage() {
            FormHarness.Run(form => {
                ComboBox charger = form.Get<ComboBox>("canChargerCmbBox");
                // Charger entry 3 fills the source current message's ID and units, and the source
                // current gain.
                charger.SelectedIndex = 3;
                form.Call("CanChargerChanged", charger, EventArgs.Empty);
                Assert.Equal("616", form.Get<TextBox>("sourceCurrMsgIdBox").Text);
                Assert.Equal("700", form.Get<TextBox>("sourceCurrMsgUnitsBox").Text);
                Assert.Equal("50", form.Get<TextBox>("sourceCurGainBox").Text);
            });
        }

        [Fact]
        public void NominalCapacitySetsTheCurrentsAndResistance() {
            FormHarness.Run(form => {
                form.Call("LoadFactoryConfig", null, EventArgs.Empty);
                TextBox capacity = form.Get<TextBox>("capacityNomBox2");
                capacity.Text = "200";
                // Validating the second capacity box mirrors it to the first and derives the
                // currents. Peak charge becomes 3 × 200 = 600, continuous discharge equals the
                // capacity, and the nominal resistance becomes 0.5.
                form.Call("CapacityNomBoxChanged", capacity, new CancelEventArgs());
                Assert.Equal("200", form.Get<TextBox>("capacityNomBox").Text);
                Assert.Equal("600", form.Get<TextBox>("chgPeakCurrBox").Text);
                Assert.Equal("200", form.Get<TextBox>("dchContCurrBox").Text);
                Assert.Equal("0.5", form.Get<TextBox>("nomResBox").Text);
            });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FactorySettingsFollowTheRevision(bool rev205) {
            FormHarness.Run(form => {
                // The 2.05 flag decides whether the curve parameters get factory values or stay 0.
                // The buffer is 184 bytes either way.
                form.Set("swrRevLevel205", rev205);
                form.Call("LoadFactoryConfig", null, EventArgs.Empty);
                Assert.Equal(2 * 184, form.Get<string>("configurationBuffer").Length);
                Assert.Equal("4.20", form.Get<TextBox>("vCellMaxBox").Text);
                Assert.Equal(rev205 ? "5" : "0", form.Get<TextBox>("resVsTempSlopeBox").Text);
                Assert.Equal(rev205 ? "20" : "0", form.Get<TextBox>("ocvCoeffSlopeBox").Text);
            });
        }

        [Theory]
        [InlineData("ResVsTemperChanged", "resVsTempSlopeSlider", "resVsTempCornerSlider", "resVsTempDltResSlider", "nomResCurvePixBox")]
        [InlineData("ResVsSocChanged", "resVsSocSlopeSlider", "resVsSocCornerSlider", "resVsSocDltResSlider", "resVsSocPixBox")]
        [InlineData("OcvCoeffChanged", "ocvCoeffSlopeSlider", "ocvCoeffCornerSlider", "ocvCoeffFullSlider", "ocvCoeffPixBox")]
        public void CurveFitsItsPictureAtTheSliderEnds(string handler, string slider1, string slider2, string slider3, string pictureBox) {
            FormHarness.Run(form => {
                // Each curve is drawn twice: with all three sliders at their minimum, then at
                // their maximum.
                foreach (bool atMaximum in new[] { false, true }) {
                    foreach (string name in new[] { slider1, slider2, slider3 }) {
                        TrackBar slider = form.Get<TrackBar>(name);
                        slider.Value = atMaximum ? slider.Maximum : slider.Minimum;
                    }
                    form.Call(handler, null, EventArgs.Empty);
                    var image = (System.Drawing.Bitmap)form.Get<PictureBox>(pictureBox).Image;
                    bool drawn = false;
                    // Searches for any pixel with full blue and no red, stopping at the first one
                    // found; one must exist at both slider extremes.
                    for (int x = 0; x < image.Width && !drawn; x++)
                        for (int y = 0; y < image.Height && !drawn; y++)
                            drawn = image.GetPixel(x, y).B == 255 && image.GetPixel(x, y).R == 0;
                    Assert.True(drawn);
                }
            });
        }
    }
}
