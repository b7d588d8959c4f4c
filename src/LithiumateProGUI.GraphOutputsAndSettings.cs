/*
 * Draws the live status view and moves configuration settings between the form, the BMS request
 * state and text files. Status label helpers pick colours from fault or warning flags that are
 * parsed out of variablesBuffer. A scrolling plot bitmap is widened or shifted by one column per
 * AdvancePlot call, and PlotSegment draws into its newest column. GetConfigFromForm packs every
 * settings control into configurationBuffer. The save-to-file path and the load paths replace that
 * same buffer and then refresh the tabs from it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace Fenreza
{
    public partial class LithiumateProGUI : Form
    {
        /// <summary>
        /// Fault is tested first, so a label whose warn and fault flags are both set shows the
        /// fault text and colours; only when neither flag is set does it show "OK".
        /// </summary>
        private void UpdateStatusLabelWFlags(Label statusLabel, bool warnFlag, bool faultFlag)
        {
            if (faultFlag)
            {
                statusLabel.Text = "Fault";
                statusLabel.BackColor = FaultBackColor;
                statusLabel.ForeColor = FaultForeColor;
            }
            else if (warnFlag)
            {
                statusLabel.Text = WarningStr;
                statusLabel.BackColor = WarningBackColor;
                statusLabel.ForeColor = WarningForeColor;
            }
            else
            {
                statusLabel.Text = "OK";
                statusLabel.BackColor = OkBackColor;
                statusLabel.ForeColor = OkForeColor;
            }
        }

        private void GraphPackParam()
        {
            // Only the first bar is placed: it takes the vertical position and height of the meter
            // panel for the selected parameter and the full histogram width. If graphParameter
            // matches none of the three cases, the bar keeps its old Top and Height.
            Panel graphBar = barArray[0];
            switch (graphParameter)
            {
                case GraphParameter.PckVtgGraph:
                    graphBar.Top = pckVtgMeterBarPnl.Top;
                    graphBar.Height = pckVtgMeterBarPnl.Height;
                    break;
                case GraphParameter.PckCurGraph:
                    graphBar.Top = pckCurMeterBarPnl.Top;
                    graphBar.Height = pckCurMeterBarPnl.Height;
                    break;
                case GraphParameter.SocGraph:
                    graphBar.Top = socMeterBarPnl.Top;
                    graphBar.Height = socMeterBarPnl.Height;
                    break;
            }

            graphBar.Width = histogramPnl.Width;

            // Starting at 1 skips the bar placed above; every other bar gets Top equal to the
            // histogram height, which puts it at the panel's bottom edge.
            for (int i = 1; i < barArray.Count; i++)
            {
                barArray[i].Top = histogramPnl.Height;
            }
        }

        private void ChangeGraphParameter(string unitsStr, string labelFormat, float minValue, float maxValue)
        {
            // Splits the range into ten steps for eleven labels, graphLbl0 to graphLbl10. For
            // example, min 0 and max 100 give labels 0, 10, …, 100, each wrapped in underscores
            // with the units appended.
            float interv = (maxValue - minValue) / 10f;
            float midVal;
            for (int i = 0; i <= 10; i++)
            {
                midVal = minValue + i * interv;
                GetLabel("graphLbl" + i).Text = "_" + midVal.ToString(labelFormat) + unitsStr + "_";
            }
            // Every bar gets the same Top after a parameter change, so no bar from the old scale
            // is left in its previous place.
            for (int j = 0; j < barArray.Count; j++) barArray[j].Top = 255;
        }

        private int PlotSegment(int prevY, int newY, Color plotColor)
        {
            // Fills the rightmost column from the smaller to the larger of the two rows, clamped
            // to the bitmap height. For example, prevY 30 and newY 20 colour rows 20 to 30. If
            // both rows are off the same edge, min exceeds max and nothing is drawn.
            int newYmin = Math.Min(prevY, newY);
            int newYmax = Math.Max(prevY, newY);
            newYmin = Math.Max(newYmin, 0);
            newYmax = Math.Min(newYmax, plotImg.Height - 1);
            for (int y = newYmin; y <= newYmax; y++)
                plotImg.SetPixel(plotImg.Width - 1, y, plotColor);
            // Returns newY so the caller can pass it back as prevY for the next column.
            return newY;
        }

        private void AdvancePlot()
        {
            // The bitmap grows one pixel wider per call until it reaches the picture box width,
            // and from then on it stays that width.
            Bitmap newBmp = new Bitmap(Math.Min(plotImg.Width + 1, plotPixBox.Width), plotImg.Height);
            Graphics plotGraph = Graphics.FromImage(newBmp);
            // Once the image fills the box, copying starts at source column 1, which drops the
            // oldest column and scrolls the plot left. Before that, the whole image is copied and
            // one blank column is added.
            int offset = plotImg.Width == plotPixBox.Width ? 1 : 0;
            Rectangle srcRect = new Rectangle(offset, 0, plotImg.Width - offset, plotImg.Height);
            plotGraph.DrawImage(plotImg, 0, 0, srcRect, GraphicsUnit.Pixel);
            // The post-increment means the first call, and every 60th after it, draws a WhiteSmoke
            // vertical grid column; other columns stay white.
            Color gridColor = ((plotClock++) % 60 == 0) ? Color.WhiteSmoke : Color.White;
            
            for (int y = 0; y < plotImg.Height; y++)
            {
                // Rows that are multiples of a tenth of the height get a WhiteSmoke horizontal
                // grid dot in the new column. For example, with a height of 250, rows 0, 25, 50
                // and so on.
                newBmp.SetPixel(newBmp.Width - 1, y,
                    (y % (plotImg.Height / 10) == 0) ? Color.WhiteSmoke : gridColor);
            }
            plotImg = newBmp;
            plotGraph.Dispose();
            // Left padding equal to the unused width pushes a not-yet-full image against the right
            // edge, so new data always appears at the right.
            plotPixBox.Padding = new Padding(plotPixBox.Width - plotImg.Width, 0, 0, 0);
            ShowImage(plotPixBox, plotImg);
        }

        /// <summary>
        /// Shows a new bitmap in a picture box and disposes the one it showed before.
        /// </summary>
        private static void ShowImage(PictureBox pictureBox, Image newImg)
        {
            Image shownImg = pictureBox.Image;
            pictureBox.Image = newImg;
            // The new image is assigned before the old one is disposed, so the box never holds a
            // disposed image while it repaints.
            if (shownImg != null) shownImg.Dispose();
        }

        private void UpdateInputCtrls()
        {
            // Either of bits 3 and 4 of "0A" counts as a contact request. The text shows
            // LineRequestStr whenever bit 3 is set, even if bit 4 is set as well.
            bool cont1Request = ParseDataBool(variablesBuffer, "0A", 3);
            bool cont2Request = ParseDataBool(variablesBuffer, "0A", 4);
            bool contactReq = cont1Request || cont2Request;
            contactReqInLbl.BackColor = contactReq ? OkBackColor : InactiveBackColor;
            contactReqInLbl.ForeColor = contactReq ? OkForeColor : InactiveForeColor;
            contactReqInLbl.Text = contactReq ? (cont1Request ? LineRequestStr : CanRequestStr) : NoneStr;

            // The interlock input uses fault colours when its bit is set and inactive colours
            // otherwise.
            bool interlock = ParseDataBool(variablesBuffer, "0A", 2);
            interlocklbl.BackColor = interlock ? FaultBackColor : InactiveBackColor;
            interlocklbl.ForeColor = interlock ? FaultForeColor : InactiveForeColor;
            interlocklbl.Text = interlock ? TrippedStr : "OK";
        }

        private void UpdateOutputCtrls()
        {
            // The bits of outFlags are tested below: bit 6 for the discharge limit, bit 5 for the
            // charge limit and bit 7 for the fan.
            int outFlags = ParseDataInt(variablesBuffer, "0A", 1);
            bool boolVar;
            bool openWhenOk;
            string whyPoint = "";
            // The warning icon shows whenever any bit of the WarningFlags value is non-zero.
            warningPixBox.Visible = ParseDataInt(variablesBuffer, WarningFlags, 1) != 0 ;

            int lvlFlts = ParseDataInt(variablesBuffer, LvlFaultFlags, 1);

            whyPoint += PresentFaultStr;
            string causeStr = "none";
            // Each of the eight set bits adds the table entry with the same index, joined by
            // commas. For example, lvlFlts 5 (bits 0 and 2) gives entry 0, then ", ", then entry
            // 2. When no bit is set, the text stays "none".
            if (lvlFlts > 0)
            {
                causeStr = "";
                for (int i = 0; i < 8; i++)
                {
                    if ((lvlFlts & (1 << i)) != 0)
                    {
                        if (causeStr != "")
                        {
                            causeStr += ", ";
                        }
                        causeStr += GetStringFromTable(FaultCausesStr, i);

                    }
                }
            }
            whyPoint += causeStr;

            int lvlFltsHold = ParseDataInt(variablesBuffer, "00", 1);
            // Only values 1 to 8 add a latest-fault entry; value n maps to table index n−1, so 1
            // selects entry 0.
            if (lvlFltsHold > 0 & lvlFltsHold < 9)
            {
                whyPoint += LatestFaultStr + GetStringFromTable(FaultCausesStr, lvlFltsHold - 1);
            }


            // A set bit means the fault output is not in its OK state, which is why UpdateOutCtrl
            // receives the negation. The fault icon shows when the bit is set.
            boolVar = ParseDataBool(variablesBuffer, OutFlags, 0);
            // Bits 4, 5 and 6 of Prefs40 are written by the reverse-output checkboxes in
            // GetConfigFromForm. A cleared bit means the output is open in its OK state.
            openWhenOk = !ParseDataBool(configurationBuffer, Prefs40, 4);
            UpdateOutCtrl(faultOutLbl, faultOutForceBtn, !boolVar, openWhenOk, FaultBoxToolTip, whyPoint);
            faultPixBox.Visible = boolVar;

            // For both limit outputs, a cleared bit in outFlags means OK, and the matching icon is
            // visible only in that state. The cause text is copied from the tooltip of the
            // matching limit-cause label.
            boolVar = (outFlags & (1 << 6)) == 0;
            openWhenOk = !ParseDataBool(configurationBuffer, Prefs40, 5);
            UpdateOutCtrl(llimOutLbl, dischargeOkOutForceBtn, boolVar, openWhenOk, LLIM_BoxToolTip, toolTip.GetToolTip(dclLimitCauseLbl));
            dischargeOkPixBox.Visible = boolVar;

            boolVar = (outFlags & (1 << 5)) == 0;
            openWhenOk = !ParseDataBool(configurationBuffer, Prefs40, 6);
            UpdateOutCtrl(hlimOutLbl, chargeOkOutForceBtn, boolVar, openWhenOk, HLIM_BoxToolTip, toolTip.GetToolTip(cclLimitCauseLbl));
            chargeOkPixBox.Visible = boolVar;


            int contOut = ParseDataInt(variablesBuffer, "0D", 1);
            // Codes 0, 3, 16 and 19 get their own text; any other value is shown as the relay test
            // state in warning colours.
            switch (contOut)
            {
                case 0:
                    contactorOutLbl.Text = "Off";
                    contactorOutLbl.BackColor = NoneBackColor;
                    contactorOutLbl.ForeColor = OkForeColor;
                    break;
                case 3:
                    contactorOutLbl.Text = ContWait10s;
                    contactorOutLbl.BackColor = WarningBackColor;
                    contactorOutLbl.ForeColor = WarningForeColor;
                    break;
                case 16:
                    contactorOutLbl.Text = RelayPrecharge;
                    contactorOutLbl.BackColor = WarningBackColor;
                    contactorOutLbl.ForeColor = WarningForeColor;
                    break;
                case 19:
                    contactorOutLbl.Text = "On";
                    contactorOutLbl.BackColor = OkBackColor;
                    contactorOutLbl.ForeColor = OkForeColor;
                    break;
                default:
                    contactorOutLbl.Text = RelayTest;
                    contactorOutLbl.BackColor = WarningBackColor;
                    contactorOutLbl.ForeColor = WarningForeColor;
                    break;
            }
            // This check runs after the switch, so when bit 4 of "20" is set, the fault display
            // replaces whatever state text the switch chose. Only in this case is the contactor
            // tooltip rewritten, with the cause taken from the table at the "00" value minus one.
            if (ParseDataBool(variablesBuffer, "20", 4))
            {
                contactorOutLbl.Text = "Fault";
                contactorOutLbl.BackColor = FaultBackColor;
                contactorOutLbl.ForeColor = FaultForeColor;
                int lvlFltsNow = ParseDataInt(variablesBuffer, "00", 1) - 1;
                string whyNotOn = "State of the Contactors (Coil output)" +
                    "\r - White = contactors are off" +
                    "\r - Yellow = testing or  precharge" +
                    "\r - Green = contactors are on" +
                    "\r - Red = unable to turn on the contactors" +
                    "\rCause: " + GetStringFromTable(FaultCausesStr, lvlFltsNow); 
                toolTip.SetToolTip
                (
                    contactorOutLbl, whyNotOn
                );
            }

            bool isOn = (outFlags & (1 << 7)) != 0;
            // Converts the raw value to a percentage with integer division. For example, 128 × 100
            // / 256 = 50, and 255 gives 99, so 100% is never shown.
            int fanPwmValue = ParseDataInt(variablesBuffer, "6C", 1) * 100 / 256;
            // The force button copies the label's colours, and its text switches between the
            // closed and open OK strings.
            fanOutLbl.Text = isOn ? "On " + fanPwmValue.ToString() + "%" : "Off";
            fanOutLbl.BackColor = isOn ? OkBackColor : InactiveBackColor;
            fanOutLbl.ForeColor = isOn ? OkForeColor : InactiveForeColor;
            fanOutForceBtn.Text = isOn ? OkClosedStr : OkOpenStr;
            fanOutForceBtn.BackColor = fanOutLbl.BackColor;
            fanOutForceBtn.ForeColor = fanOutLbl.ForeColor;

            int socScaled = ParseDataInt(variablesBuffer, "0E", 1);
            bool reverseOutput = ParseDataBool(configurationBuffer, "3B", 4);
            // The SOC output passes 200 to FormatAnlgOutVoltage, while the CCL and DCL outputs
            // below pass 255. Each output's reverse flag comes from its own bit of "3B", and these
            // are the same bits the reverse checkboxes write. Each result is shown both on the
            // label and in its text box.
            socOutLbl.Text = FormatAnlgOutVoltage(socScaled, 200, reverseOutput) + " V";
            socVtgOutBox.Text = socOutLbl.Text;

            int cclScaled = ParseDataInt(variablesBuffer, "0B", 1);
            reverseOutput = ParseDataBool(configurationBuffer, "3B", 2);
            cclOutLbl.Text = FormatAnlgOutVoltage(cclScaled, 255, reverseOutput) + " V";
            cclVtgOutBox.Text = cclOutLbl.Text;

            int dclScaled = ParseDataInt(variablesBuffer, "0C", 1);
            reverseOutput = ParseDataBool(configurationBuffer, "3B", 3);
            dclOutLbl.Text = FormatAnlgOutVoltage(dclScaled, 255, reverseOutput) + " V";
            dclVtgOutBox.Text = dclOutLbl.Text;

        }

        private void UpdateOutCtrl(Label outLabel, Button outButton, bool okState, bool okEqualOpen, string toolTipTxt, string notOkCause)
        {
            // OK state gives OkOpenStr or OkClosedStr by polarity. Not-OK with open-when-OK gives
            // DisabClosedStr, or ReduceStr when there is no button. Not-OK otherwise gives
            // DisabOpenStr. None of the three calls in UpdateOutputCtrls passes a null button.
            outLabel.Text = okState ? (okEqualOpen ? OkOpenStr : OkClosedStr) :
                (okEqualOpen ? (outButton == null ? ReduceStr : DisabClosedStr) : DisabOpenStr);
            outLabel.BackColor = okState ? OkBackColor : FaultBackColor;
            outLabel.ForeColor = okState ? OkForeColor : FaultForeColor;
            string fullToolTip = toolTipTxt;
            // The cause is appended only when the output is not OK, so an OK output's tooltip is
            // just the base text.
            if(!okState) fullToolTip += "\rCause: " + notOkCause;
            toolTip.SetToolTip(outLabel, fullToolTip);
            // When a button is given, it mirrors the label's text and colours, so both always show
            // the same state.
            if (outButton != null)
            {
                outButton.Text = outLabel.Text;
                outButton.BackColor = outLabel.BackColor;
                outButton.ForeColor = outLabel.ForeColor;
            }
        }

        private void LoadConfigFromBms(object sender, EventArgs e)
        {
            // Only records the request in nextCommToBmsState; nothing is read from the BMS here.
            nextCommToBmsState = CommToBmsState.GetStngs;
        }

        private void GetConfigFromForm()
        {
            // Each Stuff call writes one control's value into configurationBuffer at the given
            // key, bit or width, replacing the buffer through the ref parameter. Several keys are
            // shared between calls, so the order of calls decides which value wins.
            StuffDataBool(ref configurationBuffer, evModeChkBox.Checked, "65", 4);
            StuffDataBool(ref configurationBuffer, calcCapacityChkBox.Checked, "65", 3);
            StuffDataBool(ref configurationBuffer, cellNumberStartFrom1MenuItem.Checked, "65", 5);
            StuffDataBool(ref configurationBuffer, cellNumberStartFromMostNegativeMenuItem.Checked, "65", 6);
            StuffDataBool(ref configurationBuffer, coldChargingChkBox.Checked, "65", 7);

            /// prefs39
            StuffDataBool(ref configurationBuffer, faultContOffChkBox.Checked, "39", 2);

            /// prefs3A
            StuffDataBool(ref configurationBuffer, gradualChargeCtrlChkBox.Checked, "3A", 6);
            StuffDataBool(ref configurationBuffer, gradualDischargeCtrlChkBox.Checked, "3A", 7);
            StuffDataBool(ref configurationBuffer, hvfePackVtgChkBox.Checked, "3B", 0);
            StuffDataBool(ref configurationBuffer, irCompChkBox.Checked, "3B", 6);
            StuffDataBool(ref configurationBuffer, pluggedInFaultBox.Checked, "3A", 0);
            StuffDataBool(ref configurationBuffer, pwrUpChgDlyChkBox.Checked, "65", 0);
            StuffDataBool(ref configurationBuffer, reverseCclOutBox.Checked, "3B", 2);
            StuffDataBool(ref configurationBuffer, reverseDclOutBox.Checked, "3B", 3);
            StuffDataBool(ref configurationBuffer, reverseLodCurrBox.Checked, "39", 1);
            StuffDataBool(ref configurationBuffer, reverseSocOutBox.Checked, "3B", 4);
            // Bit 7 of "3B" is written again by the else branch near the end of this method when
            // swrRevLevel218 is false. That later write replaces this checkbox value, so the two
            // must stay in this order.
            StuffDataBool(ref configurationBuffer, contWait10sChkBox.Checked, "3B", 7);
            StuffDataBool(ref configurationBuffer, reverseSrcCurrBox.Checked, "39", 0);
            StuffDataBool(ref configurationBuffer, sourcePwrBalChkBox.Checked, "3A", 1);
            StuffDataCellVtgStr(ref configurationBuffer, balMinVtgBox.Text, CellVBalMin);
            StuffDataCellVtgStr(ref configurationBuffer, vCellHighBox.Text, "6C");
            StuffDataCellVtgStr(ref configurationBuffer, vCellLowBox.Text, "6B");
            StuffDataCellVtgStr(ref configurationBuffer, vCellMaxBox.Text, "6D");
            StuffDataCellVtgStr(ref configurationBuffer, vCellMinBox.Text, "6A");
            StuffDataCellVtgStr(ref configurationBuffer, vCellOVBox.Text, CellOverVtg);
            StuffDataCellVtgStr(ref configurationBuffer, vCellUVBox.Text, CellUndrVtg);
            StuffDataCellVtgStr(ref configurationBuffer, capCalcMinClVtgBox.Text, CapCalcMinClVtg);
            // The scale and digit arguments of ScaleConvertStrToInt differ per field. They are
            // passed as given and must match what the reading side expects for each key.
            StuffDataInt(ref configurationBuffer, ScaleConvertStrToInt(balDeltaVtgBox.Text, 50, -1), "71", 1);
            StuffDataInt(ref configurationBuffer, ScaleConvertStrToInt(faultDelayBox.Text, 1, 1), LvlFaultDlyT, 1);
            StuffDataInt(ref configurationBuffer, ScaleConvertStrToInt(isolTestTimeBox.Text, 1, 1), IsolTestTime, 1);
            StuffDataInt(ref configurationBuffer, ScaleConvertStrToInt(nomResBox.Text, 0, 1), ResNom, 1);
            StuffDataInt(ref configurationBuffer, lodCurrSnsrInCmbBox.SelectedIndex, LoadCurrSel, 1);
            StuffDataInt(ref configurationBuffer, srcCurrSnsrInCmbBox.SelectedIndex, SourceCurrSel, 1);
            // Key "68" is shared with custMsgLengthCmbBox further down, and "69" with
            // canChargerCmbBox. In each pair the two calls pass opposite nybble flags, so each
            // call fills its own half.
            StuffDataIntNybble(ref configurationBuffer, stringsInParalCmbBox.SelectedIndex, "68", false);
            StuffDataIntNybble(ref configurationBuffer, ScaleConvertStrToInt(measurRateBox.Text, 1, 1), "69", true);

            StuffDataStr(ref configurationBuffer, avgTimeConstBox.Text, AvgTimeConst, 1);
            StuffDataStr(ref configurationBuffer, capacityNomBox.Text, CapacityNom2, 2);
            StuffDataStr(ref configurationBuffer, chgContCurrBox.Text, ContCCL2, 2);
            StuffDataStr(ref configurationBuffer, chgHighPackVtgBox.Text, "4E", 2);
            StuffDataStr(ref configurationBuffer, chgMaxPackVtgBox.Text, PackVtgMax2, 2);
            StuffDataStr(ref configurationBuffer, chgPeakCurrBox.Text, PeakCCL2, 2);
            StuffDataStr(ref configurationBuffer, dchContCurrBox.Text, ContDCL2, 2);
            StuffDataStr(ref configurationBuffer, dchLowPackVtgBox.Text, PackVtgLow2, 2);
            StuffDataStr(ref configurationBuffer, dchMinPackVtgBox.Text, PackVtgMin2, 2);
            StuffDataStr(ref configurationBuffer, dchPeakCurrBox.Text, PeakDCL2, 2);
            StuffDataStr(ref configurationBuffer, loadCurGainBox.Text, LodSnsrGain, 1);
            StuffDataStr(ref configurationBuffer, loadCurOfstBox.Text, LodSnsrOfst2, 2);
            StuffDataStr(ref configurationBuffer, sourceCurGainBox.Text, SrcSnsrGain, 1);
            StuffDataStr(ref configurationBuffer, sourceCurOfstBox.Text, SrcSnsrOfst2, 2);
            StuffDataStr(ref configurationBuffer, tbBankCells0Box.Text, "00", 1);
            StuffDataStr(ref configurationBuffer, tbBankCells1Box.Text, "01", 1);
            StuffDataStr(ref configurationBuffer, tbBankCells10Box.Text, "0A", 1);
            StuffDataStr(ref configurationBuffer, tbBankCells11Box.Text, "0B", 1);
            StuffDataStr(ref configurationBuffer, tbBankCells12Box.Text, "0C", 1);
            StuffDataStr(ref configurationBuffer, tbBankCells13Box.Text, "0D", 1);
            StuffDataStr(ref configurationBuffer, tbBankCells14Box.Text, "0E", 1);
            StuffDataStr(ref configurationBuffer, tbBankCells15Box.Text, "0F", 1);
            StuffDataStr(ref configurationBuffer, tbBankCells2Box.Text, Bank2, 1);
            StuffDataStr(ref configurationBuffer, tbBankCells3Box.Text, "03", 1);
            StuffDataStr(ref configurationBuffer, tbBankCells4Box.Text, Bank4, 1);
            StuffDataStr(ref configurationBuffer, tbBankCells5Box.Text, Bank5, 1);
            StuffDataStr(ref configurationBuffer, tbBankCells6Box.Text, "06", 1);
            StuffDataStr(ref configurationBuffer, tbBankCells7Box.Text, Bank7, 1);
            StuffDataStr(ref configurationBuffer, tbBankCells8Box.Text, "08", 1);
            StuffDataStr(ref configurationBuffer, tbBankCells9Box.Text, Bank9, 1);
            StuffDataStr(ref configurationBuffer, resVsSocSlopeBox.Text, ResVsSocSlope, 1);
            // The slider value is doubled before storing; for example, a slider value of 25 is
            // stored as 50.
            StuffDataInt(ref configurationBuffer, resVsSocCornerSlider.Value * 2, ResVsSocCorner, 1);
            StuffDataStr(ref configurationBuffer, resVsSocDltResBox.Text, ResVsSocDltRes, 1);
            StuffDataStr(ref configurationBuffer, resVsTempSlopeBox.Text, ResVsTempSlope, 1);
            StuffDataTempStr(ref configurationBuffer, resVsTempCornerBox.Text, ResVsTempCorner);
            StuffDataStr(ref configurationBuffer, resVsTempDltResBox.Text, ResVsTempDltRes, 1);
            StuffDataInt(ref configurationBuffer, ScaleConvertStrToInt(hvfeRxTimeOutBox.Text, 0, 1), HvfeCmdTimeOutT, 1);
            // A box that fails to parse leaves the value at 0. The slope is stored halved, so 10
            // becomes 5. The full value is stored as value/4 + 100, so 400 becomes 200 and an
            // empty box stores 100.
            int ocvCoeffSlopeVal = 0; int.TryParse(ocvCoeffSlopeBox.Text, out ocvCoeffSlopeVal);
            StuffDataInt(ref configurationBuffer, ocvCoeffSlopeVal / 2, OcvCoeffSlope, 1);
            int ocvCoeffCornerVal = 0; int.TryParse(ocvCoeffCornerBox.Text, out ocvCoeffCornerVal);
            StuffDataInt(ref configurationBuffer, ocvCoeffCornerVal, OcvCoeffCorner, 1);
            int ocvCoeffFullVal = 0; int.TryParse(ocvCoeffFullBox.Text, out ocvCoeffFullVal);
            StuffDataInt(ref configurationBuffer, (ocvCoeffFullVal / 4) + 100, OcvCoeffFull, 1);

            StuffDataTempStr(ref configurationBuffer, balMaxTempBox.Text, BalMaxTemper);
            StuffDataTempStr(ref configurationBuffer, chgHighTempBox.Text, ChgTmpHi);
            StuffDataTempStr(ref configurationBuffer, chgLowTempBox.Text, ChgTmpLow);
            StuffDataTempStr(ref configurationBuffer, chgMaxTempBox.Text, ChgTmpMax);
            StuffDataTempStr(ref configurationBuffer, chgMinTempBox.Text, "72");
            StuffDataTempStr(ref configurationBuffer, dchHighTempBox.Text, DchTmpHi);
            StuffDataTempStr(ref configurationBuffer, dchLowTempBox.Text, DchTmpLow);
            StuffDataTempStr(ref configurationBuffer, dchMaxTempBox.Text, DchTmpMax);
            StuffDataTempStr(ref configurationBuffer, dchMinTempBox.Text, DchTmpMin);
            StuffDataTempStr(ref configurationBuffer, fanMaxTempBox.Text, FanMaxPwmT);
            StuffDataTempStr(ref configurationBuffer, fanOnTempBox.Text, FanOnTemp);
            StuffDataTempStr(ref configurationBuffer, overTemperBox.Text, OverTemper);

            int converted = 0;
            // An index of −1 or one past the end of the table throws, and the empty catch leaves
            // converted at 0, so 0 is stored as the CAN rate.
            try { converted = CanRateConvTbl[canRateCmbBox.SelectedIndex]; }
            catch { }
            StuffDataIntNybble(ref configurationBuffer, converted, CommRate, false);
            StuffDataIntNybble(ref configurationBuffer, sourceCurr1stByteCmbBox.SelectedIndex, "63", true);
            // Both format combo boxes store their index plus one, so the first item is stored as
            // 1.
            StuffDataIntNybble(ref configurationBuffer, sourceCurrFormatCmbBox.SelectedIndex + 1, "63", false);
            StuffDataIntNybble(ref configurationBuffer, loadCurr1stByteCmbBox.SelectedIndex, "64", true);
            StuffDataIntNybble(ref configurationBuffer, loadCurrFormatCmbBox.SelectedIndex + 1, "64", false);
            StuffDataIntNybble(ref configurationBuffer, contReq1stByteCmbBox.SelectedIndex, ContByteBit, true);
            // The bit index is stored reversed; selecting item 0 stores 7, and item 7 stores 0.
            StuffDataIntNybble(ref configurationBuffer, 7 - contReqBitCmbBox.SelectedIndex, ContByteBit, false);
            StuffDataIntNybble(ref configurationBuffer, canChargerCmbBox.SelectedIndex, "69", false);
            // CommRate is shared with the CAN rate written above, using the opposite nybble flag.
            // The RS-232 index is stored plus one.
            StuffDataIntNybble(ref configurationBuffer, rs232BaudCmbBox.SelectedIndex + 1, CommRate, true);
            StuffDataIntNybble(ref configurationBuffer, custMsgLengthCmbBox.SelectedIndex, "68", true);
            StuffDataBool(ref configurationBuffer, revILockOutChkBox.Checked, Prefs40, 7);
            StuffDataBool(ref configurationBuffer, revContactReqOutChkBox.Checked, Prefs40, 3);
            StuffDataBool(ref configurationBuffer, revHlimOutChkBox.Checked, Prefs40, 6);
            StuffDataBool(ref configurationBuffer, revLlimOutChkBox.Checked, Prefs40, 5);
            StuffDataBool(ref configurationBuffer, revFltOutChkBox.Checked, Prefs40, 4);
            StuffDataBool(ref configurationBuffer, faultOutAsWarningChkBox.Checked, "65", 2);

            StuffDataBool(ref configurationBuffer, missBattVtgContTestChkBox.Checked, "39", 3);
            StuffDataBool(ref configurationBuffer, hvIsolContTestChkBox.Checked, "39", 4);
            StuffDataBool(ref configurationBuffer, k3ShortContTestChkBox.Checked, "39", 6);
            StuffDataBool(ref configurationBuffer, k1K2ShortContTestChkBox.Checked, "39", 7);
            StuffDataBool(ref configurationBuffer, missPreChgContTestChkBox.Checked, "3A", 3);
            StuffDataBool(ref configurationBuffer, mosfetChkBx.Checked, "3A", 2);
            StuffDataBool(ref configurationBuffer, isolPwrUpChkBx.Checked, IsolDetectPrefs, 0);
            StuffDataBool(ref configurationBuffer, isolContReqChkBx.Checked, IsolDetectPrefs, 1);
            StuffDataBool(ref configurationBuffer, isolContOnChkBx.Checked, IsolDetectPrefs, 2);
            StuffDataBool(ref configurationBuffer, isolContOffChkBx.Checked, IsolDetectPrefs, 3);
            StuffDataBool(ref configurationBuffer, isolSrcPwrRadioBtn.Checked || isolAllPwrRadioBtn.Checked, IsolDetectPrefs, 4);
            StuffDataBool(ref configurationBuffer, isolLodPwrradioBtn.Checked || isolAllPwrRadioBtn.Checked, IsolDetectPrefs, 5);
            StuffDataBool(ref configurationBuffer, isolMultiTestBtn.Checked, IsolDetectPrefs, 6);
            StuffDataBool(ref configurationBuffer, isolFaultLatchBtn.Checked, IsolDetectPrefs, 7);

            StuffDataBool(ref configurationBuffer, longPreChgContTestChkBox.Checked, "39", 5);
            StuffDataBool(ref configurationBuffer, k2OpenContTestChkBox.Checked, "3A", 5);
            StuffDataBool(ref configurationBuffer, sourceCurrRevChkBox.Checked, Prefs40, 1);
            StuffDataBool(ref configurationBuffer, loadCurrRevChkBox.Checked, Prefs40, 2);
            StuffDataBool(ref configurationBuffer, contReqLogicChkBox.Checked, Prefs40, 0);
            StuffDataBool(ref configurationBuffer, contextDumpChkBox.Checked, MtrDrvr_rsDump, 0);
            StuffDataBool(ref configurationBuffer, auxDataDumpChkBox.Checked, MtrDrvr_rsDump, 1);
            StuffDataBool(ref configurationBuffer, cellDataDumpChkBox.Checked, MtrDrvr_rsDump, 2);
            StuffDataCellVtgStr(ref configurationBuffer, chargedPtVtgBox.Text, "6F");
            StuffDataCellVtgStr(ref configurationBuffer, emptyPtVtgBox.Text, EmptyPtVtg);
            StuffDataCellVtgStr(ref configurationBuffer, fullPtVtgBox.Text, FullPtVtg);
            StuffDataCellVtgStr(ref configurationBuffer, dischargedPtVtgBox.Text, DischargedPtVtg);
            // CAN IDs go through FormatStrCanID and are stored two bytes wide at each key.
            StuffDataInt(ref configurationBuffer, FormatStrCanID(contReqMsgIdBox.Text), CanContID2, 2);
            StuffDataInt(ref configurationBuffer, FormatStrCanID(custMsgIdBox.Text), "48", 2);
            StuffDataInt(ref configurationBuffer, FormatStrCanID(fenrezaRxMsgIdBox.Text), CanHVFE_StatID2, 2);
            StuffDataInt(ref configurationBuffer, FormatStrCanID(fenrezaTxMsgIdBox.Text), CanElithCtrlID2, 2);
            StuffDataInt(ref configurationBuffer, FormatStrCanID(loadCurrMsgIdBox.Text), CanLodCuID2, 2);
            StuffDataInt(ref configurationBuffer, FormatStrCanID(dataDumpMsgIdBox.Text), CanDumpStartID2, 2);
            StuffDataInt(ref configurationBuffer, FormatStrCanID(pidRxMsgIdBox.Text), "60", 2);
            StuffDataInt(ref configurationBuffer, FormatStrCanID(sourceCurrMsgIdBox.Text), "3E", 2);
            StuffDataInt(ref configurationBuffer, FormatStrCanID(standardMsgIdBox.Text), "46", 2);
            StuffDataStr(ref configurationBuffer, sourceCurrMsgOfstBox.Text, CanSrcCuOfs2, 2);
            StuffDataStr(ref configurationBuffer, loadCurrMsgOfstBox.Text, CanLodCuOfs2, 2);
            StuffDataStr(ref configurationBuffer, sourceCurrMsgUnitsBox.Text, CanSrcCuUni2, 2);
            StuffDataStr(ref configurationBuffer, loadCurrMsgUnitsBox.Text, CanLodCuUni2, 2);
            StuffDataStr(ref configurationBuffer, chargedPtSOCBox.Text, ChargedPtSOC, 1);
            StuffDataStr(ref configurationBuffer, dischargedPtSOCBox.Text, DischargedPtSOC, 1);
            StuffDataStr(ref configurationBuffer, minCurrForSocBox.Text, MinSocCur, 1);
            StuffDataStr(ref configurationBuffer, preChgCurrThreshBox.Text, PreChgThrsh, 1);
            StuffDataStr(ref configurationBuffer, sohMinBox.Text, SohMin, 1);
            StuffDataStr(ref configurationBuffer, reportRateBox.Text, ReportRate, 1);
            StuffDataInt(ref configurationBuffer, ScaleConvertStrToInt(maxPreChgTimeBox.Text, 100, 2), PreChgMaxT, 1);
            StuffDataInt(ref configurationBuffer, ScaleConvertStrToInt(contTurnOnTimeBox.Text, 1, 2), ContTurnOn, 1);
            StuffDataInt(ref configurationBuffer, ScaleConvertStrToInt(minPreChgTimeBox.Text, 1, 2), PreChargeTime, 1);
            StuffDataInt(ref configurationBuffer, ScaleConvertStrToInt(custMsgRateBox.Text, 100, 2), "67", 1);
            // With swrRevLevel218 set, the motor driver index goes into a nybble of the dump key,
            // and bit 1 of "65" holds the LLIM checkbox. Otherwise, index 1 sets bit 1 of "65" and
            // index 2 sets bit 7 of "3B", which overwrites the checkbox value stored there
            // earlier.
            if (swrRevLevel218)
            {
                StuffDataIntNybble(ref configurationBuffer, canMtrDrvrCmbBox.SelectedIndex, MtrDrvr_rsDump, true);
                StuffDataBool(ref configurationBuffer, contOffDisableLLIMChkBox.Checked, "65", 1);
            }
            else
            {
                StuffDataBool(ref configurationBuffer, canMtrDrvrCmbBox.SelectedIndex == 1, "65", 1);
                StuffDataBool(ref configurationBuffer, canMtrDrvrCmbBox.SelectedIndex == 2, "3B", 7);
            }


            TextBox dataBox;
            int dataInt;
            // The four tables hold eight entries each. Entry i of a table is written at twice its
            // base plus i; for example, the multiplier base "18" is 24, so entry 0 goes to 48 and
            // entry 1 to 50.
            int itmLo8 = Convert.ToInt16(CanCstMsItm8, 16);
            int mulLo8 = Convert.ToInt16("18", 16);
            int divLo8 = Convert.ToInt16("20", 16);
            int ofsHi8 = Convert.ToInt16("28", 16);
            int ofsLo8 = Convert.ToInt16(CanCstMsOfL8, 16);

            for (int i = 0; i < 8; i++)
            {
                dataBox = GetTextBox("custMsgItem" + i + "Box");
                dataInt = ScaleConvertStrToInt(dataBox.Text, 0, 0);
                StuffDataIntInt(ref configurationBuffer, dataInt, (2 * itmLo8++), 1);

                dataBox = GetTextBox("custMsgMul" + i + "Box");
                dataInt = ScaleConvertStrToInt(dataBox.Text, 0, 0);
                StuffDataIntInt(ref configurationBuffer, dataInt, (2 * mulLo8++), 1);

                dataBox = GetTextBox("custMsgDiv" + i + "Box");
                dataInt = ScaleConvertStrToInt(dataBox.Text, 0, 0);
                StuffDataIntInt(ref configurationBuffer, dataInt, (2 * divLo8++), 1);

                dataBox = GetTextBox("custMsgOfst" + i + "Box");
                dataInt = ScaleConvertStrToInt(dataBox.Text, 0, 0);
                // The offset is split into two bytes in separate tables; for example, 1000 stores
                // 3 in the high table and 232 in the low table.
                StuffDataIntInt(ref configurationBuffer, dataInt / (1 << 8), (2 * ofsHi8++), 1);
                StuffDataIntInt(ref configurationBuffer, dataInt % (1 << 8), (2 * ofsLo8++), 1);

            }
        }

        private void SaveConfigToBms(object sender, EventArgs e)
        {
            // Only sets the pending request and resets the button's colour to normal.
            nextCommToBmsState = CommToBmsState.SetStngs;
            writeConfigToBmsBtn.BackColor = ButtonNormalBackColor;
        }

        private void LoadFactoryConfig(object sender, EventArgs e)
        {
            // Chooses the defaults by swrRevLevel205 and then redraws the tabs from them. Because
            // the buffer is a string, later Stuff calls replace it rather than change the
            // defaults.
            configurationBuffer = swrRevLevel205 ? FactoryDefaults205 : FactoryDefaults204;
            UpdateTabsFromConfigStngs();
        }

        private void SaveConfigToFile(object sender, EventArgs e)
        {
            if (DialogResult.Cancel == saveConfigFileDialog.ShowDialog()) return;
            // The writer opens the file before the form is read. The finally block closes it even
            // if GetConfigFromForm or the write throws.
            StreamWriter myFile = new StreamWriter(saveConfigFileDialog.FileName);
            try
            {
                // Unsaved edits on the form are packed into the buffer first, so the file holds
                // what the form shows. The whole buffer is written as one line.
                GetConfigFromForm();
                myFile.WriteLine(configurationBuffer);
            }
            finally
            {
                myFile.Close();
            }
        }

        private void LoadConfigFromFile(object sender, EventArgs e)
        {
            if (DialogResult.Cancel == openConfigFileDialog.ShowDialog()) return;
            StreamReader myFile = new StreamReader(openConfigFileDialog.FileName);
            try
            {
                // Only the first line is read, matching the single line that SaveConfigToFile
                // writes. An empty file gives ReadLine's null.
                configurationBuffer = myFile.ReadLine();
            }
            finally
            {
                myFile.Close();
            }
            // The tabs are refreshed only after the reader is closed. If reading throws, this step
            // is skipped.
            UpdateTabsFromConfigStngs();
        }
    }
}
