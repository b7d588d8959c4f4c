using System.Windows.Forms;
using Xunit;

namespace LithiumateProGUI.Tests {
    public class BmsConnectionTests {
        [Fact]
        public void FindsTheBmsAndShowsWhatItMeasures() {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    bms.Connect(form);
                    // Connect's four polls should end in the steady variables-polling state.
                    Assert.Equal("GetVars", BmsStandIn.State(form));
                    string info = form.Get<Label>("bmsInfoLbl").Text;
                    Assert.Contains("1234", info);
                    Assert.Contains("2.26", info);
                    Assert.Equal("44.4", form.Get<TextBox>("packVtgBox").Text);
                    Assert.Equal("80", form.Get<TextBox>("socBox").Text);
                    Assert.Equal("3.65", form.Get<TextBox>("minCellVtgBox").Text);
                    Assert.Equal("3.75", form.Get<TextBox>("maxCellVtgBox").Text);

                    // A value changed in the stand-in's file shows on the next poll.
                    string variables = form.Get<string>("variablesBuffer");
                    // Each byte is two hex characters, so this replaces only the byte at offset
                    // 0x0E, with 0x64 (100). The test expects the state-of-charge box to read 50
                    // after the next poll.
                    bms.SetData("variables", variables.Substring(0, 0x0E * 2) + "64" + variables.Substring(0x0F * 2));
                    bms.Poll(form);
                    Assert.Equal("50", form.Get<TextBox>("socBox").Text);
                }
            });
        }

        [Theory]
        [InlineData("|x0512|", "|WRONG LENGTH|")]
        [InlineData("|x05GG00E204D2F0|", "|NOT HEX|")]
        [InlineData("|x050200E204D200|", "|BAD CHECKSUM|")]
        public void BadReplyIsLoggedAndLeavesTheBuffers(string reply, string logged) {
            FormHarness.Run(form => {
                BmsStandIn.SetState(form, "GetVars");
                // A marker value: a rejected frame must leave it, and the empty settings buffer,
                // untouched while the state is GetVars.
                form.Set("variablesBuffer", "AB");
                form.Call("RxDataFromCommPort", reply);
                Assert.Contains(logged, form.Get<TextBox>("variablesTextArea").Text);
                Assert.Equal("AB", form.Get<string>("variablesBuffer"));
                Assert.Equal("", form.Get<string>("configurationBuffer"));
            });
        }

        [Fact]
        public void ChecksumThatTransmitAddsIsAcceptedOnReceive() {
            FormHarness.Run(form => {
                BmsStandIn.SetState(form, "GetConst");
                // The frame the form transmits, wrapped in the '|' delimiters of a reply, must
                // pass the receive checksum and deliver its payload in the GetConst state.
                form.Call("TxBuffToComPort", 'q', "0200E204D2");
                form.Call("RxDataFromCommPort", "|" + form.Get<TextBox>("txToBmsTextArea").Text + "|");
                Assert.Equal("0200E204D2", form.Get<TextBox>("constantsTextArea").Text);
            });
        }

        [Theory]
        [InlineData("00CC", 168, 114, "GetVars")]     // 2.04: settings without the curve parameters
        [InlineData("00CD", 184, 114, "GetVars")]     // 2.05: settings with them
        [InlineData("00DC", 184, 115, "GetVars")]     // 2.20: variables up to the isolation byte
        public void RevisionPicksTheReplySizes(string revision, int settingsBytes, int variablesBytes, string after) {
            FormHarness.Run(form => {
                using (var bms = new BmsStandIn()) {
                    bms.SetData("identity", "02" + revision + "04D2");
                    string settings = bms.Send("s");
                    bms.SetData("settings", settings.Substring(4, 2 * settingsBytes));
                    string variables = bms.Send("x");
                    bms.SetData("variables", variables.Substring(4, 2 * variablesBytes));
                    bms.Connect(form);
                    Assert.Equal(after, BmsStandIn.State(form));
                    Assert.Equal(2 * variablesBytes, form.Get<string>("variablesBuffer").Length);
                    // Even a 168-byte reply leaves a full 184-byte settings buffer.
                    Assert.Equal(2 * 184, form.Get<string>("configurationBuffer").Length);
                }
            });
        }
    }
}
