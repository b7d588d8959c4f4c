/*
 * Exercises the CAN panel through its own click, key and timer handlers. Init picks the read mode
 * (manual, event or timer) and initialises the channel. Write fills the ID, length and data boxes
 * and sends one frame. Rows ticks the display timer before reading the message list. The tests
 * expect frames written on the channel to be read back, the channel's status to follow init and
 * release, and only one-byte frames on ID 680 to reach the BMS terminal.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LithiumateProGUI.Tests {
    public class CanTests {
        /// <summary>
        /// Only as many data boxes are filled as values are given. The tests rely on the length
        /// box, not on the number of values, to set the frame size.
        /// </summary>
        static void Write(Fenreza.LithiumateProGUI form, string id, int length, params string[] data) {
            form.Get<TextBox>("txtID").Text = id;
            form.Get<NumericUpDown>("nudLength").Value = length;
            for (int i = 0; i < data.Length; i++) form.Get<TextBox>("txtData" + i).Text = data[i];
            form.Call("btnWrite_Click", null, EventArgs.Empty);
        }

        static ListView Rows(Fenreza.LithiumateProGUI form) {
            // The message list is refreshed by this timer handler, so it is ticked before every
            // look at the rows.
            form.Call("canDisplayTmrTick", null, EventArgs.Empty);
            return form.Get<ListView>("lstMessages");
        }

        static void Init(Fenreza.LithiumateProGUI form, string reader) {
            form.Get<RadioButton>(reader).Checked = true;
            form.Call("btnInit_Click", null, EventArgs.Empty);
        }

        [Fact]
        public void ChannelInitStatusAndRelease() {
            FormHarness.Run(form => {
                ListBox info = form.Get<ListBox>("lbxInfo");
                Init(form, "rdbManual");
                Assert.True(form.Get<Button>("btnRelease").Enabled);
                Assert.True(form.Get<Button>("btnRead").Enabled);
                form.Call("btnStatus_Click", null, EventArgs.Empty);
                // Status text is appended to the info list, so the newest line is the last item.
                Assert.StartsWith("Status: PCAN_ERROR_OK", (string)info.Items[info.Items.Count - 1]);
                form.Call("btnRelease_Click", null, EventArgs.Empty);
                form.Call("btnStatus_Click", null, EventArgs.Empty);
                // After release the channel reports it is no longer initialised, and the Read
                // button is disabled again.
                Assert.StartsWith("Status: PCAN_ERROR_INITIALIZE", (string)info.Items[info.Items.Count - 1]);
                Assert.False(form.Get<Button>("btnRead").Enabled);
            }) ;
        }

        [Fact]
        public void WriteOnAnUninitializedChannelReportsTheError() {
            FormHarness.Run(form => {
                var answers = new DialogAnswers(DialogAnswers.Close);
                // The dialog is closed as it appears; exactly one must be seen, carrying this
                // text.
                using (answers) Write(form, "100", 1, "01");
                Assert.Equal("The channel is not initialized", answers.Seen.Single());
            });
        }

        [Fact]
        public void FramesWrittenAreReadByHandOneRowAnId() {
            FormHarness.Run(form => {
                Init(form, "rdbManual");
                Write(form, "123", 3, "01", "02", "03");
                Write(form, "123", 3, "04", "05", "06");
                form.Get<CheckBox>("chbExtended").Checked = true;
                Write(form, "00001ABC", 8, "11", "22", "33", "44", "55", "66", "77", "88");
                form.Get<CheckBox>("chbExtended").Checked = false;
                form.Get<CheckBox>("chbRemote").Checked = true;
                Write(form, "7FF", 2);
                form.Call("btnRead_Click", null, EventArgs.Empty);
                ListView rows = Rows(form);
                // The two frames on 123h share one row, so four writes give three rows.
                Assert.Equal(3, rows.Items.Count);
                string[] first = rows.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
                // The row for 123h keeps the latest data, 04 05 06, and a count of 2 for the two
                // frames with that ID.
                Assert.Equal(new[] { "STANDARD", "123h", "3", "04 05 06", "2" }, first.Take(5));
                Assert.Equal("00001ABCh", rows.Items[1].SubItems[1].Text);
                // The remote-request frame, written with length 2 but no data values, is marked
                // RTR.
                Assert.Equal("STANDARD/RTR", rows.Items[2].SubItems[0].Text);
                form.Call("lstMessages_DoubleClick", null, EventArgs.Empty);
                // Double-clicking the list empties it.
                Assert.Empty(Rows(form).Items);
                form.Call("btnRelease_Click", null, EventArgs.Empty);
            });
        }

        [Fact]
        public void ReadThreadHandsBmsTextToTheTerminal() {
            FormHarness.Run(form => {
                Init(form, "rdbEvent");
                Write(form, "680", 1, "41");
                // Waits up to 50 rounds of 20 ms, pumping the message loop each round so the event
                // reader's work can reach the list.
                for (int i = 0; i < 50 && Rows(form).Items.Count == 0; i++) {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                }
                Application.DoEvents();
                Assert.Single(Rows(form).Items);
                // The single 0x41 data byte appears in the terminal as the character A, and the
                // form has switched to CAN mode.
                Assert.Equal("A", form.Get<TextBox>("rxFromBmsTextArea").Text);
                Assert.True(form.Get<bool>("canMode"));
                form.Call("btnRelease_Click", null, EventArgs.Empty);
            });
        }

        [Fact]
        public void NoReadingGoesOnAfterReleaseFromTheThread() {
            FormHarness.Run(form => {
                Init(form, "rdbManual");
                // Switching to event mode just before release checks that no reading keeps logging
                // once the channel is gone. Channel released must still be the last info line
                // after 200 ms of pumping.
                form.Get<RadioButton>("rdbEvent").Checked = true;
                form.Call("btnRelease_Click", null, EventArgs.Empty);
                for (int i = 0; i < 10; i++) {
                    System.Threading.Thread.Sleep(20);
                    Application.DoEvents();
                }
                ListBox info = form.Get<ListBox>("lbxInfo");
                Assert.Equal("Channel released", info.Items[info.Items.Count - 1]);
            });
        }

        [Theory]
        [InlineData("680", 1, "A")]
        [InlineData("680", 2, "")]
        [InlineData("681", 1, "")]
        public void OnlyOneByteFramesOf680CarryBmsText(string id, int length, string text) {
            FormHarness.Run(form => {
                Init(form, "rdbTimer");
                // Both data values are always passed, but the length decides how many bytes go
                // out. With a length of 1 only 0x41 is sent.
                Write(form, id, length, "41", "42");
                // In timer mode, reading happens on this tick.
                form.Call("canReadTmrTick", null, EventArgs.Empty);
                Assert.Equal(text, form.Get<TextBox>("rxFromBmsTextArea").Text);
                form.Call("btnRelease_Click", null, EventArgs.Empty);
            });
        }

        [Fact]
        public void IdAndDataBoxesAreKeptValid() {
            FormHarness.Run(form => {
                var key = new KeyPressEventArgs('G');
                // A non-hex key is marked handled, so it is swallowed.
                form.Call("txtID_KeyPress", null, key);
                Assert.True(key.Handled);
                TextBox id = form.Get<TextBox>("txtID");
                id.Text = "9";
                form.Call("txtID_Leave", null, EventArgs.Empty);
                // Leaving the box pads a standard ID to three hex digits.
                Assert.Equal("009", id.Text);
                form.Get<CheckBox>("chbExtended").Checked = true;
                // Turning extended on pads the ID to eight digits.
                Assert.Equal("00000009", id.Text);
                // A five-digit value is too wide for 11 bits, so turning extended off sets it to
                // the maximum, 7FF.
                id.Text = "12345";
                form.Get<CheckBox>("chbExtended").Checked = false;
                Assert.Equal("7FF", id.Text);
                TextBox data = form.Get<TextBox>("txtData3");
                data.Text = "F";
                // The shared leave handler works on its sender, here the fourth data box, and pads
                // it to two digits.
                form.Call("txtData0_Leave", data, EventArgs.Empty);
                Assert.Equal("0F", data.Text);
            });
        }
    }
}
