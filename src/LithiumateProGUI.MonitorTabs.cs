/*
 * Refreshes the monitor tabs from the latest variables and configuration buffers, which hold hex
 * text with two characters per byte. The refresh covers per-bank board status, the status-page
 * readouts, the tipping-bucket bars and plot traces for cell voltage, resistance, temperature,
 * pack voltage and current, the charge and discharge limits, and the monitored-cell and override
 * panels. UpdateTabsFromVars reads bytes through the ParseData helpers and turns them into text,
 * colors and panel positions. It passes each trace to PlotSegment and keeps the returned point in
 * a prev...Pt field for the next pass. Peak fields persist between passes and are reset whenever
 * peak display is off. Some steps depend on order: noOfSeriesCells is set first and adjusted after
 * the bank loop, and the pack-voltage scale labels are written before they are read back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fenreza
{
	public partial class LithiumateProGUI : Form
	{
        /// <summary>
        /// Runs one full refresh pass and keeps no local state between calls, so anything that must
        /// carry over lives in form fields: the peak values, their cell numbers and the previous
        /// plot points.
        /// </summary>
        private void UpdateTabsFromVars()
        {
            // Some local to allow it to sort the banks into BMS sequence:
            noOfSeriesCells = ParseDataInt(variablesBuffer, NoOfSeriesCells, 1);

            // Cell numbering in the bank tooltips starts at 1 or 0, depending on the menu item.
            int nextAssignID = cellNumberStartFrom1MenuItem.Checked ? 1 : 0;

            // These locals are assigned in every branch of the status chain below, which lets the
            // shared label and tooltip code after the chain use them without further checks.
            int bankStatusCode, newNoOfCells, newLocalAssignID, bankNo, lastAssignID;
            string newLabelText, newTipText;
            Color newLabelBackColor, newLabelForeColor;

            // Only banks with a working status add to this total, so banks in an error state count
            // as zero boards seen.
            int totalCombinedBoards = 0;

            // Display status bank ID tab:
            for (int b = 0; b < 16; b++)
            {
                // Banks are visited in display order. With the most-negative option on, b=0 reads
                // bank 15, so both the buffer index and the label name follow bankNo, not b.
                bankNo = b;
                if (cellNumberStartFromMostNegativeMenuItem.Checked) bankNo = 15 - b; // counts down from 15 to 0 if ON.

                // All:
                bankStatusCode = Convert.ToInt32(variablesBuffer.Substring(2 * (Convert.ToInt32(BankStatus16, 16) + bankNo), 2), 16);
                // The configuration buffer stores the expected cell count for bank n at byte n,
                // read as two hex characters from offset 2 * n.
                newNoOfCells = Convert.ToInt32(configurationBuffer.Substring(2 * bankNo, 2), 16);

                // The low seven bits of the status byte give the number of boards the bank reports
                // seeing. For example, a status of 0x88 gives 8 with the top bit set.
                newLocalAssignID = bankStatusCode % 128;

                // Codes below CC_ID_CommErr mean the bank answered. The branches after it match
                // three specific error codes, and any other value falls to the unknown-error
                // branch.
                if (bankStatusCode < CC_ID_CommErr) // Working boards.
                {
                    // The seen count is compared with the configured count. With 8 expected and a
                    // status of 6, the label shows "6" on fault colors and the tooltip starts with
                    // the missing text.
                    if (newLocalAssignID == newNoOfCells)
                    {
                        newLabelText = "OK";
                        newLabelBackColor = OkBackColor;
                        newLabelForeColor = OkForeColor;
                    }
                    else if (newLocalAssignID < newNoOfCells)
                    {
                        newLabelText = BankErrMissing;
                        newLabelBackColor = FaultBackColor;
                        newLabelForeColor = FaultForeColor;
                    }
                    else
                    {
                        newLabelText = BankErrTooMany;
                        newLabelBackColor = FaultBackColor;
                        newLabelForeColor = FaultForeColor;
                    }
                    // The tooltip is built from the status text before the label text is replaced
                    // by the bare count, so the label stays short while the tooltip carries the
                    // full explanation.
                    newTipText = newLabelText + BankErrExpected + newNoOfCells.ToString() + BankErrSeen + newLocalAssignID.ToString() + BankErrCode + bankStatusCode;
                    newLabelText = newLocalAssignID.ToString();

                    totalCombinedBoards += newLocalAssignID;
                }
                else if (bankStatusCode == CC_ID_CommErr)
                {
                    // Error branches report zero boards seen, and this zero also goes to the
                    // cells-seen box below.
                    newLocalAssignID = 0;
                    newLabelText = AsgnID_ErrMsg;
                    newLabelBackColor = FaultBackColor;
                    newLabelForeColor = FaultForeColor;
                    newTipText = newLabelText + BankErrExpected + newNoOfCells.ToString() + BankErrCode + bankStatusCode;
                    newLabelText = "E";
                }
                else if (bankStatusCode == CC_CommErr)
                {
                    newLocalAssignID = 0;
                    newLabelText = CommErrMsg;
                    newLabelBackColor = FaultBackColor;
                    newLabelForeColor = FaultForeColor;
                    newTipText = newLabelText + BankErrExpected + newNoOfCells.ToString() + BankErrCode + bankStatusCode;
                    newLabelText = "E";
                }
                else if (bankStatusCode == CC_NoComm)
                {
                    newLocalAssignID = 0;
                    // A bank with no communication and no configured cells is unused rather than
                    // faulty, so it gets the inactive colors and a blank label instead of "E".
                    if (newNoOfCells == 0)
                    {
                        newLabelText = "Not used";
                        newLabelBackColor = InactiveBackColor;
                        newLabelForeColor = InactiveForeColor;
                    }
                    else
                    {
                        newLabelText = NoCommErrMsg;
                        newLabelBackColor = FaultBackColor;
                        newLabelForeColor = FaultForeColor;
                    }
                    newTipText = newLabelText + BankErrExpected + newNoOfCells.ToString() + BankErrCode + bankStatusCode;
                    newLabelText = newNoOfCells == 0 ? "" : "E";
                }
                else // All other errors:
                {
                    newLocalAssignID = 0;
                    newLabelText = BankErrUnknown;
                    newLabelBackColor = FaultBackColor;
                    newLabelForeColor = FaultForeColor;
                    newTipText = newLabelText + BankErrExpected + newNoOfCells.ToString() + BankErrCode + bankStatusCode;
                    newLabelText = "E";
                }

                // The label and the text box are looked up by name from bankNo, so a bank shows on
                // its own controls whichever way the loop is counting.
                Label statusLbl = GetLabel("bankStatus" + bankNo.ToString() + "Lbl");
                statusLbl.Text = newLabelText;

                // Cell ranges are handed out in the order the banks are visited. Starting at 1, an
                // 8-cell bank shows "1~8" and the next bank starts at 9. A bank with no cells
                // gives lastAssignID = nextAssignID - 1, so the next bank keeps the same start
                // number.
                lastAssignID = nextAssignID + newNoOfCells - 1;
                string assignIDstr = nextAssignID.ToString() + "~" + lastAssignID.ToString();
                if (newNoOfCells == 0) { assignIDstr = "none"; }
                if (newNoOfCells == 1) { assignIDstr = nextAssignID.ToString(); }

                // The bank number and cell range are placed ahead of the status text built in the
                // branches.
                newTipText = "Bank " + bankNo + "\nCells #: " + assignIDstr + "\n" + newTipText;
                nextAssignID = lastAssignID + 1;

                toolTip.SetToolTip(statusLbl, newTipText);
                statusLbl.BackColor = newLabelBackColor;
                statusLbl.ForeColor = newLabelForeColor;

                // All: (from this point, error states of the above if's is not important):

                GetTextBox("bankCellsSeen" + bankNo.ToString() + "Box").Text = newLocalAssignID.ToString();

                // Sets the comm-fault label from the csa_comm_fault level-fault bit, passing no
                // warning state.
                UpdateStatusLabelWFlags(commFltLbl, false, ParseDataBool(variablesBuffer, LvlFaultFlags, (int)LvlFaltFlgBit.csa_comm_fault));

            } // loop for next ID tab status.

            // The seen total is written before any adjustment to the series count, so this box
            // shows the raw sum over working banks.
            noOfCellBoardsSeenBox.Text = totalCombinedBoards.ToString();

            // A one-byte series count of 0 stands for 256 when all 256 boards are seen. The later
            // pack-voltage tip zones and charger Vmax also read this value.
            if (totalCombinedBoards == 256 & noOfSeriesCells == 0) noOfSeriesCells = 256; // Just for this box, so that 256 is seen when all boards are actually present.

            // The strings-in-parallel count is a single byte and is shown in both the
            // configuration box and the monitor box.
            int SIPCells = ParseDataInt(variablesBuffer, "71", 1);
            stringsInParallConfigBox.Text = SIPCells.ToString();
            stringsInParalMonitBox.Text = stringsInParallConfigBox.Text;

            // The calculated total is series cells times parallel strings. For example, 14 series
            // cells and 2 strings give 28.
            totalCellBoardsCalcBox.Text = (noOfSeriesCells * SIPCells).ToString();


            // The discrepancy label compares the box texts rather than numbers, so it appears when
            // the configured total differs from either the calculated total or the seen total.
            cellDiscrepancyLbl.Visible = totalCellBoardsConfigdBox.Text != totalCellBoardsCalcBox.Text | totalCellBoardsConfigdBox.Text != noOfCellBoardsSeenBox.Text;




            // Bits 2 and 3 of this byte are read again near the end to show the override panels,
            // and anyMenuEnabled switches the limit-cause tooltips to ForcedCause.
            bool serviceMenuEnabled = ParseDataBool(variablesBuffer, "20", 2);
            bool advancedMenuEnabled = ParseDataBool(variablesBuffer, "20", 3);
            bool anyMenuEnabled = serviceMenuEnabled | advancedMenuEnabled;

            // Status page:

            LightLED(k1Lbl, OutFlags, (int)OutFlgBit.k1, false);
            // Each relay and switch indicator is lit from its own bit of OutFlags.
            LightLED(k2Lbl, OutFlags, (int)OutFlgBit.k2, false);
            LightLED(k3Lbl, OutFlags, (int)OutFlgBit.k3, false);

            LightLED(swPosLbl, OutFlags, (int)OutFlgBit.k4, false);
            LightLED(swNegLbl, OutFlags, (int)OutFlgBit.k5, false);
            LightLED(swPreChargeLbl, OutFlags, (int)OutFlgBit.r6, false);

            // The voltage-seen indicator uses bit 5 of the same byte that holds the menu bits,
            // with the last argument set to true, unlike the OutFlags indicators above.
            LightLED(voltageSeenLbl, "20", 5, true);

            sohBox.Text = ParseDataStr(variablesBuffer, "4E", 1);
            
            
            
            
            // The low-SOH label is shown only while the soh_low warning bit is set.
            lowSOH_Lbl.Visible = ParseDataBool(variablesBuffer, WarningFlags, (int)WrnFlgBit.soh_low);

            // The loads-on maximum label mirrors the configured total text.
            loadsOnMaxLbl.Text = totalCellBoardsConfigdBox.Text;
            int numOfCmbnCells = 0;
            int.TryParse(totalCellBoardsConfigdBox.Text, out numOfCmbnCells);
            // The progress bar maximum comes from the configured total text. Unparsable text gives
            // 0, and the loads-on count below is clamped to this maximum.
            loadsOnProgBar.Maximum = numOfCmbnCells;
            // Bits 0 and 1 of this byte set the source and load power fields before
            // UpdatePowerStatus runs. loadPower also chooses which current-sensor selector is used
            // further down.
            sourcePower = ParseDataBool(variablesBuffer, "0A", 0);
            loadPower = ParseDataBool(variablesBuffer, "0A", 1);
            UpdatePowerStatus();

            // Seconds since boot come from a three-byte value and are shown as
            // days:hours:minutes:seconds with three digits for the days. For example, 90061
            // seconds shows as 001:01:01:01.
            int secSinceBooted = ParseDataInt(variablesBuffer, "03", 3);
            TimeSpan ts = TimeSpan.FromSeconds(secSinceBooted);
            pwrUpTimeBox.Text = string.Format("{0:D3}:{1:D2}:{2:D2}:{3:D2}", ts.Days, ts.Hours, ts.Minutes, ts.Seconds);

            cycleNoBox.Text = ParseDataStr(variablesBuffer, "01", 2);

            // The source and load current texts are copied unchanged to the matching boxes on the
            // test tab.
            sourceCurrBox.Text = ParseDataCurStr(variablesBuffer, "06", "F1");
            sourceCurrBoxTest.Text = sourceCurrBox.Text;

            loadCurrBox.Text = ParseDataCurStr(variablesBuffer, "08", "F1");
            loadCurrBoxTest.Text = loadCurrBox.Text;


            float fltValue;
            // The charger voltage limit is the per-cell maximum from its text box times the series
            // count. For example, 3.5 with 16 cells gives 56. Text that cannot be parsed counts as
            // 0.
            if (!float.TryParse(vCellMaxBox.Text, out fltValue)) fltValue = 0;
            chargerVmaxBox.Text = (fltValue * noOfSeriesCells).ToString();

            // The 0B byte is a fraction of 255 applied to chgPeakCurr2, as everywhere else it is
            // read. Example: 255 with 300 gives 300, and 128 with 200 gives 100.
            int IMaxChg = chgPeakCurr2 * ParseDataInt(variablesBuffer, "0B", 1) / 255;
            // The peak charge current, scaled by the limit byte, is shown as a whole number.
            chargerImaxBox.Text = IMaxChg.ToString();



            int calcSoc = 0;
            // A forced SOC applies only while the service menu bit is on and the force box is not
            // blank. Text that cannot be parsed is used as 0 for the meter, but socBox still shows
            // the raw text.
            if (serviceMenuEnabled & forceSocBox.Text.Trim() != "")
            {
                int forcedSOC;
                if (!int.TryParse(forceSocBox.Text, out forcedSOC)) forcedSOC = 0;
                calcSoc = forcedSOC;
                socBox.Text = forceSocBox.Text;
            }
            else
            {
                // The SOC byte is stored at twice the percentage, so 200 becomes 100 after
                // halving.
                calcSoc = ParseDataInt(variablesBuffer, "0E", 1);

                calcSoc /= 2; // Adjusts GuageValueOutput to be within a proper percentage.

                // In peak mode the lowest SOC seen is held and shown. Turning peak mode off resets
                // the peak to 100, so the first reading after peak mode is turned back on replaces
                // it.
                if (showPeakValuesMenuItem.Checked)
                {
                    if (calcSoc < peakMinSOC) peakMinSOC = calcSoc;
                    calcSoc = peakMinSOC;
                }
                else
                {
                    peakMinSOC = 100;
                }

                socBox.Text = calcSoc.ToString();
                // The force box follows the live value only while the user is not editing it, so
                // typed text is not overwritten mid-entry.
                if (!forceSocBox.Focused) forceSocBox.Text = socBox.Text;
            }

            // The bar's top edge falls as SOC rises. For example, a 200-pixel panel at 75 percent
            // gives a top of 50.
            socMeterBarPnl.Top = pnlSocMeter.Height * (100 - calcSoc) / 100;

            // The SOC trace is plotted at the bar's top position, and the returned point becomes
            // the starting point for the next pass.
            prevSocPt = PlotSegment(prevSocPt, socMeterBarPnl.Top, plotSocColor);

            dodBox.Text = ParseDataStr(variablesBuffer, "48", 2);

            // The analog SOC meter gets the same value as the bar, whether it is forced, live or
            // the held peak.
            socAnalogMeter.SetValue(calcSoc);



            // Status page Tipping bucket graphs:

            int cellMeterVal = ParseDataInt(variablesBuffer, MinCellVtg, 1);
            // A byte value of 255 means no reading. In that case the bar drops to the panel bottom
            // and the text is cleared, as in the branch below.
            if (cellMeterVal != 255)
            {
                // In peak mode the lowest cell voltage seen is held. When it is off, the stored
                // peak is reset to 255 so the next reading replaces it.
                if (showPeakValuesMenuItem.Checked)
                {
                    if (cellMeterVal < peakMinCellVtg)
                    {
                        peakMinCellVtg = cellMeterVal;
                        // The cell-number box still holds last pass's number here, because it is
                        // rewritten only after the max-voltage bar below.
                        peakMinCellVtgNo = minCellVtgNoBox.Text;
                    }

                    cellMeterVal = peakMinCellVtg;
                }
                else
                {
                    peakMinCellVtg = 255;
                }

                // Cell-voltage bars map 0..255 onto the panel height. For example, with a
                // 200-pixel panel a reading of 153 gives a top of 200 * 102 / 255 = 80.
                pnlMinCellVtgBar.Top = pnlCellVtgMeter.Height * (255 - cellMeterVal) / 255;
                // Values outside the min/max limits get fault colors, values outside the low/high
                // limits get warning colors, and values within both get OK colors.
                pnlMinCellVtgBar.BackColor = cellMeterVal > vCellMax | cellMeterVal < vCellMin ? FaultBackColor :
                                             cellMeterVal > vCellHigh | cellMeterVal < vCellLow ? WarningBackColor : OkBackColor;
                minCellVtgBox.Text = FormatIntCellVoltage(cellMeterVal);

                // Voltage traces are plotted as 255 minus the reading rather than as the bar top,
                // unlike the SOC, resistance and temperature traces.
                prevMinCellVtgPt = PlotSegment(prevMinCellVtgPt, 255 - cellMeterVal, plotCellVtgColor);
            }
            else
            {
                pnlMinCellVtgBar.Top = pnlCellVtgMeter.Height;        // Gets rid of the last live point.
                minCellVtgBox.Text = "";
            }

            cellMeterVal = ParseDataInt(variablesBuffer, AvgCellVtg, 1);
            if (cellMeterVal != 255)
            {
                pnlAvgCellVtgBar.Top = pnlCellVtgMeter.Height * (255 - cellMeterVal) / 255;
                pnlAvgCellVtgBar.BackColor = cellMeterVal > vCellMax | cellMeterVal < vCellMin ? FaultBackColor :
                                             cellMeterVal > vCellHigh | cellMeterVal < vCellLow ? WarningBackColor : OkBackColor;
                avgCellVtgBox.Text = FormatIntCellVoltage(cellMeterVal);

                prevAvgCellVtgPt = PlotSegment(prevAvgCellVtgPt, 255 - cellMeterVal, plotCellVtgColor);
            }
            else
            {
                pnlAvgCellVtgBar.Top = pnlCellVtgMeter.Height;        // Gets rid of the last live point.
                avgCellVtgBox.Text = "";
            }

            cellMeterVal = ParseDataInt(variablesBuffer, MaxCellVtg, 1);
            if (cellMeterVal != 255)
            {
                // The maximum-voltage peak holds the highest value seen and resets to 0, the
                // mirror image of the minimum above.
                if (showPeakValuesMenuItem.Checked)
                {
                    if (cellMeterVal > peakMaxCellVtg)
                    {
                        peakMaxCellVtg = cellMeterVal;
                        // The cell-number box still holds the previous pass's value here, because
                        // the number boxes are rewritten only after all three bars.
                        peakMaxCellVtgNo = maxCellVtgNoBox.Text;
                    }

                    cellMeterVal = peakMaxCellVtg;
                }
                else
                {
                    peakMaxCellVtg = 0;
                }

                pnlMaxCellVtgBar.Top = pnlCellVtgMeter.Height * (255 - cellMeterVal) / 255;
                pnlMaxCellVtgBar.BackColor = cellMeterVal > vCellMax | cellMeterVal < vCellMin ? FaultBackColor :
                                             cellMeterVal > vCellHigh | cellMeterVal < vCellLow ? WarningBackColor : OkBackColor;
                maxCellVtgBox.Text = FormatIntCellVoltage(cellMeterVal);

                prevMaxCellVtgPt = PlotSegment(prevMaxCellVtgPt, 255 - cellMeterVal, plotCellVtgColor);
            }
            else
            {
                pnlMaxCellVtgBar.Top = pnlCellVtgMeter.Height;        // Gets rid of the last live point.
                maxCellVtgBox.Text = "";
            }

            // Cell numbers are shown only when the min and max texts differ. Equal readings, or
            // both blank, clear both boxes.
            if (minCellVtgBox.Text != maxCellVtgBox.Text)
            {
                minCellVtgNoBox.Text = TranposeCellNo(ParseDataInt(variablesBuffer, MinVtgCellNo, 1)).ToString();  // Index
                maxCellVtgNoBox.Text = TranposeCellNo(ParseDataInt(variablesBuffer, "18", 1)).ToString();  // Index
            }
            else
            {
                minCellVtgNoBox.Text = "";  // Index
                maxCellVtgNoBox.Text = "";  // Index
            }





            // Threshold bytes map to volts as 2.0 plus the byte divided by 100. For example, a
            // vCellMax of 165 gives 3.65 in its tooltip.
            float vCellMaxPoint = 2.0f + vCellMax / 100.0f;
            float vCellHighPoint = 2.0f + vCellHigh / 100.0f;
            float vCellLowPoint = 2.0f + vCellLow / 100.0f;
            float vCellMinPoint = 2.0f + vCellMin / 100.0f;

            toolTip.SetToolTip(pnlVcellMaxLine, vCellMaxPoint.ToString("0.00") + VcellMaxLineToolTip);
            toolTip.SetToolTip(pnlVcellHighLine, vCellHighPoint.ToString("0.00") + VcellHighLineToolTip);
            toolTip.SetToolTip(pnlVcellLowLine, vCellLowPoint.ToString("0.00") + VcellLowLineToolTip);
            toolTip.SetToolTip(pnlVcellMinLine, vCellMinPoint.ToString("0.00") + VcellMinLineToolTip);

            // The threshold lines use the same 0..255 scale as the bars. With a 200-pixel panel, a
            // threshold of 165 gives 200 - 33000 / 255 = 200 - 129 = 71.
            pnlVcellMaxLine.Top = pnlCellVtgMeter.Height - pnlCellVtgMeter.Height * vCellMax / 255;
            pnlVcellHighLine.Top = pnlCellVtgMeter.Height - pnlCellVtgMeter.Height * vCellHigh / 255;
            pnlVcellMinLine.Top = pnlCellVtgMeter.Height - pnlCellVtgMeter.Height * vCellMin / 255;
            pnlVcellLowLine.Top = pnlCellVtgMeter.Height - pnlCellVtgMeter.Height * vCellLow / 255;

            bool cellVtgHigh_Warning = ParseDataBool(variablesBuffer, WarningFlags, (int)WrnFlgBit.cell_voltg_hi);
            // The high-voltage status uses the Ihardresettrip level-fault bit as its fault flag,
            // and the low-voltage status below uses Isoftresettrip.
            bool cellVtgHigh_Fault = ParseDataBool(variablesBuffer, LvlFaultFlags, (int)LvlFaltFlgBit.Ihardresettrip);
            UpdateStatusLabelWFlags(cellVtgHiStatusLbl, cellVtgHigh_Warning, cellVtgHigh_Fault);

            bool cellVtgLow_Warning = ParseDataBool(variablesBuffer, WarningFlags, (int)WrnFlgBit.cell_voltg_low);
            bool cellVtgLow_Fault = ParseDataBool(variablesBuffer, LvlFaultFlags, (int)LvlFaltFlgBit.Isoftresettrip);
            UpdateStatusLabelWFlags(cellVtgLoStatusLbl, cellVtgLow_Warning, cellVtgLow_Fault);


            // The resistance bars follow the voltage pattern: 255 means no reading, and the same
            // 0..255 panel mapping applies. They have no peak tracking or threshold colors, and
            // their traces are plotted at the bar top.
            cellMeterVal = ParseDataInt(variablesBuffer, MinCellRes, 1);
            if (cellMeterVal != 255)
            {
                pnlMinCellResBar.Top = pnlCellResMeter.Height * (255 - cellMeterVal) / 255;
                minCellResBox.Text = ScaleConvertFormatIntToStr(cellMeterVal, 1);

                prevMinCellResPt = PlotSegment(prevMinCellResPt, pnlMinCellResBar.Top, plotCellResColor);
            }
            else
            {
                pnlMinCellResBar.Top = pnlCellResMeter.Height;        // Gets rid of the last live point.
                minCellResBox.Text = "";
            }

            cellMeterVal = ParseDataInt(variablesBuffer, AvgCellRes, 1);
            if (cellMeterVal != 255)
            {
                pnlAvgCellResBar.Top = pnlCellResMeter.Height * (255 - cellMeterVal) / 255;
                // The average resistance text is written to avgCellResNoBox. That box is part of
                // the min/max text comparison below only indirectly, because only minCellResBox
                // and maxCellResBox are compared there.
                avgCellResNoBox.Text = ScaleConvertFormatIntToStr(cellMeterVal, 1);

                prevAvgCellResPt = PlotSegment(prevAvgCellResPt, pnlAvgCellResBar.Top, plotCellResColor);
            }
            else
            {
                pnlAvgCellResBar.Top = pnlCellResMeter.Height;        // Gets rid of the last live point.
                avgCellResNoBox.Text = "";
            }

            cellMeterVal = ParseDataInt(variablesBuffer, MaxCellRes, 1);
            if (cellMeterVal != 255)
            {
                pnlMaxCellResBar.Top = pnlCellResMeter.Height * (255 - cellMeterVal) / 255;
                maxCellResBox.Text = ScaleConvertFormatIntToStr(cellMeterVal, 1);

                prevMaxCellResPt = PlotSegment(prevMaxCellResPt, pnlMaxCellResBar.Top, plotCellResColor);
            }
            else
            {
                pnlMaxCellResBar.Top = pnlCellResMeter.Height;        // Gets rid of the last live point.
                maxCellResBox.Text = "";
            }

            if (minCellResBox.Text != maxCellResBox.Text)
            {
                minCellResNoBox.Text = TranposeCellNo(ParseDataInt(variablesBuffer, MinResCellNo, 1)).ToString();  // Index
                maxCellResNoBox.Text = TranposeCellNo(ParseDataInt(variablesBuffer, MaxResCellNo, 1)).ToString();  // Index
            }
            else
            {
                minCellResNoBox.Text = "";  // Index
                maxCellResNoBox.Text = "";  // Index
            }

            // Pack resistance is a two-byte value in tenths, so 123 shows as "12.3".
            float fltResistance = ParseDataInt(variablesBuffer, PackResistance2, 2) / 10.0f;
            packResBox.Text = fltResistance.ToString("F1");



            // Tipping bucket Cell status graph lines:

            int packCurrent = ParseDataCurInt(variablesBuffer, "28");
            // A negative pack current selects the charge temperature limits, and zero or a
            // positive current selects the discharge limits.
            int cellTempMaxLine = packCurrent < 0 ? chgTempMax : dchTempMax;
            int cellTempHighLine = packCurrent < 0 ? chgTempHigh : dchTempHigh;
            int cellLowLine = packCurrent < 0 ? chgTempLow : dchTempLow;
            int cellMinLine = packCurrent < 0 ? chgTempMin : dchTempMin;

            // The temperature panel spans 120 degrees down from TempMeterMax. For example, with a
            // 240-pixel panel and TempMeterMax at 80, a line at 60 has a top of 240 * 20 / 120 =
            // 40.
            pnlTempMaxLine.Top = pnlTempMeter.Height * (TempMeterMax - cellTempMaxLine) / 120;
            pnlTempHighLine.Top = pnlTempMeter.Height * (TempMeterMax - cellTempHighLine) / 120;
            pnlTempLowLine.Top = pnlTempMeter.Height * (TempMeterMax - cellLowLine) / 120;
            pnlTempMinLine.Top = pnlTempMeter.Height * (TempMeterMax - cellMinLine) / 120;

            int cellTempVal;
            string tempTipStr = ParseDataTempStr(variablesBuffer, MinCellTmp);
            // The temperature text "127" marks a missing reading, and in that case the bar and
            // text are cleared.
            if (tempTipStr != "127")
            {
                cellTempVal = Convert.ToInt16(tempTipStr);

                if (showPeakValuesMenuItem.Checked)
                {
                    if (cellTempVal < peakMinTemper)
                    {
                        peakMinTemper = cellTempVal;
                        peakMinTemperNo = minTempNoBox.Text;
                    }

                    cellTempVal = peakMinTemper;
                }
                else
                {
                    // Resetting the low-temperature peak to 127 lets the first real reading
                    // replace it once peak mode is back on.
                    peakMinTemper = 127;
                }

                // Math.Max keeps the bar top from going above the panel for temperatures over
                // TempMeterMax. The limit lines above have no such clamp.
                pnlMinTempBar.Top = pnlTempMeter.Height * Math.Max(0, TempMeterMax - cellTempVal) / 120;
                pnlMinTempBar.BackColor = cellTempVal > cellTempMaxLine | cellTempVal < cellMinLine ? FaultBackColor :
                                          cellTempVal > cellTempHighLine | cellTempVal < cellLowLine ? WarningBackColor : OkBackColor;
                minTempBox.Text = cellTempVal.ToString();

                prevMinCellTempPt = PlotSegment(prevMinCellTempPt, pnlMinTempBar.Top, plotCellTempColor);
            }
            else
            {
                pnlMinTempBar.Top = pnlTempMeter.Height;        // Gets rid of the last live point.
                minTempBox.Text = "";
            }

            tempTipStr = ParseDataTempStr(variablesBuffer, AvgCellTmp);
            if (tempTipStr != "127")
            {
                cellTempVal = Convert.ToInt16(tempTipStr);

                pnlAvgTempBar.Top = pnlTempMeter.Height * Math.Max(0, TempMeterMax - cellTempVal) / 120;
                pnlAvgTempBar.BackColor = cellTempVal > cellTempMaxLine | cellTempVal < cellMinLine ? FaultBackColor :
                                          cellTempVal > cellTempHighLine | cellTempVal < cellLowLine ? WarningBackColor : OkBackColor;
                // The average temperature shows the parsed text directly, while the min and max
                // boxes show the integer, which can be the held peak.
                avgTempBox.Text = tempTipStr;

                prevAvgCellTempPt = PlotSegment(prevAvgCellTempPt, pnlAvgTempBar.Top, plotCellTempColor);
            }
            else
            {
                pnlAvgTempBar.Top = pnlTempMeter.Height;        // Gets rid of the last live point.
                avgTempBox.Text = "";
            }

            tempTipStr = ParseDataTempStr(variablesBuffer, MaxCellTmp);
            if (tempTipStr != "127")
            {
                cellTempVal = Convert.ToInt16(tempTipStr);

                if (showPeakValuesMenuItem.Checked)
                {
                    if (cellTempVal > peakMaxTemper)
                    {
                        peakMaxTemper = cellTempVal;
                        peakMaxTemperNo = maxTempNoBox.Text;
                    }

                    cellTempVal = peakMaxTemper;
                }
                else
                {
                    // The high-temperature peak resets to -127 so any real reading exceeds it.
                    peakMaxTemper = -127;
                }

                pnlMaxTempBar.Top = pnlTempMeter.Height * Math.Max(0, TempMeterMax - cellTempVal) / 120;
                pnlMaxTempBar.BackColor = cellTempVal > cellTempMaxLine | cellTempVal < cellMinLine ? FaultBackColor :
                                          cellTempVal > cellTempHighLine | cellTempVal < cellLowLine ? WarningBackColor : OkBackColor;
                maxTempBox.Text = cellTempVal.ToString();

                prevMaxCellTempPt = PlotSegment(prevMaxCellTempPt, pnlMaxTempBar.Top, plotCellTempColor);
            }
            else
            {
                pnlMaxTempBar.Top = pnlTempMeter.Height;        // Gets rid of the last live point.
                maxTempBox.Text = "";
            }

            // As with the voltage and resistance boxes, the cell numbers are cleared when the min
            // and max texts match.
            if (minTempBox.Text != maxTempBox.Text)
            {
                minTempNoBox.Text = TranposeCellNo(ParseDataInt(variablesBuffer, MinTmpCellNo, 1)).ToString();  // Index
                maxTempNoBox.Text = TranposeCellNo(ParseDataInt(variablesBuffer, MaxTmpCellNo, 1)).ToString();  // Index
            }
            else
            {
                minTempNoBox.Text = "";  // Index
                maxTempNoBox.Text = "";  // Index
            }

            bool cellTempHigh_Warning = ParseDataBool(variablesBuffer, WarningFlags, (int)WrnFlgBit.temperatures_hi);
            bool cellTempHigh_Fault = ParseDataBool(variablesBuffer, LvlFaultFlags, (int)LvlFaltFlgBit.temperature_hi);
            UpdateStatusLabelWFlags(hotStatusLbl, cellTempHigh_Warning, cellTempHigh_Fault);

            bool cellTempLow_Warning = ParseDataBool(variablesBuffer, WarningFlags, (int)WrnFlgBit.temperatures_lo);
            // The cold label never shows a fault here, only the temperatures_lo warning bit.
            bool cellTempLow_Fault = false;
            UpdateStatusLabelWFlags(coldStatusLbl, cellTempLow_Warning, cellTempLow_Fault);




            // Tipping bucket Pack status pane:

            int packVtgTipMaximum = 25; // Variable tip zone that is different for different sized packs.
            // Pack-voltage tip span grows in steps with pack size: 50 from 12
            // cells, then 100, 250 and 500 at 23, 46 and 114 cells. The later tests override the
            // earlier ones.
            if (noOfSeriesCells >= 12)
            {
                // Each test raises the span again for larger packs. For example, 30 cells passes
                // the first two tests and ends with a span of 100.
                packVtgTipMaximum = 50;
            }
            if (noOfSeriesCells >= 23)
            {
                packVtgTipMaximum = 100;
            }
            if (noOfSeriesCells >= 46)
            {
                packVtgTipMaximum = 250;
            }
            if (noOfSeriesCells >= 114)
            {
                packVtgTipMaximum = 500;
            }

            // The step size starts at a tenth of the span, with a floor of 5. The minimum is
            // rounded down to a multiple of the step from two units per cell. For example, 14
            // cells gives a span of 50, a step of 5 and a minimum of floor(28 / 5) * 5 = 25.
            int packVtgTipSteps = Math.Max(5, packVtgTipMaximum / 10);
            int packVtgTipMinimum = (int)Math.Floor(noOfSeriesCells * 2.0f / packVtgTipSteps) * packVtgTipSteps;

            // With 14 cells the maximum becomes 25 + 50 = 75, so the scale ends on a multiple of
            // the step.
            packVtgTipMaximum = packVtgTipMinimum + packVtgTipMaximum; // Puts it back on a nice round number once Math.Floor is done with it.

            // The step is recomputed with integer division. With 14 cells it stays 5, giving
            // labels 25, 30, ..., 75. With 0 cells the span is 25 and the step becomes 2, so the
            // labels run 0, 2, ..., 20.
            packVtgTipSteps = (packVtgTipMaximum - packVtgTipMinimum) / 10; // Now change this so that it divides exactly into the new packVtgTipMaximum.

            int index;
            float vCell;

            // Eleven scale labels, 0..10, are written here and read back as text for the bar below,
            // by SetCurMeterRange and by PckVtgGraphSelected.
            for (index = 0; index <= 10; index++)
            {
                // Each scale value is a whole number held in a float before it is written as label
                // text.
                vCell = packVtgTipMinimum + index * packVtgTipSteps;

                Label el = GetLabel("pckVtgLbl" + index);

                el.Text =  vCell.ToString();
            }

            // Two pack-voltage readings are taken as two-byte values. Configuration bit 0 of byte
            // 3B swaps which one drives the main box and bar and which one goes to hvfePackVtg.
            int pckReading = ParseDataInt(variablesBuffer, "0F", 2);
            int pckReadingRev225 = ParseDataInt(variablesBuffer, "65", 2);
            int readingToShow = pckReading;
            int readingToShow225 = pckReadingRev225;

            if (ParseDataBool(configurationBuffer, "3B", 0))
            { // Overriding with the test screen.
                readingToShow = pckReadingRev225;
                readingToShow225 = pckReading;
            }

            // In peak mode the lowest pack voltage seen is held. Turning peak mode off resets the
            // peak to 999.
            if (showPeakValuesMenuItem.Checked)
            {
                if (readingToShow < peakMinPackVtg) peakMinPackVtg = readingToShow;

                readingToShow = peakMinPackVtg;
            }
            else
            {
                peakMinPackVtg = 999;
            }

            packVtgBox.Text = ScaleConvertFormatIntToStr(readingToShow, 1); // Used only for numberic display in packVtgBox.Text, not the meter.
            hvfePackVtg.Text = ScaleConvertFormatIntToStr(readingToShow225, 1);

            // The bar's range is read back from the end labels written above, so this must come
            // after the label loop.
            short tippingBucketMax = Convert.ToInt16(pckVtgLbl10.Text);
            if (tippingBucketMax == 0) // Doesn't happen, but if it does, it sets the max to some resonable value for over charge reading.
            {
                tippingBucketMax = 1000;
            }

            short tippingBucketMin = Convert.ToInt16(pckVtgLbl0.Text);
            // Readings are in tenths of the scale unit, which is why the minimum is multiplied by
            // 10 and the result divided by 10. For example, a 300-pixel panel, a reading of 520
            // and a 25..75 scale give 300 * 270 / 50 = 1620, then 162 pixels. Readings at or below
            // the minimum give a height of 0.
            pckVtgMeterBarPnl.Height = Math.Max(1, (pnlPackVtgMeter.Height * (readingToShow - 10 * tippingBucketMin) / Math.Max(tippingBucketMax - tippingBucketMin, 1))) / 10;
            // The bar grows upward from the panel bottom.
            pckVtgMeterBarPnl.Top = pnlPackVtgMeter.Height - pckVtgMeterBarPnl.Height;

            prevPckVtgPt = PlotSegment(prevPckVtgPt, pckVtgMeterBarPnl.Top, plotPckVtgColor);
            // The analog meter shares the label range but reads pckReading, so neither the swap
            // nor the peak hold affects it.
            voltAnalogMeter.SetRange(tippingBucketMin, tippingBucketMax);
            voltAnalogMeter.SetValue(pckReading / 10.0f); // Always uses whatever was actually seen.



            // With swrRevLevel220 set, a zero isolation state falls back to the iso warning bit,
            // and any other value picks its text from IsolationStates.
            if (swrRevLevel220)
            {
                int isolationState = ParseDataInt(variablesBuffer, "72", 1);
                if (isolationState == 0) UpdateStatusLabelWFlags(isoFltLbl, false, ParseDataBool(variablesBuffer, WarningFlags, (int)WrnFlgBit.iso)); 
                else isoFltLbl.Text = GetStringFromTable(IsolationStates, isolationState); // (<0 error code, 0 none, >0 banks in a code).
            }
            else
            {
                UpdateStatusLabelWFlags(isoFltLbl, false, ParseDataBool(variablesBuffer, WarningFlags, (int)WrnFlgBit.iso));
            }









            // Main tipping bucket Power readout:

            int OutPower = pckReading * packCurrent / 100;

            packPowerBox.Text = (OutPower / 1000.0f).ToString("F1");

            // Main tipping bucket Current readout:

            if (showPeakValuesMenuItem.Checked)
            {
                if (packCurrent > peakMaxDchCurr) peakMaxDchCurr = packCurrent;

                packCurrent = peakMaxDchCurr;
            }
            else
            {
                peakMaxDchCurr = 0;
            }

            // Current is stored in tenths, so 1500 shows as "150.0".
            packCurrBox.Text = (packCurrent / 10.0f).ToString("F1");

            short tippingSpan = Convert.ToInt16(pckCurLbl10.Text);

            short tippingBucket0 = Convert.ToInt16(pckCurLbl0.Text);

            // The scale is pixels per tenth of a unit across the current labels' range. For
            // example, a 200-pixel panel with labels from -100 to 300 gives 200 / 400 / 10 = 0.05,
            // so a current of 1500 is 75 pixels tall.
            float tippingScaler = pnlCurrMeter.Height / (float)(tippingSpan - tippingBucket0) / 10.0f;

            pckCurMeterBarPnl.Height = (int)(Math.Abs(packCurrent) * tippingScaler);                                             // Calculates meter height.

            // Positive currents extend the bar upward from the zero line, and negative currents
            // extend it downward.
            pckCurMeterBarPnl.Top = packCurrent >= 0 ? pckCurMeterZeroLinePnl.Top - pckCurMeterBarPnl.Height :                    // Calculates Position for
                                                          pckCurMeterZeroLinePnl.Top;                                               // Positive and Negative Numbers.

            // The trace follows the bar's far end from the zero line: its top for positive
            // currents and its bottom for negative ones.
            prevPckCurPt = PlotSegment(prevPckCurPt, packCurrent >= 0 ? pckCurMeterBarPnl.Top : pckCurMeterBarPnl.Bottom, plotPckCurColor);

            string currInput = "";
            // The input label follows the load-side selector while load power is on, and the
            // source-side selector otherwise. Index 1 shows "Ctrl", index 2 shows "Ext", and any
            // other index shows CanRequestStr while the matching timer byte is above zero, or
            // nothing otherwise.
            if (loadPower)
            {
                if (lodCurrSnsrInCmbBox.SelectedIndex == 1)
                {
                    currInput = "Ctrl";
                }
                else if (lodCurrSnsrInCmbBox.SelectedIndex == 2)
                {
                    currInput = "Ext";
                }
                else
                {
                    if (ParseDataInt(variablesBuffer, CanLoadCurrTmr, 1) > 0)
                    {
                        currInput = CanRequestStr;
                    }
                }
            }
            else
            {
                if (srcCurrSnsrInCmbBox.SelectedIndex == 1)
                {
                    currInput = "Ctrl";
                }
                else if (srcCurrSnsrInCmbBox.SelectedIndex == 2)
                {
                    currInput = "Ext";
                }
                else
                {
                    if (ParseDataInt(variablesBuffer, "60", 1) > 0)
                    {
                        currInput = CanRequestStr;
                    }
                }
            }
            currSnsInputLbl.Text = currInput;

            float currentReading = packCurrent / 10.0f;

            // With the power menu item checked, the middle meter gets the unscaled power value,
            // not the kilo-scaled figure shown in packPowerBox.
            if (middleMeterPowerMenuItem.Checked)
            {
                currentReading = OutPower;
            }

            middleAnalogMeter.SetValue(currentReading);

            // Each limit line sits at tippingScaler times the limit fraction times the limit in
            // tenths, since dividing by 25.5 equals dividing by 255 and multiplying by 10. For
            // example, a scale of 0.05, a byte of 255 and a limit of 300 give 150 pixels.
            // Discharge limits sit above the zero line and charge limits below it.
            int scaledRange = ParseDataInt(variablesBuffer, "0C", 1);
            pnlCurrMeterDchRedBar.Top = pckCurMeterZeroLinePnl.Top - (int)(tippingScaler * scaledRange * dchPeakCurr2 / 25.5);
            pnlCurrMeterDchYellowBar.Top = pckCurMeterZeroLinePnl.Top - (int)(tippingScaler * scaledRange * dchContCurr2 / 25.5);

            scaledRange = ParseDataInt(variablesBuffer, "0B", 1);
            pnlCurrMeterChgYellowBar.Top = pckCurMeterZeroLinePnl.Top + (int)(tippingScaler * scaledRange * chgContCurr2 / 25.5);
            pnlCurrMeterChgRedBar.Top = pckCurMeterZeroLinePnl.Top + (int)(tippingScaler * scaledRange * chgPeakCurr2 / 25.5);

            bool cellCurChg_Warning = ParseDataBool(variablesBuffer, WarningFlags, (int)WrnFlgBit.chg_current);
            bool cellCurChg_Fault = ParseDataBool(variablesBuffer, LvlFaultFlags, (int)LvlFaltFlgBit.i_chg);
            // Each current status label combines a warning bit and a level-fault bit.
            UpdateStatusLabelWFlags(chargeCurStatusLbl, cellCurChg_Warning, cellCurChg_Fault);

            bool cellCurDch_Warning = ParseDataBool(variablesBuffer, WarningFlags, (int)WrnFlgBit.dsch_current);
            bool cellCurDch_Fault = ParseDataBool(variablesBuffer, LvlFaultFlags, (int)LvlFaltFlgBit.i_dischrg);
            UpdateStatusLabelWFlags(dischCurStatusLbl, cellCurDch_Warning, cellCurDch_Fault);

            



            int energyWhole = ParseDataInt(variablesBuffer, "3E", 3);
            int energyFraction = ParseDataInt(variablesBuffer, TotEnergyIn5L, 2);
            // Energy is a three-byte whole part plus a two-byte fraction of 65536. For example, 12
            // and 32768 show as "12.500".
            double energyReading = energyWhole + energyFraction / 65536d;
            energyInBox.Text = energyReading.ToString("F3");

            energyWhole = ParseDataInt(variablesBuffer, TotEnergyOut5, 3);
            energyFraction = ParseDataInt(variablesBuffer, "46", 2);
            energyReading = energyWhole + energyFraction / 65536d;
            energyOutBox.Text = energyReading.ToString("F3");



            // Overrides that are identical for all:

            UpdateInputCtrls();                             // Enable/disable certain controls based on their logical relation to others.
            UpdateOutputCtrls();                            // Update output control colors based on console command's effectiveness:









            // Limit bytes become percentages of 255. For example, 255 gives 100 and 128 gives 50.
            // The force box is left alone while it has focus.
            int cclVal = 100 * ParseDataInt(variablesBuffer, "0B", 1) / 255;
            cclBox.Text = cclVal.ToString();
            if (!forceCclBox.Focused) forceCclBox.Text = cclBox.Text;

            int tempOrigCauseOfExternLimit = ParseDataInt(variablesBuffer, "39", 1);
            // While either override menu bit is on, the cause tooltip shows ForcedCause instead of
            // looking up the cause byte in TxtLimitCauseList.
            string causeText = anyMenuEnabled ? ForcedCause : GetStringFromTable(TxtLimitCauseList, tempOrigCauseOfExternLimit);
            toolTip.SetToolTip(cclLimitCauseLbl, causeText);

            // The discharge limit reuses cclVal with its own byte and writes to the discharge
            // boxes.
            cclVal = 100 * ParseDataInt(variablesBuffer, "0C", 1) / 255;
            dclBox.Text = cclVal.ToString();
            if (!forceDclBox.Focused) forceDclBox.Text = dclBox.Text;

            tempOrigCauseOfExternLimit = ParseDataInt(variablesBuffer, "3A", 1);
            causeText = anyMenuEnabled ? ForcedCause : GetStringFromTable(TxtLimitCauseList, tempOrigCauseOfExternLimit);
            toolTip.SetToolTip(dclLimitCauseLbl, causeText);





            // The count is clamped to the bar maximum because a ProgressBar throws when Value is
            // set above Maximum. This also covers a maximum of 0 from unparsable configured text.
            int loadsOn = Math.Min(ParseDataInt(variablesBuffer, NoOfLoadsOn, 1), loadsOnProgBar.Maximum);
            loadsOnProgBar.Value = loadsOn;
            // The loads trace plots the share of series cells with loads on. For example, 7 of 14
            // plots at 255 - 127 = 128. With no series cells, the previous point is set to 0 and
            // nothing is plotted, which avoids dividing by zero.
            prevLoadsPt = noOfSeriesCells == 0 ? 0 : PlotSegment(prevLoadsPt,
                                                                 255 - 255 * loadsOn / noOfSeriesCells,
                                                                 plotLoadsColor);
            

            loadsOnLbl.Text = loadsOnProgBar.Value.ToString();

            // A load-on voltage byte of FF means balancing is off, so the box shows the cause from
            // TxtBalCauseList. Any other value is formatted into the balancing-on description.
            if (ParseDataHexStr(variablesBuffer, LoadOnVtg, 1) == "FF")
            {
                noBalanceCauseBox.Text = GetStringFromTable(TxtBalCauseList, ParseDataInt(variablesBuffer, "3B", 1));
            }
            else
            {
                noBalanceCauseBox.Text = String.Format(TxtBalOnDescription, ParseDataCellVtgStr(variablesBuffer, LoadOnVtg));
            }

            // The selector is rebuilt only when its item count no longer matches the series count,
            // which can be 256 after the adjustment following the bank loop.
            if (monitoredCellNumberCBox.Items.Count != noOfSeriesCells) BuildMonitoredCellSelector();

            // Showing the monitored cell data with colored backgound based on level:

            string monitoredCellData = "";
            // Capture data keeps every field tab-separated, even no-reading ones. The label text
            // drops fields whose raw reading is the no-reading value 255, which the temperature
            // text shows as "127".
            monitCellCaptureData = "";
            // The voltage field is formatted whether or not a reading exists, so the capture data
            // keeps its column.
            string monitCellValue = FormatIntCellVoltage(ParseDataInt(variablesBuffer, "67", 1));
            monitCellCaptureData += monitCellValue + '\t';
            if (ParseDataInt(variablesBuffer, "67", 1) != 255) monitoredCellData += monitCellValue + "V ";

            // The temperature byte offset depends on the temperature menu item.
            string tempStr = temperCellsMenuItem.Checked ? "68" : "69";
            monitCellValue = ParseDataTempStr(variablesBuffer, tempStr);
            monitCellCaptureData += monitCellValue + '\t';
            if(monitCellValue != "127") monitoredCellData += monitCellValue + "¬\u0081C ";

            monitCellValue = ScaleConvertFormatIntToStr(ParseDataInt(variablesBuffer, "6A", 1), 1);
            monitCellCaptureData += monitCellValue + '\t';
            if (ParseDataInt(variablesBuffer, "6A", 1) != 255) monitoredCellData += monitCellValue + "mŒ© ";
            monitCellDataLbl.Text = monitoredCellData;

            // A balance byte of 0 means the cell is missing, and values above 127 mean a fault.
            // Otherwise the ckt_opn bit selects the load-on state on warning colors, with the
            // foreground color left as it was, and anything else is OK.
            int cellBalFlag = ParseDataInt(variablesBuffer, "6B", 1);
            string balanceOnFlag = "";
            if (cellBalFlag == 0)
            {
                balanceOnFlag = MissingStr;
                monitCellStatusLbl.BackColor = FaultBackColor;
                monitCellStatusLbl.ForeColor = FaultForeColor;
            }
            else if (cellBalFlag > 127)
            {
                balanceOnFlag = "Fault";
                monitCellStatusLbl.BackColor = FaultBackColor;
                monitCellStatusLbl.ForeColor = FaultForeColor;
            }
            else if (ParseDataBool(variablesBuffer, "6B", (int)CBalFlgBit.ckt_opn))
            {
                balanceOnFlag = LoadOnStr;
                monitCellStatusLbl.BackColor = WarningBackColor;
            }
            else
            {
                balanceOnFlag = "OK";
                monitCellStatusLbl.BackColor = OkBackColor;
            }
            toolTip.SetToolTip(monitCellStatusLbl, balanceOnFlag);

            // The compensated resistance is formatted with the same helper and precision as the
            // other resistance fields.
            compensCellResBox.Text = ScaleConvertFormatIntToStr(ParseDataInt(variablesBuffer, "63", 1), 1);  // Index

            string srcCurRdng = ParseDataSignValueStr(variablesBuffer, "6D", 2);
            string lodCurRdng = ParseDataSignValueStr(variablesBuffer, "6F", 2);

            // For both boxes, index 0 blanks the box, index 1 shows the reading from byte 6D, and
            // any other index shows the reading from byte 6F.
            if (srcCurrSnsrInCmbBox.SelectedIndex == 0) sourceCurRdngBox.Text = ""; 
            else if (srcCurrSnsrInCmbBox.SelectedIndex == 1) sourceCurRdngBox.Text = srcCurRdng;
            else sourceCurRdngBox.Text = lodCurRdng;

            if (lodCurrSnsrInCmbBox.SelectedIndex == 0) loadCurRdngBox.Text = "";
            else if (lodCurrSnsrInCmbBox.SelectedIndex == 1) loadCurRdngBox.Text = srcCurRdng;
            else loadCurRdngBox.Text = lodCurRdng;

            // The box shows the series count after any adjustment to 256.
            noOfCellsInSeriesBox.Text = noOfSeriesCells.ToString();

            // Digital state Overrides:

            analogOverridePnl.Visible = ParseDataBool(variablesBuffer, "20", 2);
            // These are the same bits 2 and 3 that set serviceMenuEnabled and advancedMenuEnabled
            // near the top of the method.
            digitalOverridePnl.Visible = ParseDataBool(variablesBuffer, "20", 3);

            // Config mode items:

            bool configMenuEnabled = ParseDataBool(variablesBuffer, "20", 0);
            // Bit 0 of the same byte enables writing the configuration and switches between the
            // lock and unlock pictures, so exactly one of the two is visible.
            writeConfigToBmsBtn.Enabled = configMenuEnabled;

            unlockPictBox.Visible = configMenuEnabled;
            lockPictBox.Visible = !configMenuEnabled;       // Opposite of above.

        } // End of updateTabsFromVariables()
       
    } // End of Form.

} // End of namespace.
