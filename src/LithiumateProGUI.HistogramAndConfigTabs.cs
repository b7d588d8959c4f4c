/*
 * Turns hex-encoded battery data into on-screen controls. UpdateHistogram decodes one byte per
 * cell from a hex string and draws the cells as coloured panel bars, either as one bar per cell or
 * as one bar per distinct value, using UpdNoOfHistogBars to grow the bar pool.
 * UpdateTabsFromConfigStngs copies settings from configurationBuffer into the configuration tabs.
 * It also stores the cell-voltage and temperature limits in form fields that the histogram reads
 * to colour its bars, so it must run before those colours can be right. LightLED sets a status
 * label's colour from one bit of variablesBuffer.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;


namespace Fenreza
{
    public partial class LithiumateProGUI : Form
    {
        // <summary>
        // Update histogram
        // Args: "histData" 2 chars per cell no codes vtgs or temps, starting with cell0 or cell 1
        // </summary>
        private void UpdateHistogram(string histogramData)
        {
            int cellVal = 0;
            Panel bar;
            string toolTipString;
            int tranCellNo;
            // Byte "71" of variablesBuffer multiplies the series-cell count when swrRevLevel226 is
            // set, so histogramData must hold at least two hex characters for each of noCells
            // cells or Substring throws.
            int globTimeBase = ParseDataInt(variablesBuffer, "71", 1);
            int noCells = swrRevLevel226 ? noOfSeriesCells * globTimeBase : noOfSeriesCells;
            Hashtable histHash = new Hashtable();
            List<int> keyList = new List<int>();
            double scaledValue = 0;
            // cellValues is a form field rebuilt on every call as a tab-separated list of the
            // scaled values, one per cell in cell order.
            cellValues = "";
            for (int histLoopCount = 0; histLoopCount < noCells; histLoopCount++)
            {

                // Two hex characters always give 0 to 255; for example "D2" gives 210.
                cellVal = Convert.ToInt16(histogramData.Substring(histLoopCount * 2, 2), 16);   // cellVal is actual voltage ~ 200 - 255
                switch (graphParameter)
                {       // scale graph values: ~ 200 - 255 for cell voltage, 0-228¬¨¬• for degC, 0-25.5 for mOhms
                    case GraphParameter.CellVtgGraph:
                        // For example, raw 210 gives 2 + 2.10 = 4.10.
                        scaledValue = 2 + (cellVal * 0.01);
                        break;
                    case GraphParameter.CellTempGraph:
                        // Resistance below divides by ten, so raw 25 gives 2.5.
                        scaledValue = cellVal - TemperatureOffset;     // cellVal is degC + 128
                        break;
                    case GraphParameter.CellResGraph:
                        scaledValue = (float)cellVal / 10;
                        break;
                }
                cellValues = cellValues + scaledValue.ToString() + '\t';
                // Groups cells by their raw byte. keyList keeps each distinct value once, in the
                // order it was first seen, and the hashtable maps that value to the indexes of
                // every cell that has it.
                if (!histHash.Contains(cellVal))
                {
                    histHash.Add(cellVal, new List<int>());
                    keyList.Add(cellVal);
                }
                ((List<int>)histHash[cellVal]).Add(histLoopCount);

            }

            // Sorted mode draws one bar per distinct value, ordered from lowest to highest raw
            // value. Each bar's width is proportional to how many cells share that value.
            if (sortedHistogramMenuItem.Checked)
            {
                keyList.Sort();
                int barsNeeded = histHash.Count;
                // The pool only grows, so barArray can hold more bars than there are distinct
                // values from this call; the extra bars are hidden below.
                UpdNoOfHistogBars(barsNeeded);

                int barWidth = 0;
                int barLeft = 0;
                int barArrayCount = 0;
                for (; barArrayCount < barArray.Count; barArrayCount++)
                {
                    bar = barArray[barArrayCount];
                    if (barArrayCount < keyList.Count)
                    {
                        cellVal = keyList[barArrayCount];             // cell voltage or temp or res
                        List<int> cellNo = (List<int>)histHash[cellVal];    // hash table with key of cell volt/temp/res, contains array of cell nos which have that value
                                       
                        toolTipString = "";
                        int cNo = 0;
                        int totalCells = 0;
                        for (int cNoCount = 0; cNoCount < cellNo.Count; cNoCount++)
                        {
                            if (toolTipString != "") toolTipString += ", ";
                            cNo++;
                            totalCells++;
                            // Inserts a line break after every 10 cell numbers so a
                            // large group does not make a single very wide tooltip line; the
                            // counter resets after each break.
                            if (cNo == 10)
                            {
                                toolTipString += "\n";
                                cNo = 0;
                            }
                            // Because cNo counts up before the test, the first line holds nine
                            // numbers and each later line holds ten, with the break coming after
                            // the ", " separator. Cell numbers go through TranposeCellNo before
                            // display.
                            toolTipString += TranposeCellNo(cellNo[cNoCount]);
                        }

                        string histVtgStr = "";
                        switch (graphParameter)
                        {       // scale graph values: ~ 200 - 255 for cell voltage, 0-228¬¨¬• for res temp
                            case GraphParameter.CellVtgGraph:
                                histVtgStr = FormatIntCellVoltage(cellVal);
                                break;
                            case GraphParameter.CellTempGraph:
                                histVtgStr = (cellVal - TemperatureOffset).ToString() + " ¬\u0081C";
                                break;
                            case GraphParameter.CellResGraph:
                                histVtgStr = ScaleConvertFormatIntToStr(cellVal, 1) + " mŒ©";
                                break;
                        }
                        // For example, a voltage shared by three cells gives a header such as
                        // "<voltage>, 3 ea:" followed by their cell numbers.
                        toolTipString = histVtgStr + ", " + totalCells + " ea:\n" + toolTipString;

                        // barLeft adds the previous bar's width before barWidth is recomputed, so
                        // each bar starts where the one before it ended.
                        barLeft = barLeft + barWidth;
                        // Integer math with multiplication first: a 400-pixel panel, 12 cells and
                        // a group of 3 give 400*3/12 = 100 pixels. Truncation can leave a small
                        // gap at the right edge.
                        barWidth = histogramPnl.Width * cellNo.Count / noCells;
                        bar.Left = barLeft;
                        bar.Width = barWidth;
                        bar.BorderStyle = bar.Width > 4 ? BorderStyle.FixedSingle : BorderStyle.None;
                        toolTip.SetToolTip(bar, toolTipString);

                        switch (graphParameter)
                        {       // scale graph values: ~ 200 - 255 for cell voltage, 0-19uA¬¨¬ï res to change when default cct sense is used with 2uA Isense (temp is degC)
                            case GraphParameter.CellVtgGraph:
                                // Bars are 256 pixels tall and hang down from Top, so a higher raw
                                // value raises the bar; raw 255 puts the top at 0.
                                bar.Top = 255 - cellVal;
                                // Values outside vCellMin..vCellMax are faults, and values outside
                                // vCellLow..vCellHigh are warnings. These limits are raw bytes set
                                // by UpdateTabsFromConfigStngs, so they compare directly with
                                // cellVal.
                                bar.BackColor = cellVal > vCellMax | cellVal < vCellMin ? FaultBackColor : cellVal > vCellHigh | cellVal < vCellLow ? WarningBackColor : OkBackColor;
                                break;
                            case GraphParameter.CellTempGraph:
                                // Maps a 100-degree span above GraphMinTemp onto 255 pixels. For
                                // example, 40 degrees above it gives 255 - 10200/100 = 153.
                                bar.Top = (255 - (255 * ((cellVal - TemperatureOffset) - GraphMinTemp) / 100));
                                int chgCurr = ParseDataCurInt(variablesBuffer, "28");
                                // A negative value from variable "28" selects the charge limits;
                                // zero or positive selects the discharge limits. The limits are
                                // already in degrees, so they are compared with degC, not the raw
                                // byte.
                                int maxTemp = chgCurr < 0 ? chgTempMax : dchTempMax;
                                int highTemp = chgCurr < 0 ? chgTempHigh : dchTempHigh;
                                int lowTemp = chgCurr < 0 ? chgTempLow : dchTempLow;
                                int minTemp = chgCurr < 0 ? chgTempMin : dchTempMin;
                                int degC = cellVal - TemperatureOffset;
                                bar.BackColor = degC > maxTemp | degC < minTemp ? FaultBackColor : degC > highTemp | degC < lowTemp ? WarningBackColor : OkBackColor;
                                break;
                            // Resistance and any other parameter use the raw byte for height and
                            // are always drawn in the OK colour.
                            default:
                                bar.Top = 255 - cellVal;
                                bar.BackColor = OkBackColor;
                                break;
                        }

                        // Top never goes past 250; for example, raw 2 would give 253 and is drawn
                        // at 250 instead.
                        bar.Top = Math.Min(250, bar.Top);
                    }
                    else
                    {
                        // Bars past the distinct-value count are moved to the panel's bottom edge
                        // so they are not shown.
                        bar.Top = histogramPnl.Height;
                    }
                }
            }
            else
            {
                // Requires noCells above zero; a zero count would throw DivideByZeroException.
                int barWidth = histogramPnl.Width / noCells;
                UpdNoOfHistogBars(noCells);

                // Unsorted mode draws one bar per cell in cell order, with only the first noCells
                // bars of the pool being placed.
                for (int i = 0; i < noCells; i++)
                {
                    bar = barArray[i];

                    // Borders are drawn only while each bar would be at least about five pixels
                    // wide.
                    bar.BorderStyle = noCells < histogramPnl.Width / 5 ? BorderStyle.FixedSingle : BorderStyle.None;
                    // The left edge multiplies before dividing, while the width uses the truncated
                    // step plus one, so neighbouring bars overlap slightly and leave no gaps. For
                    // example, a width of 404 and 3 cells give left edges 0, 133 and 266, each 134
                    // wide.
                    bar.Left = i * (histogramPnl.Width - 4) / noCells;
                    bar.Width = ((histogramPnl.Width - 4) / noCells) + 1;
                    // The byte is parsed again from histogramData, since the first loop kept only
                    // the scaled value.
                    cellVal = Convert.ToInt16(histogramData.Substring(i * 2, 2), 16);
                    switch (graphParameter)
                    {       // scale graph values: ~ 200 - 255, to change when default is used with 2uA Isense
                        case GraphParameter.CellVtgGraph:
                            bar.Top = 255 - cellVal;
                            bar.BackColor = cellVal > vCellMax | cellVal < vCellMin ? FaultBackColor : cellVal > vCellHigh | cellVal < vCellLow ? WarningBackColor : OkBackColor;
                            break;
                        case GraphParameter.CellTempGraph:
                            bar.Top = (255 - (255 * ((cellVal - TemperatureOffset) - GraphMinTemp) / 100));
                            int chgCurr = ParseDataCurInt(variablesBuffer, "28");
                            int maxTemp = chgCurr < 0 ? chgTempMax : dchTempMax;
                            int highTemp = chgCurr < 0 ? chgTempHigh : dchTempHigh;
                            int lowTemp = chgCurr < 0 ? chgTempLow : dchTempLow;
                            int minTemp = chgCurr < 0 ? chgTempMin : dchTempMin;
                            int degC = cellVal - TemperatureOffset;
                            bar.BackColor = degC > maxTemp | degC < minTemp ? FaultBackColor : degC > highTemp | degC < lowTemp ? WarningBackColor : OkBackColor;
                            break;
                        default:
                            bar.Top = 255 - cellVal;
                            bar.BackColor = OkBackColor;
                            break;
                    }
                    bar.Top = Math.Min(250, bar.Top);
                    // The tooltip starts with the cell number as mapped by TranposeCellNo, not the
                    // raw index i.
                    tranCellNo = TranposeCellNo(i);
                    toolTipString = tranCellNo.ToString() + "\n";
                    switch (graphParameter)
                    {       // scale graph values: ~ 200 - 255 for cell voltage, 0-19uA¬¨¬ï res to change when default cct sense is used with 2uA Isense (temp is degC)
                        case GraphParameter.CellVtgGraph:
                            toolTipString += FormatIntCellVoltage(cellVal);
                            break;
                        case GraphParameter.CellTempGraph:
                            toolTipString += (cellVal - TemperatureOffset).ToString() + " ¬\u0081C";
                            break;
                        case GraphParameter.CellResGraph:
                            toolTipString += ScaleConvertFormatIntToStr(cellVal, 1) + " mŒ©";
                            break;
                    }
                    toolTip.SetToolTip(bar, toolTipString);
                }
            }
        }
        /// <summary>
        /// Adds bars until barArray has at least noOfBarsNeeded; it never removes or shrinks. New
        /// bars start far above the panel at Top -1000 and are 256 tall, matching the 0 to 255 Top
        /// mapping used by UpdateHistogram.
        /// </summary>
        private void UpdNoOfHistogBars(int noOfBarsNeeded)
        {
            for (int barArrayCount = barArray.Count; barArrayCount < noOfBarsNeeded; barArrayCount++)
            {
                Panel bar = new Panel();
                histogramPnl.Controls.Add(bar);
                barArray.Add(bar);
                bar.BackColor = OkBackColor;
                bar.Top = -1000;
                bar.Height = 256;
            }
            
        }

        /// <summary>
        /// Every control is filled from configurationBuffer using either named offsets or literal
        /// hex offsets. The cell and temperature limit fields used by UpdateHistogram's colouring
        /// are set here too.
        /// </summary>
        private void UpdateTabsFromConfigStngs()
        {
            SetComboBox(srcCurrSnsrInCmbBox, ParseDataInt(configurationBuffer, SourceCurrSel, 1));
            // ParseDataIntNybble is often called twice on the same offset, once with true and once
            // with false, so a single configuration byte feeds two controls.
            SetComboBox(custMsgLengthCmbBox, ParseDataIntNybble(configurationBuffer, "68", true));
            // The stored format value starts at 1, so subtracting 1 gives a zero-based combo
            // index.
            SetComboBox(loadCurrFormatCmbBox, ParseDataIntNybble(configurationBuffer, "64", false) - 1);
            SetComboBox(loadCurr1stByteCmbBox, ParseDataIntNybble(configurationBuffer, "64", true));
            SetComboBox(sourceCurrFormatCmbBox, ParseDataIntNybble(configurationBuffer, "63", false) - 1);
            SetComboBox(sourceCurr1stByteCmbBox, ParseDataIntNybble(configurationBuffer, "63", true));
            SetComboBox(rs232BaudCmbBox, ParseDataIntNybble(configurationBuffer, CommRate, true) - 1);
            // The list is reversed relative to the stored bit number, so bit 7 shows as index 0
            // and bit 0 as index 7.
            SetComboBox(contReqBitCmbBox, 7 - ParseDataIntNybble(configurationBuffer, ContByteBit, false));
            SetComboBox(contReq1stByteCmbBox, ParseDataIntNybble(configurationBuffer, ContByteBit, true));
            SetComboBox(canChargerCmbBox, ParseDataIntNybble(configurationBuffer, "69", false));
            SetComboBox(stringsInParalCmbBox, ParseDataIntNybble(configurationBuffer, "68", false));
            // The stored rate code is not used as an index directly; it goes through the
            // CanRateRevConvTbl table first.
            SetComboBox(canRateCmbBox, CanRateRevConvTbl[ParseDataIntNybble(configurationBuffer, CommRate, false)]);

            int cmbBoxIdx = ParseDataIntNybble(configurationBuffer, MtrDrvr_rsDump, true);
            // Without swrRevLevel218, the combo index comes from two flags instead: bit 1 of "65"
            // gives 1, otherwise bit 7 of "3B" gives 2, otherwise 0. With it, the stored value is
            // used, and bit 1 of "65" drives the LLIM checkbox instead.
            if (!swrRevLevel218)
            {
                bool vfloatChg = ParseDataBool(configurationBuffer, "65", 1);
                bool dataComms = ParseDataBool(configurationBuffer, "3B", 7);
                cmbBoxIdx = vfloatChg ? 1 : dataComms ? 2 : 0;
            }
            else contOffDisableLLIMChkBox.Checked = ParseDataBool(configurationBuffer, "65", 1);

            SetComboBox(canMtrDrvrCmbBox, cmbBoxIdx);
            SetComboBox(lodCurrSnsrInCmbBox, ParseDataInt(configurationBuffer, LoadCurrSel, 1));

            custMsgRateBox.Text = ScaleConvertFormatIntToStr(ParseDataInt(configurationBuffer, "67", 1), 2);
            contTurnOnTimeBox.Text = ScaleConvertFormatIntToStr(ParseDataInt(configurationBuffer, ContTurnOn, 1), 2);
            faultDelayBox.Text = ScaleConvertFormatIntToStr(ParseDataInt(configurationBuffer, LvlFaultDlyT, 1), 1);
            isolTestTimeBox.Text = ScaleConvertFormatIntToStr(ParseDataInt(configurationBuffer, IsolTestTime, 1), 1);
            minPreChgTimeBox.Text = ScaleConvertFormatIntToStr(ParseDataInt(configurationBuffer, PreChargeTime, 1), 2);
            maxPreChgTimeBox.Text = ScaleConvertFormatIntToStr(ParseDataInt(configurationBuffer, PreChgMaxT, 1), 2);
            nomResBox.Text = ScaleConvertFormatIntToStr(ParseDataInt(configurationBuffer, ResNom, 1), 1);
            measurRateBox.Text = ScaleConvertFormatIntToStr(ParseDataIntNybble(configurationBuffer, "69", true), 1);

            contReqMsgIdBox.Text = FormatIntCanID(ParseDataInt(configurationBuffer, CanContID2, 2));
            custMsgIdBox.Text = FormatIntCanID(ParseDataInt(configurationBuffer, "48", 2));
            dataDumpMsgIdBox.Text = FormatIntCanID(ParseDataInt(configurationBuffer, CanDumpStartID2, 2));
            fenrezaTxMsgIdBox.Text = FormatIntCanID(ParseDataInt(configurationBuffer, CanElithCtrlID2, 2));
            fenrezaRxMsgIdBox.Text = FormatIntCanID(ParseDataInt(configurationBuffer, CanHVFE_StatID2, 2));
            loadCurrMsgIdBox.Text = FormatIntCanID(ParseDataInt(configurationBuffer, CanLodCuID2, 2));
            // The PID transmit ID is the receive ID stored at "60" plus 8.
            pidTxMsgIdBox.Text = FormatIntCanID(ParseDataInt(configurationBuffer, "60", 2) + 8);
            pidRxMsgIdBox.Text = FormatIntCanID(ParseDataInt(configurationBuffer, "60", 2));
            sourceCurrMsgIdBox.Text = FormatIntCanID(ParseDataInt(configurationBuffer, "3E", 2));
            standardMsgIdBox.Text = FormatIntCanID(ParseDataInt(configurationBuffer, "46", 2));

            contReqLogicChkBox.Checked = ParseDataBool(configurationBuffer, Prefs40, 0);
            loadCurrRevChkBox.Checked = ParseDataBool(configurationBuffer, Prefs40, 2);
            sourceCurrRevChkBox.Checked = ParseDataBool(configurationBuffer, Prefs40, 1);
            revContactReqOutChkBox.Checked = ParseDataBool(configurationBuffer, Prefs40, 3);
            revFltOutChkBox.Checked = ParseDataBool(configurationBuffer, Prefs40, 4);
            revHlimOutChkBox.Checked = ParseDataBool(configurationBuffer, Prefs40, 6);
            revILockOutChkBox.Checked = ParseDataBool(configurationBuffer, Prefs40, 7);
            revLlimOutChkBox.Checked = ParseDataBool(configurationBuffer, Prefs40, 5);
            missBattVtgContTestChkBox.Checked = ParseDataBool(configurationBuffer, "39", 3);
            faultContOffChkBox.Checked = ParseDataBool(configurationBuffer, "39", 2);
            hvIsolContTestChkBox.Checked = ParseDataBool(configurationBuffer, "39", 4);
            k1K2ShortContTestChkBox.Checked = ParseDataBool(configurationBuffer, "39", 7);
            k3ShortContTestChkBox.Checked = ParseDataBool(configurationBuffer, "39", 6);
            reverseLodCurrBox.Checked = ParseDataBool(configurationBuffer, "39", 1);
            longPreChgContTestChkBox.Checked = ParseDataBool(configurationBuffer, "39", 5);
            reverseSrcCurrBox.Checked = ParseDataBool(configurationBuffer, "39", 0);
            sourcePwrBalChkBox.Checked = ParseDataBool(configurationBuffer, "3A", 1);
            gradualChargeCtrlChkBox.Checked = ParseDataBool(configurationBuffer, "3A", 6);
            gradualDischargeCtrlChkBox.Checked = ParseDataBool(configurationBuffer, "3A", 7);
            pluggedInFaultBox.Checked = ParseDataBool(configurationBuffer, "3A", 0);
            k2OpenContTestChkBox.Checked = ParseDataBool(configurationBuffer, "3A", 5);
            missPreChgContTestChkBox.Checked = ParseDataBool(configurationBuffer, "3A", 3);
            mosfetChkBx.Checked = ParseDataBool(configurationBuffer, "3A", 2);
            isolPwrUpChkBx.Checked = ParseDataBool(configurationBuffer, IsolDetectPrefs, 0);
            isolContReqChkBx.Checked = ParseDataBool(configurationBuffer, IsolDetectPrefs, 1);
            isolContOnChkBx.Checked = ParseDataBool(configurationBuffer, IsolDetectPrefs, 2);
            isolContOffChkBx.Checked = ParseDataBool(configurationBuffer, IsolDetectPrefs, 3);
            bool isolSrc = ParseDataBool(configurationBuffer, IsolDetectPrefs, 4);
            bool isolLod = ParseDataBool(configurationBuffer, IsolDetectPrefs, 5);
            // If both bits are set, the all-power option is chosen; if only one is set, that
            // option is chosen. If neither is set, none of the three radio buttons is changed by
            // this method.
            if (isolSrc & isolLod) isolAllPwrRadioBtn.Checked = true;
            else if (isolSrc) isolSrcPwrRadioBtn.Checked = true;
            else if (isolLod) isolLodPwrradioBtn.Checked = true;
            isolMultiTestBtn.Checked = ParseDataBool(configurationBuffer, IsolDetectPrefs, 6);
            isolFaultLatchBtn.Checked = ParseDataBool(configurationBuffer, IsolDetectPrefs, 7);
            reverseCclOutBox.Checked = ParseDataBool(configurationBuffer, "3B", 2);
            reverseDclOutBox.Checked = ParseDataBool(configurationBuffer, "3B", 3);
            irCompChkBox.Checked = ParseDataBool(configurationBuffer, "3B", 6);
            hvfePackVtgChkBox.Checked = ParseDataBool(configurationBuffer, "3B", 0);
            reverseSocOutBox.Checked = ParseDataBool(configurationBuffer, "3B", 4);
            contWait10sChkBox.Checked = ParseDataBool(configurationBuffer, "3B", 7);
            evModeChkBox.Checked = ParseDataBool(configurationBuffer, "65", 4);
            calcCapacityChkBox.Checked = ParseDataBool(configurationBuffer, "65", 3);
            cellNumberStartFromMostNegativeMenuItem.Checked = ParseDataBool(configurationBuffer, "65", 6);
            cellNumberStartFrom1MenuItem.Checked = ParseDataBool(configurationBuffer, "65", 5);
            coldChargingChkBox.Checked = ParseDataBool(configurationBuffer, "65", 7);
            faultOutAsWarningChkBox.Checked = ParseDataBool(configurationBuffer, "65", 2);
            pwrUpChgDlyChkBox.Checked = ParseDataBool(configurationBuffer, "65", 0);

            // The dump checkboxes use bits 0 to 2 of the false-flag part of the MtrDrvr_rsDump
            // byte, while the motor-driver combo above uses the true-flag part.
            auxDataDumpChkBox.Checked = ParseDataBoolInt(ParseDataIntNybble(configurationBuffer, MtrDrvr_rsDump, false), 1);
            cellDataDumpChkBox.Checked = ParseDataBoolInt(ParseDataIntNybble(configurationBuffer, MtrDrvr_rsDump, false), 2);
            contextDumpChkBox.Checked = ParseDataBoolInt(ParseDataIntNybble(configurationBuffer, MtrDrvr_rsDump, false), 0);

            vCellOVBox.Text = ParseDataCellVtgStr(configurationBuffer, CellOverVtg);
            vCellUVBox.Text = ParseDataCellVtgStr(configurationBuffer, CellUndrVtg);
            balMinVtgBox.Text = ParseDataCellVtgStr(configurationBuffer, CellVBalMin);
            vCellHighBox.Text = ParseDataCellVtgStr(configurationBuffer, "6C");
            vCellLowBox.Text = ParseDataCellVtgStr(configurationBuffer, "6B");
            vCellMaxBox.Text = ParseDataCellVtgStr(configurationBuffer, "6D");
            vCellMinBox.Text = ParseDataCellVtgStr(configurationBuffer, "6A");
            chargedPtVtgBox.Text = ParseDataCellVtgStr(configurationBuffer, "6F");
            dischargedPtVtgBox.Text = ParseDataCellVtgStr(configurationBuffer, DischargedPtVtg);
            emptyPtVtgBox.Text = ParseDataCellVtgStr(configurationBuffer, EmptyPtVtg);
            fullPtVtgBox.Text = ParseDataCellVtgStr(configurationBuffer, FullPtVtg);
            capCalcMinClVtgBox.Text = ParseDataCellVtgStr(configurationBuffer, CapCalcMinClVtg);
            // These limits stay as raw bytes so UpdateHistogram can compare them directly with
            // undecoded cell values.
            vCellHigh = ParseDataInt(configurationBuffer, "6C", 1);  // use vcell high cell volt to set histogram bkgrd colour
            vCellLow = ParseDataInt(configurationBuffer, "6B", 1);   // use vcell low cell volt to set histogram bkgrd colour
            vCellMax = ParseDataInt(configurationBuffer, "6D", 1);   // use vcell max cell volt to set histogram bkgrd colour
            vCellMin = ParseDataInt(configurationBuffer, "6A", 1);   // use vcell min cell volt to set histogram bkgrd colour

            // Temperature limits have TemperatureOffset removed so they compare with degrees in
            // the histogram, where degC is likewise the raw byte minus the offset.
            chgTempHigh = ParseDataInt(configurationBuffer, ChgTmpHi, 1) - TemperatureOffset;
            chgTempLow = ParseDataInt(configurationBuffer, ChgTmpLow, 1) - TemperatureOffset;
            chgTempMax = ParseDataInt(configurationBuffer, ChgTmpMax, 1) - TemperatureOffset;
            chgTempMin = ParseDataInt(configurationBuffer, "72", 1) - TemperatureOffset;
            chgContCurr2 = ParseDataInt(configurationBuffer, ContCCL2, 2);
            dchContCurr2 = ParseDataInt(configurationBuffer, ContDCL2, 2);
            dchTempHigh = ParseDataInt(configurationBuffer, DchTmpHi, 1) - TemperatureOffset;
            dchTempLow = ParseDataInt(configurationBuffer, DchTmpLow, 1) - TemperatureOffset;
            dchTempMax = ParseDataInt(configurationBuffer, DchTmpMax, 1) - TemperatureOffset;
            dchTempMin = ParseDataInt(configurationBuffer, DchTmpMin, 1) - TemperatureOffset;
            chgPeakCurr2 = ParseDataInt(configurationBuffer, PeakCCL2, 2);
            dchPeakCurr2 = ParseDataInt(configurationBuffer, PeakDCL2, 2);
            // The stored byte counts units of 256 and the result is shown as hours and minutes.
            // For example, raw 30 gives 7680, which is 2 hours and 480 left, or 8 minutes, shown
            // as "02:08".
            int dodCalibTmr = ParseDataInt(configurationBuffer, DodCalibTmr, 1) * 256;      // dod calib timer used to setup "DODcalib" button timer
            int hr = dodCalibTmr / 3600;
            int min = (dodCalibTmr - (hr * 3600)) / 60;
            dodCalibTmrBox.Text = hr.ToString().PadLeft(2, '0') + ":" + min.ToString().PadLeft(2, '0');
            // The stored byte is twice the shown value, and integer division drops the half, so
            // raw 199 shows 99.
            realRelativeCapacityBox.Text = (ParseDataInt(configurationBuffer, RealRelCapac, 1) / 2).ToString();
            // Float division keeps the half, so raw 199 shows "99.5".
            defaultSOC_Box.Text = ((float)ParseDataInt(configurationBuffer, DfltSOC, 1) / 2).ToString("F1");

            balDeltaVtgBox.Text = ScaleConvertFormatIntToStr(ParseDataInt(configurationBuffer, "71", 1), -1);
            loadCurOfstBox.Text = ParseDataSignValueStr(configurationBuffer, LodSnsrOfst2, 2);
            sourceCurOfstBox.Text = ParseDataSignValueStr(configurationBuffer, SrcSnsrOfst2, 2);
            avgTimeConstBox.Text = ParseDataStr(configurationBuffer, AvgTimeConst, 1);
            loadCurrMsgOfstBox.Text = ParseDataStr(configurationBuffer, CanLodCuOfs2, 2);
            loadCurrMsgUnitsBox.Text = ParseDataStr(configurationBuffer, CanLodCuUni2, 2);
            sourceCurrMsgOfstBox.Text = ParseDataStr(configurationBuffer, CanSrcCuOfs2, 2);
            sourceCurrMsgUnitsBox.Text = ParseDataStr(configurationBuffer, CanSrcCuUni2, 2);
            capacityNomBox.Text = ParseDataStr(configurationBuffer, CapacityNom2, 2);
            capacityNomBox2.Text = ParseDataStr(configurationBuffer, CapacityNom2, 2);
            chargedPtSOCBox.Text = ParseDataStr(configurationBuffer, ChargedPtSOC, 1);
            dischargedPtSOCBox.Text = ParseDataStr(configurationBuffer, DischargedPtSOC, 1);
            loadCurGainBox.Text = ParseDataStr(configurationBuffer, LodSnsrGain, 1);
            minCurrForSocBox.Text = ParseDataStr(configurationBuffer, MinSocCur, 1);
            chgHighPackVtgBox.Text = ParseDataStr(configurationBuffer, "4E", 2);
            dchLowPackVtgBox.Text = ParseDataStr(configurationBuffer, PackVtgLow2, 2);
            chgMaxPackVtgBox.Text = ParseDataStr(configurationBuffer, PackVtgMax2, 2);
            dchMinPackVtgBox.Text = ParseDataStr(configurationBuffer, PackVtgMin2, 2);
            preChgCurrThreshBox.Text = ParseDataStr(configurationBuffer, PreChgThrsh, 1);
            reportRateBox.Text = ParseDataStr(configurationBuffer, ReportRate, 1);
            sohMinBox.Text = ParseDataStr(configurationBuffer, SohMin, 1);
            sourceCurGainBox.Text = ParseDataStr(configurationBuffer, SrcSnsrGain, 1);
            // Each slider value is capped at the slider's Maximum, and the temperature corner is
            // also floored at its Minimum, because setting a TrackBar Value outside its range
            // throws ArgumentOutOfRangeException.
            resVsSocSlopeSlider.Value = Math.Min(resVsSocSlopeSlider.Maximum, ParseDataInt(configurationBuffer, ResVsSocSlope, 1));
            resVsSocCornerSlider.Value = Math.Min(resVsSocCornerSlider.Maximum, ParseDataInt(configurationBuffer, ResVsSocCorner, 1) / 2);
            resVsSocDltResSlider.Value = Math.Min(resVsSocDltResSlider.Maximum, ParseDataInt(configurationBuffer, ResVsSocDltRes, 1));
            resVsTempSlopeSlider.Value = Math.Min(resVsTempSlopeSlider.Maximum, ParseDataInt(configurationBuffer, ResVsTempSlope, 1));
            resVsTempCornerSlider.Value = Math.Min(resVsTempCornerSlider.Maximum, Math.Max(resVsTempCornerSlider.Minimum, ParseDataInt(configurationBuffer, ResVsTempCorner, 1) - TemperatureOffset));
            resVsTempDltResSlider.Value = Math.Min(resVsTempDltResSlider.Maximum, ParseDataInt(configurationBuffer, ResVsTempDltRes, 1));

            int tmpInt;
            // The stored slope is doubled before display, while the corner value is used unscaled.
            int ocvCoeffSlopeSliderValue = Math.Min(ocvCoeffSlopeSlider.Maximum, 2 * ParseDataInt(configurationBuffer, OcvCoeffSlope, 1));
            ocvCoeffSlopeSlider.Value = ocvCoeffSlopeSliderValue;
            ocvCoeffSlopeBox.Text = ocvCoeffSlopeSliderValue.ToString();
            tmpInt = Math.Min(ocvCoeffCornerSlider.Maximum, ParseDataInt(configurationBuffer, OcvCoeffCorner, 1));
            ocvCoeffCornerSlider.Value = tmpInt;
            ocvCoeffCornerBox.Text = tmpInt.ToString();
            // Raw 100 maps to 0 and each step adds 4, so raw 125 gives 100, before clamping to the
            // slider range.
            tmpInt = Math.Min(ocvCoeffFullSlider.Maximum, Math.Max(ocvCoeffFullSlider.Minimum, ParseDataInt(configurationBuffer, OcvCoeffFull, 1) * 4 - 400));
            ocvCoeffFullSlider.Value = tmpInt;
            ocvCoeffFullBox.Text = tmpInt.ToString();
            // These text boxes are set from the sliders after clamping, so they show the clamped
            // value, not the stored one.
            resVsSocSlopeBox.Text = resVsSocSlopeSlider.Value.ToString();
            resVsSocCornerBox.Text = resVsSocCornerSlider.Value.ToString();
            resVsSocDltResBox.Text = resVsSocDltResSlider.Value.ToString();
            resVsTempSlopeBox.Text = resVsTempSlopeSlider.Value.ToString();
            resVsTempCornerBox.Text = resVsTempCornerSlider.Value.ToString();
            resVsTempDltResBox.Text = resVsTempDltResSlider.Value.ToString();
            balMaxTempBox.Text = ParseDataTempStr(configurationBuffer, BalMaxTemper);
            chgHighTempBox.Text = ParseDataTempStr(configurationBuffer, ChgTmpHi);
            chgLowTempBox.Text = ParseDataTempStr(configurationBuffer, ChgTmpLow);
            chgMaxTempBox.Text = ParseDataTempStr(configurationBuffer, ChgTmpMax);
            chgMinTempBox.Text = ParseDataTempStr(configurationBuffer, "72");
            dchHighTempBox.Text = ParseDataTempStr(configurationBuffer, DchTmpHi);
            dchLowTempBox.Text = ParseDataTempStr(configurationBuffer, DchTmpLow);
            dchMaxTempBox.Text = ParseDataTempStr(configurationBuffer, DchTmpMax);
            dchMinTempBox.Text = ParseDataTempStr(configurationBuffer, DchTmpMin);
            fanMaxTempBox.Text = ParseDataTempStr(configurationBuffer, FanMaxPwmT);
            fanOnTempBox.Text = ParseDataTempStr(configurationBuffer, FanOnTemp);

            overTemperBox.Text = ParseDataTempStr(configurationBuffer, OverTemper);
            // The same stored byte sets red to 255 minus the value and green to the value, so 0
            // gives pure red and 255 gives pure green.
            socMeterBarPnl.BackColor = Color.FromArgb(255 - ParseDataInt(configurationBuffer, DodCalibTmr, 1), ParseDataInt(configurationBuffer, DodCalibTmr, 1), 0);
            // RealRelCapac holds twice the percentage, so dividing by 200 applies the percentage
            // to the nominal capacity. For example, nominal 100 and raw 180 give 90; the
            // multiplication runs first, in integer math.
            actualCapacityBox.Text = (ParseDataInt(configurationBuffer, CapacityNom2, 2) * ParseDataInt(configurationBuffer, RealRelCapac, 1) / 200).ToString();
            hvfeRxTimeOutBox.Text = ScaleConvertFormatIntToStr(ParseDataInt(configurationBuffer, HvfeCmdTimeOutT, 1), 1);

            // Each pair of menu items is kept complementary, with the second item derived from the
            // bit-backed one.
            cellNumberStartFrom0MenuItem.Checked = !cellNumberStartFrom1MenuItem.Checked;
            cellNumberStartFromMostPositiveMenuItem.Checked = !cellNumberStartFromMostNegativeMenuItem.Checked;

            chgContCurrBox.Text = chgContCurr2.ToString();
            chgPeakCurrBox.Text = chgPeakCurr2.ToString();
            dchContCurrBox.Text = dchContCurr2.ToString();
            dchPeakCurrBox.Text = dchPeakCurr2.ToString();

            // This runs only after the continuous and peak current fields above have been
            // refreshed.
            SetCurMeterRange();

            int cellConfigInfo;
            int totalCellsConfigd = 0;
            // The first 16 bytes (32 hex characters) of configurationBuffer are per-bank cell
            // counts. Each count goes into its numbered text box and into the total.
            for (int i = 0; i < 16; i++)
            {
                cellConfigInfo = Convert.ToInt32(configurationBuffer.Substring(i * 2, 2), 16);
                totalCellsConfigd += cellConfigInfo;
                GetTextBox("tbBankCells" + i.ToString() + "Box").Text = cellConfigInfo.ToString();
            }
            totalCellBoardsConfigdBox.Text = totalCellsConfigd.ToString();

            TextBox tbox;
            // Each custom message table is read from consecutive bytes starting at its own hex
            // offset. Post-increment makes item i read base plus i, and doubling the byte offset
            // gives the character index in the hex string.
            int custMsgRef = Convert.ToInt16(CanCstMsItm8, 16);
            int custMsgMul = Convert.ToInt16("18", 16);
            int custMsgDiv = Convert.ToInt16("20", 16);
            int custMsgOfsH = Convert.ToInt16("28", 16);
            int custMsgOfsL = Convert.ToInt16(CanCstMsOfL8, 16);

            for (int i = 0; i < 8; i++)
            {
                tmpInt = ParseDataIntInt(configurationBuffer, 2 * custMsgRef++, 1);
                tbox = GetTextBox("custMsgItem" + i + "Box");
                tbox.Text = tmpInt.ToString();

                tmpInt = ParseDataIntInt(configurationBuffer, 2 * custMsgMul++, 1);
                tbox = GetTextBox("custMsgMul" + i + "Box");
                tbox.Text = tmpInt.ToString();

                tmpInt = ParseDataIntInt(configurationBuffer, 2 * custMsgDiv++, 1);
                tbox = GetTextBox("custMsgDiv" + i + "Box");
                tbox.Text = tmpInt.ToString();

                // The offset is built from a high-byte table and a low-byte table: 256 times high
                // plus low, so high 1 and low 44 give 300.
                tmpInt = 256 * ParseDataIntInt(configurationBuffer, 2 * custMsgOfsH++, 1);
                tmpInt += ParseDataIntInt(configurationBuffer, 2 * custMsgOfsL++, 1);
                tbox = GetTextBox("custMsgOfst" + i + "Box");
                tbox.Text = tmpInt.ToString();
            }
        }

        /// <summary>
        /// Light status LED
        /// </summary>
        /// <param name="ledLabel">Name of label to be programmatically lit</param>
        /// <param name="flagByte">The status byte to check for e.g. "17"</param>
        /// <param name="bitNo">Bit number e.g. 5</param>
        /// <param name="reverseLit">If true, light LED if bit not present</param>
        private void LightLED(Label ledLabel, string flagByte, int bitNo, bool reverseLit)
        {
            // XOR with reverseLit inverts the bit when it is true, so a clear bit then lights the
            // LED in the OK colour.
            bool bitSet = reverseLit ^ ParseDataBool(variablesBuffer, flagByte, bitNo);
            ledLabel.BackColor = bitSet ? OkBackColor : NoneBackColor;
        }

    }
}
