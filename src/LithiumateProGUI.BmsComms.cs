/*
 * Runs the serial or CAN conversation with the BMS as a state machine driven by a timer, and moves
 * the replies into the form. On each tick, BmsTxTimerTick applies any state queued in
 * nextCommToBmsState, and BmsTx then sends the one request or command that the current
 * commToBmsState calls for. Received characters gather in rxBuffer. RxDataFromCommPort and
 * GetBmsData check each framed reply, store it in the constants, configuration or variables
 * buffers, and pick the next state. Button and key handlers edit variablesBuffer or
 * configurationBuffer and queue a state, so every transmission starts from the timer path.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.IO.Ports;
using System.Text.RegularExpressions;
using Peak.Can.Basic;

namespace Fenreza
{
    public partial class LithiumateProGUI : Form
    {

        #region stuff for BMS comms

        /// <summary>
        /// Ordinal order matters: BmsTxTimerTick drops to BmsOff only states that come after
        /// GetConst, so a new state must be placed with that comparison in mind.
        /// </summary>
        public enum CommToBmsState
        {
            ScanForBms,
            CheckIfBMS,
            BmsOff,
            NotBMS,
            BmsDisconnected,
            GetConst,
            GetStngs,
            GetVars,
            GetGraphData,
            SetConst,
            SetStngs,
            SetVars,
            ReLearn,
            ResetBMS,
            UpgradePgmPrep,
            UpgradePgm,
            /// <summary>
            /// Sentinel for nextCommToBmsState meaning no queued change; BmsTxTimerTick ignores it
            /// and resets the queue to it after applying a state.
            /// </summary>
            NoNewCommState
        }

        #endregion

        #region =====  Button Click and other Event Handlers   =========================

        /// <summary>
        /// Update output forcing bytes in sfwr string field.  These will be sent to BMS in next message
        /// </summary>
        private void UpdateAnalogOutputForcedValues()
        {
            int forceVal;

            // SOC is sent at twice the percentage, for example 50 gives 100, and text that doesn't
            // parse counts as 100.
            if (!int.TryParse(forceSocBox.Text, out forceVal)) forceVal = 100;
            StuffDataInt(ref variablesBuffer, forceVal * 2, "0E", 1);

            if (!int.TryParse(forceCclBox.Text, out forceVal)) forceVal = 50;
            // The percentage is scaled to a full byte: 50 gives Math.Round(127.5), which rounds to
            // the even 128, and 100 gives 255.
            StuffDataInt(ref variablesBuffer, (int)(Math.Round(forceVal * 255.0f / 100.0f)), "0B", 1);

            if (!int.TryParse(forceDclBox.Text, out forceVal)) forceVal = 50;
            StuffDataInt(ref variablesBuffer, (int)(Math.Round(forceVal * 255.0f / 100.0f)), "0C", 1);

            // Queued rather than sent here; the next timer tick transmits the variables buffer.
            nextCommToBmsState = CommToBmsState.SetVars;
        }

        /// <summary>
        /// group event handler for button clicks that force output flags
        /// </summary>
        private void DigitalOutputForceLblClick(object sender, EventArgs e)
        {
            Button btnClicked = (Button)sender;
            // Each button flips its own output bit by reading the current value back and writing
            // its inverse.
            if (btnClicked == fanOutForceBtn) StuffDataBool(ref variablesBuffer, !ParseDataBool(variablesBuffer, "0A", 7), "0A", 7);
            if (btnClicked == faultOutForceBtn) StuffDataBool(ref variablesBuffer, !ParseDataBool(variablesBuffer, OutFlags, 0), OutFlags, 0);
            if (btnClicked == dischargeOkOutForceBtn) StuffDataBool(ref variablesBuffer, !ParseDataBool(variablesBuffer, "0A", 6), "0A", 6);
            if (btnClicked == chargeOkOutForceBtn) StuffDataBool(ref variablesBuffer, !ParseDataBool(variablesBuffer, "0A", 5), "0A", 5);
            // Bit 3 of byte "20" turns forcing on, whichever button was pressed;
            // UpdateWarningLabel shows the forced-outputs warning while this bit or bit 2 is set.
            StuffDataBool(ref variablesBuffer, true, "20", 3);
            nextCommToBmsState = CommToBmsState.SetVars;
            UpdateOutputCtrls();
        }

        private void RestoreAutoCtrlBtn_Click(object sender, EventArgs e)
        {
            // Clearing both force bits hands the outputs back to the BMS; the change goes out with
            // the next SetVars.
            StuffDataBool(ref variablesBuffer, false, "20", 3);
            StuffDataBool(ref variablesBuffer, false, "20", 2);
            nextCommToBmsState = CommToBmsState.SetVars;
            forceBtnsPnl.Visible = false;
        }

        private void TabCtrlTestSelected(object sender, TabControlEventArgs e)
        {
            // Any tab except the terminal resumes automatic polling, which typing in the terminal
            // had stopped.
            if (tabCtrlTest.SelectedTab != tabTerminal)
            {
                autoOpRadioBtn.Checked = true;
                bmsCommTmr.Enabled = true;
            }
        }

        private void TestKeyPress(object sender, KeyPressEventArgs e)
        {
            // Key presses anywhere on the test page are moved to the terminal and sent as raw
            // characters.
            terminalScreen.Focus();
            TerminalKeyPress(sender, e);
        }

        private void TerminalKeyPress(object sender, KeyPressEventArgs e)
        {
            TxCharToComPort(e.KeyChar);
            e.Handled = true;
            // Polling stops while the user types so that timer messages don't mix with the typed
            // characters on the port.
            manualOpRadioBtn.Checked = true;
            bmsCommTmr.Enabled = false;
        }

        private void ClearTerminalMenu(object sender, EventArgs e)
        {
            upgradeTextArea.Text = "";
            txToBmsTextArea.Text = "";
            rxFromBmsTextArea.Text = "";
            constantsTextArea.Text = "";
            settingsTextArea.Text = "";
            variablesTextArea.Text = "";
            plotDataTextArea.Text = "";
        }

        private void ComModeBtnClick(object sender, EventArgs e)
        {
            bmsCommTmr.Enabled = autoOpRadioBtn.Checked;
        }

        private void TabCtrlMainSelected(object sender, TabControlEventArgs e)
        {
            autoOpRadioBtn.Checked = true;
            bmsCommTmr.Enabled = true;
        }

        private void ShutDownApp(object sender, FormClosingEventArgs e)
        {
            SaveAppPreferences();
            // Timers stop first so that no tick touches the port while the form closes.
            bmsCommTmr.Enabled = false;
            flashTmr.Enabled = false;
            try
            {
                // Undoes the SuppressFinalize calls made when the port was opened; any failure
                // during shutdown is ignored.
                GC.ReRegisterForFinalize(serialComPort);
                GC.ReRegisterForFinalize(comPortStream);
            }
            catch
            {
            }
        }

        private void GetPassword()
        {
            // Bit 0 of byte "20" marks settings mode. When it is already set, the dialog sets a
            // new password; when it isn't, the dialog checks the entered password.
            bool isSetting = ParseDataBool(variablesBuffer, "20", 0);

            PasswordDialog passwordDialog = new PasswordDialog(isSetting);
            passwordDialog.Controls["entryBox"].Validating += PassWordBox_Validating;
            if (passwordDialog.ShowDialog() == DialogResult.OK)
            {
                int passWord = passwordDialog.passWord;
                if (isSetting)
                {
                    // -1 from the dialog means no password was given, so nothing is stored or
                    // sent.
                    if (passWord != -1)
                    {
                        // Enter Settings mode after sending a new password
                        StuffDataInt(ref configurationBuffer, passWord, PassWord2, 2);
                        nextCommToBmsState = CommToBmsState.SetStngs;
                    }
                }
                else
                {
                    // Enter settings mode if user enters correct password
                    int thePW = ParseDataInt(configurationBuffer, PassWord2, 2);
                    // The entered value is compared with the password held in the last settings
                    // read from the BMS; a match sets the settings-mode bit on the BMS through
                    // SetVars.
                    if (passWord == thePW)
                    {
                        StuffDataBool(ref variablesBuffer, true, "20", 0);
                        nextCommToBmsState = CommToBmsState.SetVars;
                    }
                }
            }
            passwordDialog.Dispose();
        }

        #endregion

        #region serial port comm methods using SerialPort

        private bool CloseThenOpenSerialPort(string portName)
        {
            // The handler is detached first so that no receive event fires during the close; it is
            // reattached only when a new port is opened, which also keeps it from being subscribed
            // twice.
            serialComPort.DataReceived -= new SerialDataReceivedEventHandler(RxDataFromCommPort);
            int cnt = 0;
            // Close is retried every 10 ms for up to about 300 tries, roughly 3 s, before giving
            // up with false.
            while (serialComPort.IsOpen)
            {
                try
                {
                    comPortStream.Close();
                }
                catch
                {
                }
                try
                {
                    serialComPort.Close();
                }
                catch
                {
                }
                Thread.Sleep(10);
                cnt++;
                if (cnt > 300) return false;
            }

            // An empty name only closes the port and still returns true; NotBMS uses this.
            if (portName != "")
            {
                serialComPort.DataReceived += new SerialDataReceivedEventHandler(RxDataFromCommPort);
                serialComPort.PortName = portName;
                try
                {
                    serialComPort.Open();
                    comPortStream = serialComPort.BaseStream;
                    // The base stream's finalizer is suppressed while the port is open;
                    // ShutDownApp registers it again.
                    GC.SuppressFinalize(comPortStream);
                    commStatusLbl.Text = "";
                }
                catch (Exception)
                {
                    // If Open fails the handler stays attached, and ScanForBms moves on to the
                    // next port.
                    return (false);
                }
            }
            return (true);
        }

        private void RxDataFromCommPort(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // A thread's name can be set only once, so a second attempt on a reused pool
                // thread throws, and the exception is ignored.
                Thread.CurrentThread.Name = "SerialEventHandler";
            }
            catch
            {
            }

            // The receive event arrives on a worker thread; Invoke runs the reading and all buffer
            // and UI updates on the form's thread, the same thread that runs the timer.
            if (serialComPort.IsOpen)
                tabCtrlMonitor.Invoke(new EventHandler(delegate
                    {
                        RxDataFromCommPort();
                    }
                 ));
        }

        private void RxDataFromCommPort()
        {
            string receivedChars = "";
            try
            {
                while (serialComPort.BytesToRead > 0)
                {
                    byte rdByte = (byte)serialComPort.ReadByte();
                    // Each byte becomes one char with the same code, so the hex text and control
                    // characters pass through unchanged.
                    receivedChars += (char)rdByte;
                }
            }
            catch (Exception)
            {
            }
            // Once a CAN frame has arrived, serial input is read and dropped, so only one source
            // feeds rxBuffer.
            if (!canMode & receivedChars.Length > 0) RxDataFromCommPort(receivedChars);
        }

        private void RxDataFromCommPort(string rxChunk)
        {
            rxFromBmsTextArea.AppendText(rxChunk);
            // rxBuffer holds the text since the last complete frame; GetBmsData trims it down to
            // the unfinished tail.
            rxBuffer += rxChunk;
            rxLengthBox.Text = rxBuffer.Length.ToString();
            switch (commToBmsState)
            {
                case CommToBmsState.CheckIfBMS:
                case CommToBmsState.BmsOff:
                    // The home reply may stand anywhere in the buffer, its start included.
                    if (rxBuffer.IndexOf(HomeResponse) >= 0)
                    {
                        savedSettings.PortName = serialComPort.PortName;
                        commToBmsState = CommToBmsState.GetConst;
                        rxMsgTimeOutTmr = 0;
                        nextCommToBmsState = CommToBmsState.NoNewCommState;
                        bmsFound = true;
                    }
                    break;

                case CommToBmsState.UpgradePgm:
                    // During an upgrade only the first received character matters; it goes to the
                    // dialog as the result, and polling restarts from the constants.
                    upgradeDialog.SetResult(rxChunk.Substring(0, 1));
                    commToBmsState = CommToBmsState.GetConst;
                    break;

                default:
                    GetBmsData();
                    break;
            }

            // Terminal text is built separately from rxBuffer: "[H" is removed, and ASCII_TextEnd
            // ends one screen.
            rxChunk = rxChunk.Replace("[H", "");
            string[] arrayOfStrings = rxChunk.Split(ASCII_TextEnd);
            if (arrayOfStrings.Length == 1)
            {
                terminalScreenBuff += rxChunk;
            }
            else
            {
                // Text before the end marker completes the screen shown, and the text after it
                // starts the next screen.
                terminalScreenBuff += arrayOfStrings[0];
                terminalScreen.Text = terminalScreenBuff;
                terminalScreenBuff = arrayOfStrings[1];
            }
        }

        private void GetBmsData()
        {
            // A complete frame lies between two '|' characters, so at least three pieces are
            // needed; with fewer, the text waits for more input.
            string[] theMsgs = rxBuffer.Split('|');
            if (theMsgs.Length > 2)
            {
                // The last piece may be a frame still arriving, so it is kept. Everything else is
                // consumed, and when several complete frames are present only the first one is
                // processed.
                rxBuffer = theMsgs[theMsgs.Length - 1];
                string theMsg = theMsgs[1];
                // The first character is the reply code, and the rest is hex text made of a length
                // byte, the data bytes and a checksum byte.
                char rxChar = theMsg[0];
                theMsg = theMsg.Substring(1);
                int theLengthByte = ParseDataInt(theMsg, "00", 1);
                // A length byte of 0 stands for 256 data bytes.
                if (theLengthByte == 0) theLengthByte = 256;
                // Two hex characters per byte, for the data plus the length and checksum bytes: a
                // length of 5 requires 14 characters.
                if (theMsg.Length != 2 * (theLengthByte + 2))
                {
                    variablesTextArea.AppendText("|WRONG LENGTH|" + theMsg + "|");
                    return;
                }
                // The whole frame text must be hex digits, so the byte conversions below can't
                // meet a bad character.
                if (!Regex.IsMatch(theMsg, @"\A\b[0-9a-fA-F]+\b\Z"))
                {
                    variablesTextArea.AppendText("|NOT HEX|" + theMsg + "|");
                    return;
                }
                // Every byte, the length and checksum included, must sum to 0 modulo 256, the same
                // rule TxBuffToComPort uses when it builds frames.
                int checkSum = 0;
                for (int i = 0; i < theMsg.Length; i += 2)
                {
                    checkSum += Convert.ToInt16(theMsg.Substring(i, 2), 16);
                }
                checkSum %= 256;
                if (checkSum != 0)
                {
                    variablesTextArea.AppendText("|BAD CHECKSUM|" + theMsg + "|");
                    return;
                }
                // Removes the length byte in front and the checksum byte at the end, leaving only
                // the data.
                theMsg = theMsg.Substring(2, theMsg.Length - 4);
                // Any valid frame flashes the status label and resets the timeout count that
                // BmsTxTimerTick uses.
                flashTmr.Enabled = true;
                rxMsgTimeOutTmr = 0;
                switch (commToBmsState)
                {
                    case CommToBmsState.GetConst:
                        if (rxChar == 'q')
                        {
                            // The constants reply carries five data bytes: the type, the two-byte
                            // revision and the serial number.
                            if (theMsg.Length == 5 * 2)
                            {
                                commStatusLbl.Text = rxChar.ToString();
                                // A type byte of 0 gives 'A', 1 gives 'B', and so on; types A and
                                // B count as HD below.
                                char bmsType = (char)(ParseDataInt(theMsg, "00", 1) + 'A');
                                // The revision is sent in hundredths: 218 becomes "2.18", which
                                // then sets the 2.05 and 2.18 flags but not 2.20.
                                string swrRevNoStr = (Convert.ToSingle(ParseDataInt(theMsg, "01", 2)) / 100.0f).ToString("F2");
                                serialNumber = ParseDataStr(theMsg, SerialNumber, 2);

                                if (!double.TryParse(swrRevNoStr, out swrRevLevelNo)) swrRevLevelNo = 0;
                                // These revision flags choose the message lengths and layouts for
                                // the rest of the session.
                                swrRevLevel205 = swrRevLevelNo >= 2.05;
                                swrRevLevel218 = swrRevLevelNo >= 2.18;
                                swrRevLevel220 = swrRevLevelNo >= 2.2;
                                swrRevLevel226 = swrRevLevelNo >= 2.26;
                                resVsSocReqRev205Lbl.Visible = !swrRevLevel205;
                                resVsTempReqRev205Lbl.Visible = !swrRevLevel205;
                                vtgVsTempReqRev205Lbl.Visible = !swrRevLevel205;

                                bmsInfoLbl.Text = LithiumateStr;
                                // HD units hide banks 8 to 15 on the configuration and status
                                // tabs.
                                bool isHD = bmsType < 'C';
                                bmsInfoLbl.Text += isHD ? HDConstStatusStr : ProConstStatusStr;
                                bmsInfoLbl.Text +=
                                    String.Format(BmsConstStatusStr, serialNumber, bmsType.ToString(), swrRevNoStr, serialComPort.PortName);
                                configBanks8to15Pnl.Visible = !isHD;
                                statusBanks8to15Pnl.Visible = !isHD;

                                // The expected length of a variables reply depends on revision
                                // 2.20, since newer units send a different number of extra bytes.
                                noOfVariablesPlusMonitCellBytes = NoOfVariableBytes
                                    + (swrRevLevel220 ? Rev220NoOfXtraVarByts : NoOfXtraVarByts);

                                commToBmsState = CommToBmsState.GetStngs;
                                constantsTextArea.Text = theMsg;
                                // A blank serial number asks the user for one; a non-blank entry
                                // is written to the BMS through SetConst, which then reads the
                                // constants again.
                                if (serialNumber == BlankSerialNumber)
                                {
                                    serialNumber = "";
                                    SerialNumberDialog serialNumberDialog = new SerialNumberDialog();
                                    if (serialNumberDialog.ShowDialog() == DialogResult.OK)
                                    {
                                        serialNumber = serialNumberDialog.SerialNumber;
                                    }
                                    if (serialNumber != "" & serialNumber != BlankSerialNumber)
                                    {
                                        commToBmsState = CommToBmsState.SetConst;
                                    }
                                }
                            }
                            else
                            {
                                constantsTextArea.AppendText("|GetConst: expected " + (5 * 2).ToString() + " chars, got " + theMsg.Length.ToString() + "|");
                            }
                        }
                        else
                        {
                            constantsTextArea.AppendText("|expecting GetConst, got |" + rxChar);
                        }

                        break;

                    case CommToBmsState.GetStngs:
                        if (rxChar == GetStngsChar)
                        {
                            // The settings length depends on the revision: units at 2.05 or later
                            // also send the extended parameters.
                            if (theMsg.Length == (swrRevLevel205 ? NoOfConfigPlusExtParamBytes : NoOfConfigPlusMetricsBytes) * 2)
                            {
                                commStatusLbl.Text = GetStngsChar.ToString();
                                configurationBuffer = theMsg;
                                string defaultLast16 = new string('0', 32);
                                commToBmsState = CommToBmsState.GetVars;
                                if (!swrRevLevel205)
                                {
                                    // Older units get 16 zero bytes appended, so
                                    // configurationBuffer has the extended section in either case.
                                    configurationBuffer += defaultLast16;
                                }
                                else if (configurationBuffer.Substring(NoOfConfigPlusMetricsBytes * 2) == "436F707932303132456C697468696F6E")
                                {
                                    // When the extended section equals this fixed string, it is
                                    // replaced with 16 zero bytes.
                                    configurationBuffer = configurationBuffer.Substring(0, NoOfConfigPlusMetricsBytes * 2) + defaultLast16;
                                }
                                UpdateTabsFromConfigStngs();
                                settingsTextArea.Text = configurationBuffer;
                            }
                            else
                            {
                                constantsTextArea.AppendText("|GetStngs: expected " +
                                    (NoOfConfigPlusMetricsBytes * 2).ToString()  +
                                    " or " +
                                    (NoOfConfigPlusExtParamBytes * 2).ToString() +
                                    " chars, got " + theMsg.Length.ToString() + "|");
                            }
                        }
                        else
                        {
                            constantsTextArea.AppendText("|expecting GetStngsChar, got |" + rxChar);
                        }
                        break;

                    case CommToBmsState.GetVars:
                        // The next state is picked before the reply is checked: per-cell graphs
                        // add a graph request after each variables read, and pack graphs don't.
                        if (noOfSeriesCells != 0 & graphParameter <= GraphParameter.CellResGraph) 
                            commToBmsState = CommToBmsState.GetGraphData;

                        // When bit 1 of byte "20" is set in the variables buffer held from the
                        // last read, the settings are read again next, which overrides the graph
                        // request.
                        if (ParseDataBool(variablesBuffer, "20", 1)) commToBmsState = CommToBmsState.GetStngs;

                        if (rxChar == 'x')
                        {
                            if (theMsg.Length == noOfVariablesPlusMonitCellBytes * 2)
                            {
                                commStatusLbl.Text = 'x'.ToString();
                                variablesBuffer = theMsg;
                                UpdateTabsFromVars();
                                // The pack graphs have no graph data of their own: their bar
                                // follows the meter it shows.
                                if (graphParameter > GraphParameter.CellResGraph)
                                {
                                    // Pack graphs show one bar and take their value from the
                                    // variables just received.
                                    UpdNoOfHistogBars(1);
                                    GraphPackParam();
                                }
                                variablesTextArea.Text = variablesBuffer;
                            }
                            else
                            {
                                constantsTextArea.AppendText("|GetVars: expected " + (noOfVariablesPlusMonitCellBytes * 2).ToString() + " chars, got " + theMsg.Length.ToString() + "|");
                            }
                        }
                        else
                        {
                            constantsTextArea.AppendText("|expecting GetVars, got |" + rxChar);
                        }
                        break;

                    case CommToBmsState.GetGraphData:
                        plotDataTextArea.AppendText(theMsg);
                        // The graph reply always returns to GetVars, whether it is accepted or
                        // not, so graph and variable requests alternate.
                        commToBmsState = CommToBmsState.GetVars;
                        if (rxChar != GetVtgsChar & rxChar != GetTempChar & rxChar != GetResChar)
                        {
                            constantsTextArea.AppendText("|expecting GetVtgsChar, GetTempChar or GetResChar, got |" + rxChar);
                        }
                        else
                        {
                            int globTimeBase = ParseDataInt(variablesBuffer, "71", 1);
                            // Units at 2.26 or later send one byte per cell for each time-base
                            // step: 16 cells with a time base of 4 require 128 characters; older
                            // units send one byte per cell.
                            int expectedMsgLength = 2 * (swrRevLevel226
                                ? noOfSeriesCells * globTimeBase
                                : noOfSeriesCells);
                            if (theMsg.Length == expectedMsgLength)
                            {
                                try
                                {
                                    // A failed lookup of the graph character only leaves the
                                    // status label unchanged.
                                    commStatusLbl.Text = GetGraphDataChars[graphParameter].ToString();
                                }
                                catch (Exception)
                                {
                                }
                                UpdateHistogram(theMsg);
                            }
                            else
                            {
                                constantsTextArea.AppendText("|GetGraphData: expected " + (noOfSeriesCells * 2).ToString() + " chars, got " + theMsg.Length.ToString() + "|");
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Frame txDataBuffer with its length and checksum, then send it after the control char
        /// </summary>
        private bool TxBuffToComPort(char controlChar, string txDataBuffer)
        {
            bool txSucceeded = true;
            commStatusLbl.Text = controlChar.ToString();
            flashTmr.Enabled = true;

            // The data length in bytes becomes the first byte of the frame, and the checksum is
            // added after it.
            string formattedMsgLength = ConvByteToHexASCII(txDataBuffer.Length / 2);
            txDataBuffer = formattedMsgLength + txDataBuffer;
            int msgSum = 0;
            for (int i = 0; i < txDataBuffer.Length / 2; i++)
            {
                msgSum += Convert.ToInt16(txDataBuffer.Substring(2 * i, 2), 16);
            }
            // Makes the byte total 0 modulo 256: a sum of 21 gives (21+255)%256 = 20, then 255-20
            // = 235, and 21+235 = 256.
            msgSum = 255 - ((msgSum + 255) % 256);

            string checkSum = ConvByteToHexASCII(msgSum);
            txDataBuffer += checkSum;

            txSucceeded = TxCharToComPort(controlChar);
            // After each control character the BMS is given 120 ms before the data, except for
            // upgrade blocks ('V'), which the upgrade loop paces itself.
            if (controlChar != 'V')
            {
                Thread.Sleep(120);
            }

            for (int ii = 0; ii < txDataBuffer.Length; ii++)
            {
                // Each character is written on its own, and the returned value reflects only the
                // last write.
                txSucceeded = TxCharToComPort(txDataBuffer[ii]);
            }
            return txSucceeded;
        }

        private bool TxCharToComPort(char theChar)
        {
            string x = theChar.ToString();
            try
            {
                // A closed port is skipped without an error, so the character is still echoed and
                // true is returned.
                if (serialComPort.IsOpen) serialComPort.Write(x);
                txToBmsTextArea.AppendText(x);
                return (true);
            }
            catch
            {
                return (false);
            }
        }

        #endregion

        #region CAN message methods

        private void RxCanMsg(TPCANMsg theMsg)
        {
            // Only single-byte frames with ID 0x680 are used; each one carries one character of
            // the same text protocol.
            if (theMsg.ID != 0x680) return;
            if (theMsg.LEN != 1) return;

            // After the first such frame, serial input is ignored, and the character goes through
            // the same handling as serial data.
            canMode = true;
            RxDataFromCommPort(((char)theMsg.DATA[0]).ToString());
        }

        #endregion

        #region BMS timer and timed processes

        private void OneSecondTick(object sender, EventArgs e)
        {
            bool powerDraw = loadPower;
            int curr = ParseDataCurInt(variablesBuffer, "28");
            int packVtg = ParseDataInt(variablesBuffer, "0F", 2);
            // Power is the product of the raw pack voltage and the signed current, so charging
            // current lowers the trip total.
            int pwrW = packVtg * curr;

            // The menu options decide when energy is counted: always, only while discharging
            // (current > 0), or otherwise whenever the load has power.
            if (tripModeRegardlessMenuItem.Checked) powerDraw = true;
            if (tripModeDischargeOnlyMenuItem.Checked) powerDraw = curr > 0;
            if (powerDraw)
            {
                tripEnergy += pwrW / 3.6e8f;
                // The total never goes below zero, even when charging would lower it.
                tripEnergy = Math.Max(tripEnergy, 0);
            }
            // With this option checked, any source power resets the trip count on every tick.
            if (tripModeResetByVsPowerMenuItem.Checked & sourcePower) tripEnergy = 0;

            tripMeterDsply.SetValue(tripEnergy);
            AdvancePlot();
        }

        private void FlashTimerTick(object sender, EventArgs e)
        {
            // Ends the flash that each transmit and each valid reply starts.
            commStatusLbl.Text = "";
            commStatusLbl.BackColor = InactiveBackColor;
            flashTmr.Enabled = false;
        }

        private void BmsTxTimerTick(object sender, EventArgs e)
        {
            tickNo++;
            tickBox.Text = tickNo.ToString();
            // The count is reset by each valid frame. Three ticks without one show the warning
            // colour, and from five on the link counts as lost.
            rxMsgTimeOutTmr++;
            if (rxMsgTimeOutTmr >= 3) commStatusLbl.BackColor = WarningBackColor;
            if (rxMsgTimeOutTmr >= 5)
            {
                // Only states after GetConst fall back to BmsOff, so scanning and probing continue
                // as before.
                if (commToBmsState > CommToBmsState.GetConst)
                    commToBmsState = CommToBmsState.BmsOff;
                sourcePower = false;
                loadPower = false;
                UpdatePowerStatus();
            }

            // State changes queued by event handlers are applied here, once per tick, before
            // anything is sent.
            if (nextCommToBmsState != CommToBmsState.NoNewCommState)
            {
                commToBmsState = nextCommToBmsState;
                nextCommToBmsState = CommToBmsState.NoNewCommState;
            }

            // Applied after the queued state, so a closed port takes precedence over any request
            // from the user.
            if (commToBmsState != CommToBmsState.ScanForBms & !serialComPort.IsOpen)
                commToBmsState = CommToBmsState.BmsDisconnected;

            if (!BmsTx())
            {
                commStatusLbl.Text = "!!";
                commStatusLbl.BackColor = FaultBackColor;
                // The text is cleared straight away, so only the fault colour remains until the
                // next flash.
                commStatusLbl.Text = "";
                commToBmsState = CommToBmsState.BmsOff;
            }
            
            if (serialComPort.IsOpen & captureDataStopMenuItem.Enabled)
            {
                // Data is captured once every captureScaler ticks. Box text "1.3" becomes 2.6,
                // rounds to 3 ticks and displays as 1.5; text that doesn't parse counts as the 0.5
                // minimum, which is 1 tick.
                if (captureScaler == 0)
                {
                    CaptureData();
                    float captureRate;
                    float.TryParse(captureRateBox.Text, out captureRate);
                    captureRate = (float)Math.Round(2 * Math.Min(MaxCaptureRate, Math.Max(0.5f, captureRate)));
                    captureScaler = (int)captureRate;
                    captureRateBox.Text = (captureRate / 2).ToString();
                }
                captureScaler--;
            }
            UpdateWarningLabel();           
            // The test tab is opened automatically once per session, on the first reported test
            // failure.
            if (!testTabAutoSelected & bmsTestsFailed)
            {
                tabCtrlMain.SelectTab("TabTest");
                testTabAutoSelected = true;
            }
        }

        /// <summary>
        /// Update a status label, then call method to do one Tx, message repeats every timer event
        /// </summary>
        private bool BmsTx()
        {
            // Read before the switch; SetStngs and ReLearn send settings only when the BMS reports
            // settings mode.
            bool isSetStngsMode = ParseDataBool(variablesBuffer, "20", 0);

            // if GUI doesn't inform this otherwise then report tx success
            bool bmsTxSucceeded = true;
            string newMsgString = "";
            // Port names are read on every tick, so ports added or removed are noticed while
            // scanning or after a disconnect.
            string[] portNames = SerialPort.GetPortNames();
            switch (commToBmsState)
            {
                case CommToBmsState.ScanForBms:
                    if (portNames.Length > 0)
                    {
                        // Cycles through the available ports, one attempt per tick, wrapping when
                        // the list gets shorter.
                        if (portNameIndex >= portNames.Length) portNameIndex = 0;
                        string portName = portNames[portNameIndex];
                        bmsInfoLbl.Text = TryingPortStr + portName;
                        if (CloseThenOpenSerialPort(portName))
                        {
                            commToBmsState = CommToBmsState.CheckIfBMS;
                            rxMsgTimeOutTmr = 0;
                        }
                        portNameIndex++;
                    }
                    else
                    {
                        bmsInfoLbl.Text = NoAvailablePortStr;
                    }
                    break;

                case CommToBmsState.CheckIfBMS:
                    // send home char and see if the BMS recognizes it
                    bmsTxSucceeded = TxCharToComPort(HomeChar);
                    // If the home response hasn't arrived by the next tick, NotBMS closes this
                    // port and scanning continues.
                    nextCommToBmsState = CommToBmsState.NotBMS;
                    break;

                case CommToBmsState.NotBMS:
                    CloseThenOpenSerialPort("");
                    commToBmsState = CommToBmsState.ScanForBms;
                    break;

                case CommToBmsState.BmsDisconnected:
                    // The same port is reopened only once it appears again; the saved port name is
                    // cleared while it is gone.
                    if (portNames.Contains(serialComPort.PortName))
                    {
                        if (CloseThenOpenSerialPort(serialComPort.PortName))
                        {
                            commToBmsState = CommToBmsState.BmsOff;
                        }
                    }
                    savedSettings.PortName = NoneStr;
                    break;

                case CommToBmsState.BmsOff:
                    if (serialComPort.IsOpen)
                    {
                        // Keeps sending the home character until a reply moves the state to
                        // GetConst in RxDataFromCommPort.
                        bmsTxSucceeded = TxCharToComPort(HomeChar); 
                        savedSettings.PortName = NoneStr;
                    }
                    else
                    {
                        commToBmsState = CommToBmsState.BmsDisconnected;
                    }
                    break;

                case CommToBmsState.GetConst:
                    bmsTxSucceeded = TxCharToComPort('q');
                    break;

                case CommToBmsState.GetStngs:
                    bmsTxSucceeded = TxCharToComPort(GetStngsChar);
                    break;

                case CommToBmsState.GetVars:
                    bmsTxSucceeded = TxCharToComPort('x');
                    break;

                case CommToBmsState.GetGraphData:
                    // Pack graphs make no request, and the state then waits for the next GetVars
                    // reply.
                    if (graphParameter <= GraphParameter.CellResGraph)
                    {
                        bmsTxSucceeded = TxCharToComPort(GetGraphDataChars[graphParameter]);
                    }
                    break;

                case CommToBmsState.SetConst:
                    // Parse the value of the new Serial Number and insert into little-endian byte string
                    int newSN;
                    // If the serial number doesn't parse as an integer, the buffer is sent
                    // unchanged.
                    if (int.TryParse(serialNumber, out newSN))
                    {
                        StuffDataInt(ref serialNumberBuffer, newSN, "00", 2);
                    }
                    
                    bmsTxSucceeded = TxBuffToComPort('Q', serialNumberBuffer);
                    // The constants are read back at once, so the new serial number appears on the
                    // form.
                    commToBmsState = CommToBmsState.GetConst;  // Go back to regular Const mode after setting S/N
                    break;

                case CommToBmsState.SetStngs:
                    // The form is always copied into configurationBuffer, but it is sent only in
                    // settings mode.
                    GetConfigFromForm();
                    if (isSetStngsMode)
                    {
                        string theBuffer = configurationBuffer;
                        if (!swrRevLevel205)
                        {
                            // strip out extra params from string if older software
                            theBuffer = theBuffer.Substring(0, NoOfConfigPlusMetricsBytes * 2); 
                        }
                        bmsTxSucceeded = TxBuffToComPort('S', theBuffer);
                    }
                    // The settings are read back after a send, so the form shows what the BMS
                    // holds.
                    commToBmsState = CommToBmsState.GetStngs;
                    break;

                case CommToBmsState.SetVars:
                    if (monitoredCellNumberCBox.Text != "")
                    {
                        // The cell number chosen on the form is mapped back to the BMS's numbering
                        // before it is stored.
                        string tposedCellNumber =
                            UnTranposeCellNo(short.Parse(monitoredCellNumberCBox.Text)).ToString();
                        StuffDataStr(ref variablesBuffer, tposedCellNumber, "64", 1);
                    }
                    if (variablesBuffer.Length >= NoOfVariableBytes * 2)
                    {
                        // Only the first NoOfVariableBytes bytes are sent; the extra monitoring
                        // bytes of the read reply aren't written back.
                        newMsgString = variablesBuffer.Substring(0, NoOfVariableBytes * 2);
                        bmsTxSucceeded = TxBuffToComPort('X', newMsgString);
                    }
                    commToBmsState = CommToBmsState.GetVars;
                    break;
                case CommToBmsState.ReLearn:
                    if (isSetStngsMode)
                    {
                        // Setting the series count and all 16 bank counts to zero makes the BMS
                        // relearn the cells after the reset that follows.
                        noOfCellsInSeriesBox.Text = "0";
                        for (int i = 0; i < 16; i++) GetTextBox("tbBankCells" + i.ToString() + "Box").Text = "0";
                        GetConfigFromForm();
                        // As in SetStngs, an older unit takes the settings without the extra parameters.
                        bmsTxSucceeded = TxBuffToComPort('S', swrRevLevel205 ? configurationBuffer : configurationBuffer.Substring(0, NoOfConfigPlusMetricsBytes * 2));
                    }
                    commToBmsState = CommToBmsState.ResetBMS;
                    break;

                case CommToBmsState.ResetBMS:
                    // A byte 0 of FF in the variables message asks for the reset; the buffer keeps
                    // FF until the next variables read replaces it.
                    StuffDataHexStr(ref variablesBuffer, "FF", "00", 1);
                    newMsgString = variablesBuffer.Substring(0, NoOfVariableBytes * 2);
                    bmsTxSucceeded = TxBuffToComPort('X', newMsgString);
                    // After the reset, everything is read again from the constants onwards.
                    commToBmsState = CommToBmsState.GetConst;
                    break;

                case CommToBmsState.UpgradePgmPrep:
                    // Waits one tick before starting the upgrade.
                    commToBmsState = CommToBmsState.UpgradePgm;
                    break;

                case CommToBmsState.UpgradePgm:
                    // The timer is stopped because the block loop below blocks the form's thread
                    // until all blocks are sent.
                    bmsCommTmr.Enabled = false;
                    // The block count goes high byte first: 300 blocks give "01" and "2C".
                    newMsgString = ConvByteToHexASCII(noOfUpgradeBlocks / 256) +
                        ConvByteToHexASCII(noOfUpgradeBlocks % 256);
                    bmsTxSucceeded = TxBuffToComPort('U', newMsgString);
                    // Stops early if the upgrade dialog has been cleared; upgradeBlockNo isn't
                    // reset here.
                    while (upgradeBlockNo != noOfUpgradeBlocks & upgradeDialog != null)
                    {
                        newMsgString = upgradeBuffer[upgradeBlockNo];
                        bmsTxSucceeded = TxBuffToComPort('V', newMsgString);
                        upgradeBlockNo++;
                        upgradeDialog.SetProgress(100 * upgradeBlockNo / noOfUpgradeBlocks);
                        Thread.Sleep(UpgradeTxPause);
                    }
                    // 'W' ends the upgrade; the BMS's reply is passed to the dialog in
                    // RxDataFromCommPort.
                    bmsTxSucceeded = TxCharToComPort('W');
                    bmsCommTmr.Enabled = true;
                    break;
            }
            return (bmsTxSucceeded);
        }

        private void UpdateWarningLabel()
        {
            bool warningVisible = true;
            bool peakReadingsToggle = false;
            // ordered by decreasing urgency
            if (commToBmsState == CommToBmsState.ScanForBms)
            {
                // The conditions are checked in order, and only the first match shows, so a lost
                // port hides every later warning.
                bmsWarningLbl.Text = PortScanWarning;
            }
            else if (commToBmsState == CommToBmsState.BmsDisconnected)
            {
                bmsWarningLbl.Text = PortCheckWarning;
            }
            else if (!bmsFound)
            {
                bmsWarningLbl.Text = NoBMS_Warning;
            }
            else if (!sourcePower & !loadPower)
            {
                bmsWarningLbl.Text = NoPowerWarning;
            }
            else if (ParseDataBool(variablesBuffer, "20", 3) | ParseDataBool(variablesBuffer, "20", 2))
            {
                bmsWarningLbl.Text = ForceOutputsWarning;
            }
            else if (showPeakValuesMenuItem.Checked)
            {
                bmsWarningLbl.Text = PeakValuesWarning;
                peakReadingsToggle = true;
            }
            else
            {
                warningVisible = false;
            }
            bmsWarningLbl.Visible = warningVisible;
            // The peak-reset button is shown only while the peak-values warning is shown.
            peakResetBtn.Visible = peakReadingsToggle;
        }

        #endregion
    }
}
