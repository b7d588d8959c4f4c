using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace LithiumateProGUI.Tests {
    public class CaptureAndUpgradeTests {
        [Fact]
        public void CaptureLinesHaveTheHeadersColumns() {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
                    try {
                        bms.Connect(form);
                        bms.Poll(form);
                        bms.Poll(form);   // cell voltages
                        form.Get<SaveFileDialog>("captureDataFileDialog").FileName = file;
                        using (new DialogAnswers(DialogAnswers.Click("Save")))
                            form.Call("CaptureDataFileMenuClick", null, EventArgs.Empty);
                        form.Call("CaptureDataStartMenuClick", null, EventArgs.Empty);
                        Assert.True(form.Get<ToolStripMenuItem>("captureDataStopMenuItem").Enabled);
                        // Three captures after the header give four lines. Each line must have as
                        // many tab-separated fields as the header, and the last row starts with
                        // its count of 3.
                        for (int i = 0; i < 3; i++) form.Call("CaptureData");
                        string[] lines = File.ReadAllLines(file);
                        Assert.Equal(4, lines.Length);
                        int columns = lines[0].Split('\t').Length;
                        Assert.Equal(13 + 12, columns);
                        Assert.All(lines.Skip(1), line => Assert.Equal(columns, line.Split('\t').Length));
                        Assert.StartsWith("3\t", lines[3]);
                        Assert.EndsWith("\t3.7", lines[3]);
                    } finally { File.Delete(file); }
                }
            });
        }

        [Theory]
        [InlineData("777", "777")]
        [InlineData(null, "")]
        public void BlankSerialNumberIsAskedForAndWritten(string entered, string shown) {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    // An FFFF serial number counts as blank, so connecting brings up the prompt.
                    bms.SetData("identity", "0200E2FFFF");
                    using (new DialogAnswers(entered == null ? (Action<Form>)DialogAnswers.Close : DialogAnswers.Enter(entered)))
                        bms.Connect(form);
                    // This extra poll is the one expected to write the entered serial. Closing the
                    // prompt instead leaves the identity as it was and the serial empty.
                    bms.Poll(form);
                    Assert.Contains(shown == "" ? "0200E2FFFF" : "0200E20309", bms.Send("q"));   // 777 is 0309 hex
                    Assert.Equal(shown, form.Get<string>("serialNumber"));
                }
            });
        }

        /// <summary>An Intel HEX file of 16-byte data records, then the end record.</summary>
        static string[] HexFile(int blocks) {
            var lines = new string[blocks + 1];
            for (int b = 0; b < blocks; b++) {
                // The record header is 0x10 data bytes, the address 16 × block wrapped to 16 bits,
                // and record type 00.
                var record = new StringBuilder("10" + (16 * b % 65536).ToString("X4") + "00");
                for (int i = 0; i < 16; i++) record.Append(((b + i) % 256).ToString("X2"));
                int sum = 0;
                for (int i = 0; i < record.Length; i += 2) sum += Convert.ToInt32(record.ToString(i, 2), 16);
                // The checksum is the two's complement of the byte sum. For block 0 the bytes 10,
                // 00, 00, 00 and 00 to 0F add to 136, giving (256 − 136) % 256 = 120, or 78 hex.
                lines[b] = ":" + record + ((256 - sum % 256) % 256).ToString("X2");
            }
            // The end-of-file record.
            lines[blocks] = ":00000001FF";
            return lines;
        }

        /// <summary>Picks an upgrade file from the BMS menu; returns the texts of the dialogs seen.</summary>
        static System.Collections.Generic.List<string> Upgrade(Fenreza.LithiumateProGUI form, string[] hexLines, params Action<Form>[] answers) {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".hex");
            File.WriteAllLines(file, hexLines);
            try {
                form.Get<OpenFileDialog>("openUpgrFileDialog").FileName = file;
                // The first answer is for the file dialog; the caller's answers follow for the
                // dialogs after it.
                using (var dialogs = new DialogAnswers(new[] { DialogAnswers.Click("Open") }.Concat(answers).ToArray())) {
                    form.Call("UpgradeSoftwareMenuClick", null, EventArgs.Empty);
                    return dialogs.Seen;
                }
            } finally { File.Delete(file); }
        }

        [Fact]
        public void UpgradeSendsEveryBlockAndShowsTheResult() {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    bms.Connect(form);
                    // Sets byte 0x20 to 01 in a 0x21-byte variables buffer, with every other byte
                    // zero.
                    form.Set("variablesBuffer", "01".PadLeft(0x21 * 2, '0'));   // settings mode
                    string result = null;
                    Upgrade(form, HexFile(257), dialog => {
                        bms.Poll(form);   // UpgradePgmPrep
                        bms.Poll(form);   // U, 257 V, W and the answer
                        result = dialog.Controls.Find("resultLbl", false)[0].Text;
                        ((Button)dialog.CancelButton).PerformClick();
                    });
                    Assert.StartsWith("Done", result);
                    // After the upgrade the form schedules GetConst as its next state.
                    Assert.Equal("GetConst", form.Get<object>("nextCommToBmsState").ToString());
                    string sent = form.Get<TextBox>("txToBmsTextArea").Text;
                    // 257 blocks are 0101 hex.
                    Assert.Contains("U020101", sent);   // the block count, high byte first
                    // One V is expected per data record.
                    Assert.Equal(257, sent.Count(c => c == 'V'));
                }
            });
        }

        [Theory]
        [InlineData(1, 43, "Checksum error")]
        [InlineData(1, 8, "Not 00 type")]
        [InlineData(2, 0, "Wrong lenght")]
        public void CorruptUpgradeFileIsRefusedWithItsReason(int line, int position, string reason) {
            FormHarness.Run(form => {
                form.Set("variablesBuffer", "01".PadLeft(0x21 * 2, '0'));
                string[] hexLines = HexFile(3);
                // Position counts from 1, so position − 1 is the index of the character replaced
                // by '1'. A record is 43 characters: the colon, the length at 1–2, the address at
                // 3–6, the type at 7–8, the data, then the checksum at 41–42. Position 43 alters
                // the last checksum digit, 8 turns the type into 10, and 0 drops the colon and
                // first length digit.
                hexLines[line] = position == 0 ? hexLines[line].Substring(2)
                                               : hexLines[line].Substring(0, position - 1) + "1" + hexLines[line].Substring(position);
                // Seen[1] is the first dialog after the file dialog, the refusal with its reason.
                Assert.EndsWith(reason, Upgrade(form, hexLines, DialogAnswers.Close)[1]);
                // A refused file schedules nothing and leaves the form out of the upgrade state.
                Assert.Equal("NoNewCommState", form.Get<object>("nextCommToBmsState").ToString());
                Assert.NotEqual("UpgradePgmPrep", BmsStandIn.State(form));
            });
        }
    }
}
