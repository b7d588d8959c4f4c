/*
 * Handles this form's menu, button, text-box and combo-box events. Many handlers change only
 * control state. Others store a request in nextCommToBmsState (or commToBmsState), which the
 * communication logic of the class acts on, often after first writing values into the shared
 * variablesBuffer or configurationBuffer through the StuffData helpers. Text-box validation clamps
 * entries to limits carried in each box's Tag, and the resistance and open-circuit-voltage
 * coefficient handlers redraw their curves pixel by pixel into new bitmaps shown in picture boxes.
 * Data capture needs a file chosen and headed before recording is enabled. Firmware upgrade reads
 * and checks a hex-record file into upgradeBuffer before it switches state and opens the upgrade
 * dialog.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
namespace Fenreza {
    /// <summary>
    ///
    /// This is the LithiumateProGUI class.  It defines the GUI interface
    ///
    /// </summary>
    public partial class LithiumateProGUI : Form {
        #region mnuEventHandlers

        /// <summary>
        /// Picks a capture file, resets capturePointNo, and writes one tab-separated header row
        /// with a column per series cell. The writer is closed straight after the header, so this
        /// handler leaves no file open.
        /// </summary>
        private void CaptureDataFileMenuClick(object sender, EventArgs e) {
            if (captureDataFileDialog.ShowDialog() != DialogResult.Cancel) {
                captureFilePath = captureDataFileDialog.FileName;
                capturePointNo = 0;
                string captureHeader = DataCaptureHeader;
                int index; // cell index or real cell no. with different numbering system
                // Column labels follow the numbering menus. With noOfSeriesCells = 4 and both
                // most-negative and start-from-1 checked, i = 0..3 maps to 3,2,1,0 and then
                // 4,3,2,1. With neither checked the labels are 0,1,2,3.
                for (int i=0; i < noOfSeriesCells; i++) {
                    index = i;
                    if (cellNumberStartFromMostNegativeMenuItem.Checked)
                        index = noOfSeriesCells - index -1;
                    if (cellNumberStartFrom1MenuItem.Checked)
                        index++;
                    captureHeader += '\t' + DataCaptureHeaderCell + index;
                }
                try {
                    #region openTxtFile
                    // open file in write mode
                    StreamWriter bw = new StreamWriter(captureFilePath);
                    // The finally block closes the writer even if WriteLine throws, and the outer
                    // catch then reports the exception's message.
                    try {
                        bw.WriteLine(captureHeader);
                    } finally {
                        bw.Close();
                    }
                    // Recording is enabled only once the header is written. A failed open or write
                    // skips these lines and shows the error box instead.
                    captureDataStartMenuItem.Enabled = true;
                    captureFileNameLbl.Text = captureFilePath;
                    recordBtn.Enabled = true;
                    #endregion
                } catch (Exception eee) {
                    MessageBox.Show(this, eee.Message, DialogTitle,
                        MessageBoxButtons.OK,
                       MessageBoxIcon.Error);
                }                
            }
        }
        /// <summary>
        /// Start and Stop set the same six enabled flags to opposite values. While capturing, the
        /// file can't be changed and record is off. Pause and stop are available.
        /// </summary>
        private void CaptureDataStartMenuClick(object sender, EventArgs e) {
            captureDataStartMenuItem.Enabled = false;
            captureDataStopMenuItem.Enabled = true;
            captureDataFileMenuItem.Enabled = false;
            recordBtn.Enabled = false;
            pauseBtn.Enabled = true;
            captureFileBtn.Enabled = false;
        }
        /// <summary>
        /// This exactly reverses CaptureDataStartMenuClick, so the two handlers must stay in step
        /// if a control is added to either.
        /// </summary>
        private void CaptureDataStopMenuClick(object sender, EventArgs e) {
            captureDataStartMenuItem.Enabled = true;
            captureDataStopMenuItem.Enabled = false;
            captureDataFileMenuItem.Enabled = true;
            recordBtn.Enabled = true;
            pauseBtn.Enabled = false;
            captureFileBtn.Enabled = true;
        }
        /// <summary>
        /// The Exit Menu Item should terminate execution of the GUI program.
        /// </summary>
        private void ExitMenuClick(object sender, EventArgs e) {
            Application.Exit();
        }
        private void ShowMonitorTabMenuClick(object sender, EventArgs e) {
            // The main tab is selected first and then the page inside the monitor tab control.
            // Each page is named by its Name string.
            tabCtrlMain.SelectTab("TabMonitor");
            tabCtrlMonitor.SelectTab("MeterTab");
        }
        private void ShowStatusTabMenuClick(object sender, EventArgs e) {
            tabCtrlMain.SelectTab("TabMonitor");
            tabCtrlMonitor.SelectTab("StatusTab");
        }
        private void ShowGraphTabMenuClick(object sender, EventArgs e) {
            tabCtrlMain.SelectTab("TabMonitor");
            tabCtrlMonitor.SelectTab("GraphTab");
        }
        private void ShowConfigTabMenuClick(object sender, EventArgs e) {
            tabCtrlMain.SelectTab("TabConfigure");
        }
        private void ShowTestTabMenuClick(object sender, EventArgs e) {
            tabCtrlMain.SelectTab("TabTest");
            tabCtrlTest.SelectTab("TabBmsTest");
        }
        /// <summary>
        /// Both tab names are compared. If the terminal isn't already showing, the current main and
        /// test tabs are saved and the terminal is selected; otherwise the saved tabs are restored.
        /// </summary>
        private void ShowTerminalMenuClick(object sender, EventArgs e) {
            // toggle in and out of terminal
            if (tabCtrlMain.SelectedTab.Name != "tabTest"
                | tabCtrlTest.SelectedTab.Name != "tabTerminal") {
                // The saved tabs are what the second branch returns to on the next click of this
                // menu.
                prevMainTab = tabCtrlMain.SelectedTab;
                prevSubTab = tabCtrlTest.SelectedTab;
                tabCtrlMain.SelectTab("tabTest");
                tabCtrlTest.SelectTab("tabTerminal");
            } else {
                // The previous tabs are null until the first branch has run once, so each restore
                // is guarded.
                if (prevMainTab != null)
                    tabCtrlMain.SelectTab(prevMainTab);
                if (prevSubTab != null)
                    tabCtrlTest.SelectTab(prevSubTab);
            }
        }
        /// <summary>
        /// The Password Menu Item should allow to change password.
        /// </summary>
        private void PasswordMenuClick(object sender, EventArgs e) {
            // The same password prompt is reached from the lock picture through LockPictClick.
            GetPassword();
        }
        /// <summary>
        /// The "Cells" menu item gives control of how temper bleed
        /// is counted for the cell voltage displays.
        /// </summary>
        private void TempCellsMenuClick(object sender,
                                        EventArgs e) {
            // state: temper cells
            temperCellBoardsMenuItem.Checked = false;
        }
        /// <summary>
        /// The "Cell Boards" menu item gives control of how temper bleed
        /// is counted for the cell voltage displays.
        /// </summary>
        private void TempCellBoardsMenuClick(object sender,
                                                  EventArgs e) {
            // state: Temper cell boards
            temperCellsMenuItem.Checked = false;
        }
        /// <summary>
        /// Each numbering handler unchecks only its opposite item, so each pair acts as a two-way
        /// choice. The cell selector is rebuilt so its labels follow the new numbering, and
        /// SetStngs is requested so the settings are sent to the BMS.
        /// </summary>
        private void CellNumberStartFrom0Click(object sender, EventArgs e) {
            cellNumberStartFrom1MenuItem.Checked = false;
            BuildMonitoredCellSelector();
            nextCommToBmsState = CommToBmsState.SetStngs;
        }
        private void CellNumberStartFrom1Click(object sender, EventArgs e) {
            cellNumberStartFrom0MenuItem.Checked = false;
            BuildMonitoredCellSelector();
            nextCommToBmsState = CommToBmsState.SetStngs;
        }
        private void CellNumberStartFromMostPositiveClick(object sender,
                                                          EventArgs e) {
            cellNumberStartFromMostNegativeMenuItem.Checked = false;
            BuildMonitoredCellSelector();
            nextCommToBmsState = CommToBmsState.SetStngs;
        }
        private void CellNumberStartFromMostNegativeClick(object sender,
                                                          EventArgs e) {
            cellNumberStartFromMostPositiveMenuItem.Checked = false;
            BuildMonitoredCellSelector();
            nextCommToBmsState = CommToBmsState.SetStngs;
        }
        /// <summary>
        /// The Download Software Menu Item should open up the Lithiumate download page
        /// </summary>
        private void DownloadSoftwareMenuClick(object sender, EventArgs e) {
            // Process.Start with an address opens it through the system's default handler. The
            // GUI, manual and support items below do the same with stored addresses.
            Process.Start("http://downloads.example/php/upgrade.php");
        } // downloadSoftwareMenuClick
        /// <summary>
        /// The Upgrade Software Menu Item should upgrade BMS firmware
        /// </summary>
        private void UpgradeSoftwareMenuClick(object sender, EventArgs e) {
            // Upgrade goes ahead only when bit 0 of field "20" in variablesBuffer reads true;
            // otherwise the password-protected message is shown. The file filter is formatted with
            // 100 × swrRevLevelNo, so a level of 2.5 puts "250" into the filter text.
            if (ParseDataBool(variablesBuffer, "20", 0)) {
                // upgrade is password-protected!
                openUpgrFileDialog.Filter = string.Format(UpgradeFileFilter,
                    (100.0 * swrRevLevelNo).ToString());
                if (openUpgrFileDialog.ShowDialog() != DialogResult.Cancel) {
                    #region ReadUpgradeFile
                    // The reader is created before the try, so a failure to open the file throws
                    // out of this handler rather than reaching the finally.
                    TextReader tr = new StreamReader(openUpgrFileDialog.FileName);
                    int blockCount = 0;
                    string upgradeLine = "";
                    string address = "";

                    string upgradeErr = "";
                    try {
                        // Each line goes through the checks in a fixed order: end marker, length,
                        // preamble, hex digits, record type, checksum. The first failure sets
                        // upgradeErr and ends the loop. If the file ends before the end marker,
                        // ReadLine returns null, which is reported as a length error.
                        for (; ; ) {
                            upgradeLine = tr.ReadLine();
                            if (upgradeLine == UpgradeLastLine) {
                                break;
                            } else if (upgradeLine == null || upgradeLine.Length != UpgradeFileLineLength) {
                                upgradeErr = "Wrong lenght";
                                break;
                            } else if (upgradeLine.Substring(0, UpgradeLinePreamble.Length) != UpgradeLinePreamble) {
                                upgradeErr = "Wrong preamble";
                                break;
                            } else {
                                // Only the first character is dropped, so the offsets used below
                                // count from the character after the preamble.
                                upgradeLine = upgradeLine.Substring(1); // strip off the ':'
                            }
                            // The anchors require the whole remaining line to be hex digits, with
                            // nothing else before or after them.
                            if (!System.Text.RegularExpressions.Regex.IsMatch(upgradeLine,
                                @"\A\b[0-9a-fA-F]+\b\Z")) {
                                upgradeErr = "Not hex";
                                break;
                            }
                            if (upgradeLine.Substring(UpgradeLineTypeStart,
                                UpgradeLineType.Length) != UpgradeLineType) {
                                upgradeErr = "Not 00 type";
                                break;
                            }
                            // Every two-character pair is parsed as one byte and summed, including
                            // the trailing checksum byte, and the low eight bits must come to
                            // zero. For bytes 01 02 03 with checksum FA, 1+2+3+0xFA = 0x100, and
                            // 0x100 & 0xFF = 0, so the line passes.
                            int checkSum = 0;
                            for (int i = 0; i < upgradeLine.Length / 2; i++) {
                                checkSum += ParseDataIntInt(upgradeLine, i * 2, 1);
                            }
                            if ((checkSum & 0xFF) != 0x00) {
                                upgradeErr = "Checksum error";
                                break;
                            }
                            // The stored block is the address field followed by the data bytes.
                            // Whatever comes before the address, the type field after it and the
                            // final checksum byte are all removed.
                            address = upgradeLine.Substring(UpgradeLineAddressStart,
                                              UpgradeFileAddressLength);
                            upgradeLine = upgradeLine.Substring(UpgradeLineAddressStart +
                                UpgradeFileAddressLength + UpgradeLineType.Length);
                            upgradeLine = upgradeLine.Substring(0, upgradeLine.Length - 2); // strip off the two character checksum
                            upgradeLine = address + upgradeLine;
                            // upgradeBuffer must have room for every data line in the file. blockCount counts
                            // lines stored and becomes noOfUpgradeBlocks.
                            upgradeBuffer[blockCount] = upgradeLine;
                            // Each accepted block is also shown in the upgrade text area, one per
                            // line.
                            upgradeTextArea.Text += upgradeLine + "\n";
                            blockCount++;
                        } // for
                    } finally {
                        tr.Close();
                    }
                    #endregion
                    // Blocks stored before a failing line stay in upgradeBuffer and the text area.
                    // Only a clean read updates noOfUpgradeBlocks, resets upgradeBlockNo, sets
                    // commToBmsState directly rather than through nextCommToBmsState, and opens
                    // the dialog modally.
                    if (upgradeErr == "") {
                        noOfUpgradeBlocks = blockCount;
                        upgradeBlockNo = 0;
                        commToBmsState = CommToBmsState.UpgradePgmPrep;
                        upgradeDialog = new UpgradeDialog(this);
                        upgradeDialog.ShowDialog();
                    } else {
                        MessageBox.Show(this, CorruptFileDialogMsg+upgradeErr, DialogTitle,
                             MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                } // if file selected
            } else {
                MessageBox.Show(this, PasswordProtectedDialog, DialogTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        } // UpgradeSoftwareMenuClick(Object, EventArgs)

        /// <summary>
        /// The "Reset BMS" Menu Item should reset the BMS to it "Power Up" state.
        /// </summary>
        private void ResetBmsMenuClick(object sender, EventArgs e) {
            // Like the other BMS actions here, this only records the request; the state machine
            // performs it.
            nextCommToBmsState = CommToBmsState.ResetBMS;
        }
        /// <summary>
        /// The "Reset Port" Menu Item should maintain communications with the selected com port
        /// </summary>
        private void ResetPortMenuClick(object sender, EventArgs e) {
            nextCommToBmsState = CommToBmsState.ScanForBms;
        }
        /// <summary>
        /// The "Clear Fault" should reset fault state and de-assert the Fault output
        /// after the external fault condition has been fixed.
        /// </summary>
        private void ClearFaultMenuClick(object sender, EventArgs e) {
            // The SetVars state sends the cleared fault bytes.
            StuffDataInt(ref variablesBuffer, 0, "00", 1);
            // Three values in variablesBuffer are cleared: field "00" through StuffDataInt, bit 0
            // of OutFlags, and bit 4 of field "20". Only then is the SetVars request made, so the
            // cleared values are the ones sent.
            StuffDataBool(ref variablesBuffer, false, OutFlags, 0);
            StuffDataBool(ref variablesBuffer, false, "20", 4);
            nextCommToBmsState = CommToBmsState.SetVars;
        } // clearFaultMenuClick(Object, EventArgs)
        private void ResetPlotMenuItemClick(object sender, EventArgs e) {
            // A blank bitmap, 4 pixels smaller than the picture box in each direction, replaces
            // plotImg and drops everything drawn so far.
            plotImg = new Bitmap(plotPixBox.Width - 4, plotPixBox.Height - 4);
        }
        private void UpgradeGuiMenuItemClick(object sender, EventArgs e) {
            Process.Start(UpgradeWindowsGuiURL);
        }
        private void OpenManualUrlMenuClick(object sender, EventArgs e) {
            Process.Start(ManualURL);
        }
        private void OpenTechSupportUrlMenuClick(object sender, EventArgs e) {
            Process.Start(TechSupportURL);
        }
        private void AboutMenuClick(object sender, EventArgs e) {
            // The version text is fixed. It and serialNumber fill the first two placeholders of
            // AboutBoxContent, in that order.
            string strGUIver = "(n.a.: running as debug)";
            string strMessage = string.Format(AboutBoxContent, strGUIver,serialNumber);
            MessageBox.Show(strMessage, AboutBoxCaption);
        }
        #endregion
        #region screenHandling
        /// <summary>
        /// Menu groups here act as radio choices. After the exclusive check is set, the matching
        /// meter range is recomputed from the newly checked item.
        /// </summary>
        private void CurrentMenuChanged(object sender, EventArgs e) {
            MutuallyExclMenusChanged(sender);
            SetCurMeterRange();
        }
        private void MiddleMeterChanged(object sender, EventArgs e) {
            MutuallyExclMenusChanged(sender);
            SetCurMeterRange();
        }
        private void TripResetClick(object sender, EventArgs e) {
            // Only the accumulated trip energy is zeroed; the trip mode and range menus are left
            // as they are.
            tripEnergy = 0;
        }
        private void TripMeterModeChanged(object sender, EventArgs e) {
            MutuallyExclMenusChanged(sender);
        }
        private void TripRangeMenuChanged(object sender, EventArgs e) {
            MutuallyExclMenusChanged(sender);
            SetTripMeterRange();
        }

        /// <summary>
        /// Radio-style checking: the sender is checked and every other item under the same parent
        /// ToolStrip is unchecked. The foreach casts each sibling to ToolStripMenuItem, so the
        /// parent must hold only menu items. A sender that isn't a menu item changes nothing.
        /// </summary>
        private void MutuallyExclMenusChanged(object sender) {
            if (sender is ToolStripMenuItem) {
                foreach (ToolStripMenuItem menuItem in
                         ((ToolStripMenuItem)sender).
                             GetCurrentParent().Items) {
                    if (menuItem == sender)
                        menuItem.Checked = true;
                    if ((menuItem != null)
                    & (menuItem != sender)) {
                        menuItem.Checked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the drop-down entries whose Text equals menuText and unchecks all others. If no
        /// entry matches, everything ends up unchecked.
        /// </summary>
        private void SelectMenuText(ToolStripMenuItem menuItem,
                                    string menuText) {
            foreach (ToolStripMenuItem subMenuItem in
                      menuItem.DropDownItems) {
                subMenuItem.Checked = (subMenuItem.Text == menuText);
            }
        }

        /// <summary>
        /// Returns the text of the first checked drop-down entry, or "" when none is checked, so
        /// callers must handle an empty result.
        /// </summary>
        private string GetSelectedMenuText(ToolStripMenuItem menuItem) {
            string retVal = "";
            foreach (ToolStripMenuItem subMenuItem in
                     menuItem.DropDownItems) {
                if (subMenuItem.Checked) {
                    retVal = subMenuItem.Text;
                    break;
                }
            }
            return retVal;
        }

        #endregion
        #region writeConfigToBms

        /// <summary>
        /// Clearing the learned cell data is done by the ReLearn state, not here.
        /// </summary>
        private void ClearCellsBtnClick(object sender, EventArgs e) {
            nextCommToBmsState = CommToBmsState.ReLearn;
        }
        /// <summary>
        /// The button's Tag holds the chemistry key passed to UpdateConfigsForChem, so each
        /// chemistry button needs a string Tag.
        /// </summary>
        private void CellChemBtnClick(object sender, EventArgs e) {
            Button cellChemBtn = (Button)sender;
            UpdateConfigsForChem((string)cellChemBtn.Tag);
            nextCommToBmsState = CommToBmsState.SetStngs;
        }
        private void CapacityNomBoxChanged(object sender,
                                           CancelEventArgs e) {
            // The box is clamped to its Tag limits first, so the value copied and derived below is
            // already limited.
            TextBoxValidating(sender, e);
            // keep the main and secondary numbers in sync
            // also calculate other configuration parameters
            // that are derived from nominal capacity
            string capacityNomStr;
            if (sender == capacityNomBox) {
                capacityNomStr = capacityNomBox.Text;
                capacityNomBox2.Text = capacityNomBox.Text;
            } else {
                capacityNomStr = capacityNomBox2.Text;
                capacityNomBox.Text = capacityNomBox2.Text;
            }
            // Text that isn't an integer counts as 0. For 100, the peak currents become 300 and
            // the continuous currents 100, and nomResBox shows CellRelativeRes / 100. The division
            // is done in float, so a capacity of 0 doesn't throw.
            int capacityNom;
            if (!int.TryParse(capacityNomStr, out capacityNom))
                capacityNom = 0;
            chgPeakCurrBox.Text = Convert.ToString(capacityNom * 3);
            chgContCurrBox.Text = Convert.ToString(capacityNom);
            dchContCurrBox.Text = Convert.ToString(capacityNom);
            dchPeakCurrBox.Text = Convert.ToString(capacityNom * 3);

            nomResBox.Text = Convert.ToString(
             Convert.ToSingle(CellRelativeRes) / Convert.ToSingle(capacityNom));
            // Writes RealRelCapac into field "200" of configurationBuffer before SetStngs is
            // requested, so it goes out with the other settings.
            StuffDataStr(ref configurationBuffer, "200",
                         RealRelCapac, 1);
            nextCommToBmsState = CommToBmsState.SetStngs;
        }
        /// <summary>
        /// The CAN ID is read as hex and must lie in 0 to 0x7FF, the 11-bit standard identifier
        /// range. Here isInRange is true when the value is acceptable. A parse failure or an
        /// out-of-range value clears the box. An empty box is accepted as it is.
        /// </summary>
        private void CanIdValidating(object sender, EventArgs e) {
            TextBox tbox = (TextBox)sender;
            int canIdVal = 0;
            bool isInRange = true;
            string boxText = tbox.Text;
            if (boxText != "") {
            // let's see it's within range
                try {
                    // Hex parse into a 16-bit value: "7FF" gives 2047 and is kept, "800" gives
                    // 2048 and is cleared. "FFFF" parses to -1, which the range test rejects. More
                    // than four digits or non-hex text throws, and the catch marks it out of
                    // range.
                    canIdVal = Convert.ToInt16(boxText, 16);
                } catch {
                    isInRange = false;
                }
                if (canIdVal < 0 | canIdVal > 2047)
                    isInRange = false;
                if (!isInRange) {
                    MessageBox.Show(this, CAN_ID_WasLimited,
                        ParameterWasLimitedTitle, MessageBoxButtons.OK);
                    tbox.Text = "";
                }
            }
        }
        /// <summary>
        /// The Tag is either "min,max" or "min,max,lowerBox,upperBox,delta". With Tag "0,100" and
        /// text "150", the value is clamped to 100, the box is rewritten and a message explains the
        /// limit. Text that isn't a number is treated as 0 before clamping. The Tag must be a
        /// string, because it is cast directly.
        /// </summary>
        private void TextBoxValidating(object sender,
                                       CancelEventArgs e) {
            TextBox textBox = (TextBox)sender;
            string limitTxt = (string)textBox.Tag;
            if (limitTxt != "") {
                float pVal;
                if (!float.TryParse(textBox.Text, out pVal))
                    pVal = 0;
                // check if it's in the specified range for this field
                // the MinMax is defined in the text box tag.
                string[] minMax = limitTxt.Split(',');
                // The limits in the Tag are parsed with the invariant culture, while the box text
                // above and the dependent boxes below use the current culture.
                float minVal = Convert.ToSingle(minMax[0],
                  System.Globalization.CultureInfo.InvariantCulture);
                float maxVal = Convert.ToSingle(minMax[1],
                  System.Globalization.CultureInfo.InvariantCulture);
                // limit the parameter value to the bounds dictated in code:
                try {
                    pVal = Math.Max(pVal, minVal);
                } catch (Exception) {
                }
                try {
                    pVal = Math.Min(pVal, maxVal);
                } catch (Exception) {
                }
                string addLimitedMsg = "";
                // The dependent bounds are applied after min and max, so they win over them. With
                // Tag "2,5,minBox,maxBox,0.1", minBox at 2.5 and maxBox at 4.0, the value ends up
                // in 2.6 to 3.9. An empty name skips that side. Any exception, such as a missing
                // box, bad text or a name without "Box", ends the dependent checks silently.
                if (minMax.Length == 5) {
                    try {
                        // the [4] parameter is a delta that
                        // needs to be observed on more than one other parameter
                        float delta = Convert.ToSingle(minMax[4],
                          System.Globalization.CultureInfo.InvariantCulture);
                        addLimitedMsg = "";
                        string depParameter = "";
                        depParameter = minMax[2]; // the [2] check
                        if (depParameter != "") {
                            float depValue = Convert.ToSingle(
                                    GetTextBox(depParameter).Text);
                            pVal = Math.Max(pVal, depValue + delta);
                            // The box name is shown without its trailing "Box", so "minBox"
                            // appears as "min" in the message.
                            addLimitedMsg += ParameterWasLimited4 +
                              depParameter.Substring(0,
                              depParameter.LastIndexOf("Box")) + " (" +
                              depValue.ToString() + ParameterWasLimited4c;
                        }                        
                        depParameter = minMax[3]; // the [3] check
                        if (depParameter != "") {
                            float depValue = Convert.ToSingle(
                                    GetTextBox(depParameter).Text);
                            pVal = Math.Min(pVal, depValue - delta);
                            addLimitedMsg += ParameterWasLimited5 +
                              depParameter.Substring(0,
                              depParameter.LastIndexOf("Box")) + " (" +
                              depValue.ToString() + ")";
                        }
                    } catch (Exception) {
                    }
                }
                // The message and the rewrite happen only when the final value differs from what
                // the box text parses to. Text that can't be parsed counts as 0 here too.
                float oldVal = 0;
                float.TryParse(textBox.Text, out oldVal);
                if (oldVal != pVal) {
                    string msg = ParameterWasLimited1 + textBox.Text + ParameterWasLimited2
                      + pVal + ParameterWasLimited2a + minVal.ToString() +
                      ParameterWasLimited3 + maxVal.ToString() + addLimitedMsg;
                    textBox.Text = pVal.ToString();
                    MessageBox.Show(this, msg, ParameterWasLimitedTitle,
                                    MessageBoxButtons.OK);
                }
            }
        }
        private void ConfigChanged(object sender, EventArgs e) {
            // The highlight marks the write button to show that edited settings haven't been sent
            // yet.
            writeConfigToBmsBtn.BackColor = HighlightBackColor;
        }
        private void PassWordBox_Validating(object sender,
                                            CancelEventArgs e) {
            // An empty box is left alone. A number is clamped to 0..65535 without rounding, so
            // "70000" becomes "65535" and "12.5" stays, while non-numeric text becomes "0".
            TextBox textBox = (TextBox)sender;
            if (textBox.Text != "") {
                float pVal;
                if (float.TryParse(textBox.Text, out pVal)) {
                    pVal = Math.Max(pVal, 0);
                    pVal = Math.Min(pVal, 65535);
                    textBox.Text = pVal.ToString();
                } else {
                    textBox.Text = "0";
                }
            }
        }
        private void LockPictClick(object sender, EventArgs e) {
            GetPassword();
        }
        /// <summary>
        /// This handles the current sensor gain settings and offset
        /// for the source or the load current sensor
        /// </summary>
        private void CurSnsPresetClick(object sender, EventArgs e) {
            // The button's text is a sensor size looked up in CurrSnsrSize, and the gain comes
            // from the same position in CurrSnsrGain, so the two arrays must stay parallel. The
            // offset defaults to "4095" and becomes "0" when the input combo is at index 1 and the
            // preset index is above 1. A Tag of "Src" fills the source boxes; any other Tag fills
            // the load boxes.
            Button button = (Button)sender;
            int presetIndex = Array.IndexOf(CurrSnsrSize,
              (int)Convert.ToInt16(button.Text));
            int curSnsrGain = CurrSnsrGain[presetIndex];
            string curSnsrOfst = "4095";
            if (button.Tag.ToString() == "Src") {
                sourceCurGainBox.Text = curSnsrGain.ToString();
                if (srcCurrSnsrInCmbBox.SelectedIndex == 1 & presetIndex > 1)
                    curSnsrOfst = "0";
                sourceCurOfstBox.Text = curSnsrOfst;
            } else {
                loadCurGainBox.Text = curSnsrGain.ToString();
                if (lodCurrSnsrInCmbBox.SelectedIndex == 1 & presetIndex > 1)
                    curSnsrOfst = "0";
                loadCurOfstBox.Text = curSnsrOfst;
            }
        }
        /// <summary>
        /// This zeros the source current sensor
        /// </summary>
        private void ZeroSourceCurSnsClick(object sender,
                                           EventArgs e) {
            // Zeroing copies the current reading text into the offset box unchanged, so the box
            // holds whatever format the reading shows.
            sourceCurOfstBox.Text = sourceCurRdngBox.Text;
        }
        /// <summary>
        /// This zeros the load current sensor
        /// </summary>
        private void ZeroLoadCurSnsClick(object sender, EventArgs e) {
            loadCurOfstBox.Text = loadCurRdngBox.Text;
        }
        #endregion
        #region resistanceTab
        /// <summary>
        /// Non-numeric box text counts as 0. A new bitmap is handed to the picture box first and
        /// then drawn on. Column x is the temperature -40 + 110·x/width, so the plot runs from -40
        /// to just under 70 degrees, drawn 37 pixels in from the left.
        /// </summary>
        private void ResVsTemperChanged(object sender, EventArgs e) {
            int cornerTemp;
            if (!int.TryParse(resVsTempCornerBox.Text,out cornerTemp))
                cornerTemp = 0;
            double deltaRes;
            if (!double.TryParse(resVsTempDltResBox.Text, out deltaRes))
                deltaRes = 0;
            double resSlope;
            if (!double.TryParse(resVsTempSlopeBox.Text, out resSlope))
                resSlope = 0;
            int xPixel, yPixel, prevYPixel, plotCol, plotRow, yPixelTop, yPixelBtm;
            double aTemp;
            double aRes;
            prevYPixel = -1;
            Bitmap plotImg = new Bitmap(nomResCurvePixBox.Width - 4,
                                        nomResCurvePixBox.Height - 4);
            ShowImage(nomResCurvePixBox, plotImg);
            
            // ofstRes shifts every point so the curve passes through exactly 100% at 25 degrees.
            // Without it, the plot would show the curve's raw value at 25 degrees instead.
            double tminus25mod = ResPctAtTemp(25, resSlope, deltaRes,
                                              cornerTemp, 0);
            // discount the 25 deg.C res from all the plots:
            double ofstRes = 100 - tminus25mod;
            for (xPixel = 0; xPixel < ResVsTempGraphWidth; xPixel++) {
                aTemp = -40 + 1.0 * xPixel * 110 / ResVsTempGraphWidth;
                aRes = ResPctAtTemp(aTemp, resSlope, deltaRes, cornerTemp, ofstRes);
                        // % of nominal resistance
                // plot either dot or line for the relative resistance value
                aRes = Math.Min(1000, Math.Max(0, aRes));  // limit to range 0% - 1000%
                // The 0–1000% range maps to 199 pixels, so 100% sits round(19.9) = 20 pixels above
                // the graph bottom.
                yPixel = ResVsTempGraphBottom - (int)Math.Round(1.0 *
                            199 * aRes / 1000, 0); // pixels down
                if (prevYPixel == -1)
                    prevYPixel = yPixel;
                plotCol = xPixel + 37;
                yPixelTop = Math.Min(prevYPixel, yPixel); // prevYPixel has a greater value of
                yPixelBtm = Math.Max(prevYPixel, yPixel); // the two
                // A vertical run from the previous point's row to this one's fills gaps on steep
                // slopes. Rows at 8 or above the graph bottom are skipped, which keeps the line
                // inside the plot area.
                for (plotRow = yPixelTop; plotRow <= yPixelBtm; plotRow++) {
                    if (plotRow <= ResVsTempGraphBottom &
                     plotRow > 8) {
                        plotImg.SetPixel(plotCol, plotRow, Color.Blue);
                    }
                }
                prevYPixel = yPixel;
            }
        }
        /// <summary>
        /// This is a smoothed corner. With m = slope·(corner − T)/2, the result ofst + √(m² + d²) +
        /// m rises about slope per degree below the corner, levels out toward ofst above it, and
        /// equals ofst + d at the corner. For slope 2, corner 0, d 10 and T −20: m = 20, and √500 +
        /// 20 ≈ 42.36.
        /// </summary>
        private double ResPctAtTemp(double aTemp, double resSlope,
                                    double deltaRes, double cornerTemp,
                                    double ofstRes) {
            double tempMid = resSlope * (cornerTemp - aTemp) / 2; // 2x, because 
                                  // slope numbers are defined as res. change per 1 deg. C. at 25 deg.C
            return ofstRes + Math.Sqrt(tempMid * tempMid + deltaRes * deltaRes) +
                   tempMid;
        }
        /// <summary>
        /// Works the same way as ResVsTemperChanged, but the x axis spans SOC 0 to just under 100%,
        /// the curve is pinned to 100% at 50% SOC, and rows at 13 or above are skipped.
        /// </summary>
        private void ResVsSocChanged(object sender, EventArgs e) {
            int cornerSOC;
            if (!int.TryParse(resVsSocCornerBox.Text, out cornerSOC))
                cornerSOC = 0;
            double deltaRes;
            if (!double.TryParse(resVsSocDltResBox.Text, out deltaRes))
                deltaRes = 0;
            double resSlope;
            if (!double.TryParse(resVsSocSlopeBox.Text,out resSlope))
                resSlope = 0;
            int xPixel, yPixel, prevYPixel, plotCol, plotRow, yPixelTop, yPixelBtm;
            double a_SOC;
            double aRes;
            prevYPixel = -1;
            Bitmap plotImg = new Bitmap(resVsSocPixBox.Width - 4,
                                        resVsSocPixBox.Height - 4);
            ShowImage(resVsSocPixBox, plotImg);
            // at end of an empty cell, more resistance
            double soc50 = ResPctAtSOC(50, resSlope, deltaRes, cornerSOC, 0);
            double ofstRes = 100 - soc50;
            for (xPixel = 0; xPixel < ResVsSocGraphWidth; xPixel++) {
                a_SOC = 0 + 1.0 * xPixel * 100 / ResVsSocGraphWidth;
                aRes = ResPctAtSOC(a_SOC, resSlope, deltaRes, cornerSOC, ofstRes);
                        // % of nominal resistance
                        // plot either dot or line for the relative resistance value
                aRes = Math.Min(1000, Math.Max(0, aRes)); // limit range 0% - 1000%
                yPixel = ResVsSocGraphBottom - (int)Math.Round(1.0 *
                            199 * aRes / 1000, 0);
                if (prevYPixel == -1)
                    prevYPixel = yPixel;
                plotCol = xPixel + 37;
                yPixelTop = Math.Min(prevYPixel, yPixel); // prevYPixel has a greater value of
                yPixelBtm = Math.Max(prevYPixel, yPixel); // the two
                for (plotRow = yPixelTop; plotRow <= yPixelBtm; plotRow++) {
                    if (plotRow <= ResVsSocGraphBottom &
                        plotRow > 13) {
                        plotImg.SetPixel(plotCol, plotRow, Color.Blue);
                    }
                }
                prevYPixel = yPixel;
            }
        }
        /// <summary>
        /// Uses the same smoothed-corner formula as ResPctAtTemp. Resistance grows about slope per
        /// percent below cornerSOC and levels toward ofstRes above it.
        /// </summary>
        private double ResPctAtSOC(double anSOC, double resSlope,
                                    double deltaRes, double cornerSOC,
                                    double ofstRes) {
            double socMid = resSlope * (cornerSOC - anSOC) / 2; // 2x, because 
                               // slope numbers are defined as res. change per 1 % SOC at 50 %
            return ofstRes + Math.Sqrt(socMid * socMid + deltaRes * deltaRes) +
                   socMid;
        }
        #endregion
        #region SOC Tab
        private void OcvCoeffChanged(object sender, EventArgs e) {
            double coeffSlope;
            if (!double.TryParse(ocvCoeffSlopeBox.Text, out coeffSlope))
                coeffSlope = 0;
            int cornerSOC;
            if (!int.TryParse(ocvCoeffCornerBox.Text, out cornerSOC))
                cornerSOC = 0;
            double coeffFull;
            if (!double.TryParse(ocvCoeffFullBox.Text, out coeffFull))
                coeffFull = 0;
            // The values are clamped to the slider ranges before the sliders are set, because a
            // slider Value outside its range throws. The sliders get truncated integers, so 2.7
            // shows as 2, while the curve still uses 2.7.
            coeffSlope = Math.Min((double)ocvCoeffSlopeSlider.Maximum,
                                  Math.Max((double)ocvCoeffSlopeSlider.Minimum,
                                           coeffSlope));
            cornerSOC = Math.Min(ocvCoeffCornerSlider.Maximum,
                                 Math.Max(ocvCoeffCornerSlider.Minimum,
                                          cornerSOC));
            coeffFull = Math.Min((double)ocvCoeffFullSlider.Maximum,
                                 Math.Max((double)ocvCoeffFullSlider.Minimum,
                                          coeffFull));
            ocvCoeffSlopeSlider.Value = (int)coeffSlope;
            ocvCoeffCornerSlider.Value = cornerSOC;
            ocvCoeffFullSlider.Value = (int)coeffFull;
            int xPixel, yPixel, prevYPixel, plotCol, plotRow, yPixelTop, yPixelBtm;
            double a_SOC;
            double coeff;
            prevYPixel = -1;
            Bitmap plotImg = new Bitmap(ocvCoeffPixBox.Width - 4, ocvCoeffPixBox.Height - 4);
            ShowImage(ocvCoeffPixBox, plotImg);
            int graphHeight = 199;
            // x runs from -1 to the width inclusive, which draws one extra column on each side of
            // the nominal range, offset by OcvCoeffGraphLeft.
            for (xPixel = -1; xPixel <= OcvCoeffGraphWidth;xPixel++) {
                a_SOC = 0 + 1.0 * xPixel * 100 / OcvCoeffGraphWidth;
                coeff = OcvCoeffAtSOC(a_SOC, coeffSlope, coeffFull, cornerSOC);
                // plot either dot or line for the relative resistance value
                coeff = Math.Min(6000, Math.Max(-400, coeff)); // -400 ... 6000
                // −400..6000 maps to 199 pixels, so a coefficient of 0 sits round(199·400/6400) =
                // 12 pixels above the bottom, and 6000 sits 199 above it.
                yPixel = OcvCoeffGraphBottom - (int)Math.Round(1.0 * graphHeight *
                            (coeff - -400) / (6000 - -400), 0);
                if (prevYPixel == -1)
                    prevYPixel = yPixel;
                plotCol = xPixel + OcvCoeffGraphLeft;
                yPixelTop = Math.Min(prevYPixel, yPixel); // prevYPixel has a greater value of
                yPixelBtm = Math.Max(prevYPixel, yPixel); // the two
                for (plotRow = yPixelTop; plotRow <= yPixelBtm; plotRow++) {
                    if (plotRow <= OcvCoeffGraphBottom &
                        plotRow > 12) {
                        plotImg.SetPixel(plotCol, plotRow, Color.Blue);
                    }
                }
                prevYPixel = yPixel;
            }
            
        }
        /// <summary>
        /// The curve is flat at coeffFull for SOC at or above the corner and rises linearly below
        /// it. With full 100, slope 20 and corner 20, SOC 10 gives 100 + 20·10 = 300.
        /// </summary>
        private double OcvCoeffAtSOC(double anSOC, double coeffSlope,
                                    double coeffFull, double cornerSOC) {
            if (anSOC >= cornerSOC)
                return coeffFull;
            else
                return coeffFull + (coeffSlope * (cornerSOC - anSOC));
        }
        /// <summary>
        /// Each preset fills the source-current CAN message fields. The message IDs are hex text
        /// checked by CanIdValidating, where "611" is 0x611 = 1553, inside the 0x7FF limit. Cases 0
        /// and 2 change nothing, and only case 3 sets a gain.
        /// </summary>
        private void CanChargerChanged(object sender, EventArgs e) {
            switch (((ComboBox)sender).SelectedIndex) {
            case 0: // Not intended for use
                break;
            case 1:
                // fill in current input parameters
                sourceCurrMsgIdBox.Text = "611";
                sourceCurr1stByteCmbBox.SelectedIndex = 6;
                sourceCurrFormatCmbBox.SelectedIndex = 1;
                sourceCurrMsgOfstBox.Text = "0";
                sourceCurrMsgUnitsBox.Text = "10";
                sourceCurrRevChkBox.Checked = true;
                srcCurrSnsrInCmbBox.SelectedIndex = 0;
                break;
            case 2:
                break;
            case 3:
                // fill in current input parameters
                sourceCurrMsgIdBox.Text = "616";
                sourceCurr1stByteCmbBox.SelectedIndex = 3;
                sourceCurrFormatCmbBox.SelectedIndex = 0;
                sourceCurrMsgOfstBox.Text = "0";
                sourceCurrMsgUnitsBox.Text = "700";
                sourceCurrRevChkBox.Checked = true;
                srcCurrSnsrInCmbBox.SelectedIndex = 0;
                sourceCurGainBox.Text = "50";
                break;
            case 4:
                // fill in current input parameters
                sourceCurrMsgIdBox.Text = "271";
                sourceCurr1stByteCmbBox.SelectedIndex = 4;
                sourceCurrFormatCmbBox.SelectedIndex = 2;
                sourceCurrMsgOfstBox.Text = "0";
                sourceCurrMsgUnitsBox.Text = "100";
                sourceCurrRevChkBox.Checked = true;
                srcCurrSnsrInCmbBox.SelectedIndex = 0;
                break;
            case 5:
                // fill in current input parameters
                sourceCurrMsgIdBox.Text = "305";
                sourceCurr1stByteCmbBox.SelectedIndex = 3;
                sourceCurrFormatCmbBox.SelectedIndex = 2;
                sourceCurrMsgOfstBox.Text = "0";
                sourceCurrMsgUnitsBox.Text = "100";
                sourceCurrRevChkBox.Checked = true;
                srcCurrSnsrInCmbBox.SelectedIndex = 0;
                break;
                // more chargers can be defined in this fashion
            } // switch
        }
        private void CanMtrDrvrChanged(object sender, EventArgs e) {
            switch (((ComboBox)sender).SelectedIndex) {
            case 0: // Not intended for use
                break;
            case 1:
                break;
            case 2:
                break;
            case 3:
                break;
            case 4:
                break;
            }
        }
        #endregion
        #region mntGraph
        /// <summary>
        /// Each graph choice sets graphParameter and passes ChangeGraphParameter a unit label, a
        /// .NET numeric format ("F2" gives two decimals) and the axis minimum and maximum.
        /// </summary>
        private void CellVtgGraphSelected(object sender, EventArgs e) {
            graphParameter = GraphParameter.CellVtgGraph;
            ChangeGraphParameter(" V ", "F2",
                                 2, MaxReportedCellVtg);
        }
        private void CellTempGraphSelected(object sender, EventArgs e) {
            graphParameter = GraphParameter.CellTempGraph;
            ChangeGraphParameter(" ¬\u0081C", "F0",
                                 GraphMinTemp, 70);
        }
        private void CellResGraphSelected(object sender, EventArgs e) {
            graphParameter = GraphParameter.CellResGraph;
            ChangeGraphParameter("mŒ©", "F1",
                                 0, 25);
        }
        private void PckVtgGraphSelected(object sender, EventArgs e) {
            graphParameter = GraphParameter.PckVtgGraph;
            // The pack-voltage axis takes its bounds from the current axis label texts.
            // short.Parse throws on a non-numeric label, and there is no catch in this handler.
            int high = short.Parse(pckVtgLbl10.Text);
            int low = short.Parse(pckVtgLbl0.Text);

            ChangeGraphParameter(" V ", "F0", low, high);
        }
        private void PckCurGraphSelected(object sender, EventArgs e) {
            int low = int.Parse(pckCurLbl0.Text);
            int high = int.Parse(pckCurLbl10.Text);
            graphParameter = GraphParameter.PckCurGraph;
            ChangeGraphParameter(" A", "F0", low, high);
        }
        private void SocGraphSelected(object sender, EventArgs e)
        {
            graphParameter = GraphParameter.SocGraph;
            ChangeGraphParameter("%", "F0", 0, 100);
        }
        private void LoadsOnGraphSelected(object sender, EventArgs e) {
            graphParameter = GraphParameter.LoadsGraph;
            // The loads axis runs from 0 up to the number of series cells.
            ChangeGraphParameter("", "F0", 0,
                                  noOfSeriesCells);
        }
        #endregion
        #region mntStatus
        private void MonitoredCellNumberChanged(object sender, EventArgs e) {
            UpdateMonitoredCellNo();
        }
        /// <summary>
        /// Increment monitored cell number (stat tab pane)
        /// </summary>
        private void StatusCellNoIncr_Click(object sender, EventArgs e) {
            try {
                // The new index is capped at the cell count from noOfCellsInSeriesBox minus one. A
                // bad count or an index past the combo's items throws, and the catch turns that
                // into the error dialog.
                monitoredCellNumberCBox.SelectedIndex =
                    Math.Min(int.Parse(noOfCellsInSeriesBox.Text) - 1,
                             monitoredCellNumberCBox.SelectedIndex + 1);
                UpdateMonitoredCellNo();
            } catch (Exception) {
                MessageBox.Show(this, ErrorDialogMsg, DialogTitle,
                               MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Decrement monitored cell number (stat tab pane)
        /// </summary>
        private void StatusCellNoDecr_Click(object sender, EventArgs e) {
            try {
                // Stops at 0. With nothing selected (index −1), the result is also 0.
                monitoredCellNumberCBox.SelectedIndex =
                    Math.Max(0,
                             monitoredCellNumberCBox.SelectedIndex - 1);
                UpdateMonitoredCellNo();
            } catch (Exception) {
                MessageBox.Show(this, ErrorDialogMsg, DialogTitle,
                               MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #region PeakDetect
        private void peakResetBtn_Click(object sender, EventArgs e) {
            PeakReset();
        }
        #endregion
        #endregion
        #region mntTest
        #region analogOutputTest
        private void AnalogOutputForceBoxClick(object sender, EventArgs e) {
            // The clicked box is remembered in forcedValBox so the preset buttons know which value
            // to set. The panel is placed at the box's top, immediately to its left.
            forcedValBox = (TextBox)sender;
            forceBtnsPnl.Top = forcedValBox.Top;
            forceBtnsPnl.Left = forcedValBox.Left - forceBtnsPnl.Width;
            forceBtnsPnl.BringToFront();
            forceBtnsPnl.Visible = true;
            // turn on forcing:
            StuffDataBool(ref variablesBuffer, true, "20", 2);
            nextCommToBmsState = CommToBmsState.SetVars;
        }
        private void AnalogOutputForcePresetBtnClick(object sender,
                                                     EventArgs e) {
            string minPsblVal = "0";
            string maxPsblVal = "100";
            string normlVal = ""; // init crashes if it's not initialized
            // The middle value is an integer average, (0 + 100) / 2 = 50.
            try {
                normlVal = (
                             (Convert.ToInt16(minPsblVal) +
                              Convert.ToInt16(maxPsblVal)) / 2
                           ).ToString();
            } catch (Exception) { }
            Button presetBtn = (Button)sender;
            // The preset button's text chooses the value: "<" gives the minimum, "|" the middle
            // and ">" the maximum. Any other text leaves the box unchanged before the update.
            if (presetBtn.Text == "<")
                forcedValBox.Text = minPsblVal;
            if (presetBtn.Text == "|")
                forcedValBox.Text = normlVal;
            if (presetBtn.Text == ">")
                forcedValBox.Text = maxPsblVal;
            UpdateAnalogOutputForcedValues();
        }
        private void AnalogOutputForceValueChanged(object sender,
                                                   CancelEventArgs e) {
            UpdateAnalogOutputForcedValues();
        }
        #endregion
        #endregion
    } // LithiumateProGUI
} // Fenreza
