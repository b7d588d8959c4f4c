/*
 * A Windows Forms window for a battery management unit, reached over a serial port. It holds text
 * tables for fault, limit and balancing causes, chemistry presets and meter and plot state. The
 * constructor must run InitializeComponent, InitializeApp and then GetAppPreferences, because the
 * preferences step writes to controls and to the serial port that the two earlier steps create.
 * Data from the unit is kept as hex text, and the ParseData and StuffData helpers read and write
 * fields in it by byte, nybble or bit. Each byte is two characters, and most helpers take the byte
 * position as a hex string.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.IO.Ports;
using System.Collections.Generic;

namespace Fenreza {
    public partial class LithiumateProGUI : Form {

        /// <summary>
        /// Five messages, in order, giving why balancing is off; the wording is shown as is.
        /// </summary>
        private string[] TxtBalCauseList = new string[] {

            "Off: cell board too hot",
            
            "Off: all within delta bal vtg",

                    "Off: all below min bal vtg",
                    
                    "Off: 4 min. cool down period",

                    "Off: not powered by AC line"
                } ;

        /// <summary>
        /// Filled in InitializeApp. Each key is a text box name, and each value holds one string
        /// per chemistry, in the order of ChemistryTypes.
        /// </summary>
        Dictionary<string, string[]> chemPresets = new Dictionary<string, string[]>();

        //--------------------------
        //  global app variables
        //--------------------------

        private string[] ChemistryTypes = new string[] { "Standard", "ThunderSky", "LiFePO4" };

        /// <summary>
        /// The reverse table undoes the forward one: CanRateConvTbl[i] used as an index into
        /// CanRateRevConvTbl gives back i (3→0, 1→1, 0→2, 15→3). Any other raw value from 0 to 15
        /// maps back to index 2.
        /// </summary>
        private int[] CanRateConvTbl = new int[] { 3, 1, 0, 15 };
        private int[] CanRateRevConvTbl = new int[] { 2, 1, 2, 0, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 3 };

        /// <summary>
        /// InitializeApp creates serialComPort, and GetAppPreferences then sets its PortName, so
        /// these two calls cannot swap.
        /// </summary>
        public LithiumateProGUI() {
            InitializeComponent();
            InitializeApp();
            GetAppPreferences();
        }

        /// <summary>
        /// Reload rereads the stored settings before any are copied to the controls. The menu and
        /// check items must be set before SetTripMeterRange and SetCurMeterRange run, since those
        /// read the selected menu text and middleMeterPowerMenuItem.Checked.
        /// </summary>
        private void GetAppPreferences() {
            savedSettings.Reload();

            tabCtrlMain.SelectedIndex = savedSettings.SelectedMainTab;
            tabCtrlMonitor.SelectedIndex = savedSettings.SelectedMonitorTab;
            tabCtrlConfig.SelectedIndex = savedSettings.SelectedConfigTab;
            tabCtrlTest.SelectedIndex = savedSettings.SelectedTestTab;
            // SerialPort rejects an empty PortName by throwing, so an empty saved name is replaced
            // by NoneStr first.
            if (savedSettings.PortName == "") {
                savedSettings.PortName = NoneStr;
            }

            serialComPort.PortName = savedSettings.PortName;
            SelectMenuText(sourceCurrentMeterMenuItem, savedSettings.SourceCurrentMeterRange);
            SelectMenuText(loadCurrentMeterMenuItem, savedSettings.LoadCurrentMeterRange);
            SelectMenuText(tripMeterMenuItem, savedSettings.TripMeterRange);
            SelectMenuText(tripMeterModesMenuItem, savedSettings.TripMeterMode);
            tripEnergy = savedSettings.TripEnergy;
            sortedHistogramMenuItem.Checked = savedSettings.SortHistogramChBx;
            showPeakValuesMenuItem.Checked = savedSettings.ShowPeakValues;
            temperCellBoardsMenuItem.Checked = savedSettings.ShowCellBoardTemperature;
            // One saved bool drives both items of each pair, so exactly one item in the pair is
            // checked.
            temperCellsMenuItem.Checked = !savedSettings.ShowCellBoardTemperature;
            middleMeterCurrentMenuItem.Checked = !savedSettings.MiddleMeterPower;
            middleMeterPowerMenuItem.Checked = savedSettings.MiddleMeterPower;

            SetTripMeterRange();
            SetCurMeterRange();

            captureRateBox.Text = savedSettings.CaptureRate;

        }        
                
        /// <summary>
        /// Five isolation test state names, in order.
        /// </summary>
        private string[] IsolationStates = new string[] { "Idle", "B+ gnd", "Test+", "B- gnd", "Test-" };
        
        /// <summary>
        /// Fault cause texts, listed in a fixed order; their position in the array is their only
        /// key.
        /// </summary>
        private string[] FaultCausesStr = new string[] {
            "Driving off while plugged in",
            "Interlock is tripped",
            "Communication fault with a bank or cell",
            "Charge overcurrent",
            "Discharge overcurrent",
            "Over temperature",
            "Cell under voltage",
            "Cell over voltage",
            "No battery voltage",
            "High voltage B- leak to chassis",
            "High voltage B+ leak to chassis",
            "Contactor K1 shorted",
            "Contactor K2 is shorted",
            "Contactor K3 shorted",
            "No precharge",
            "Open K2",
            "Excessive precharge time",
            "EEPROM stack overflow",
            "Loss of CAN from HVFE"   } ;

        /// <summary>
        /// This starting value is replaced in InitializeApp by ScanForBms or BmsDisconnected.
        /// NoNewCommState in nextCommToBmsState means no state change is pending.
        /// </summary>
        private CommToBmsState commToBmsState = CommToBmsState.GetConst;
        private CommToBmsState nextCommToBmsState = CommToBmsState.NoNewCommState;

        enum GraphParameter {
            CellVtgGraph, CellTempGraph, CellResGraph, PckVtgGraph, PckCurGraph, LoadsGraph, SocGraph };
        /// <summary>
        /// Starts as the cell voltage graph, matching the ChangeGraphParameter call made in
        /// InitializeApp.
        /// </summary>
        private GraphParameter graphParameter = GraphParameter.CellVtgGraph;

        /// <summary>
        /// Only the three cell graphs have a character here. Using the indexer with any other
        /// GraphParameter value throws KeyNotFoundException.
        /// </summary>
        private Dictionary<GraphParameter, char> GetGraphDataChars = new Dictionary<GraphParameter, char>() {
            { GraphParameter.CellVtgGraph, GetVtgsChar },
            { GraphParameter.CellTempGraph, GetTempChar },
            { GraphParameter.CellResGraph, GetResChar } };

        /// <summary>
        /// Entry 0 is empty, so index 0 shows no limit cause and the real causes start at 1.
        /// </summary>
        private string[] TxtLimitCauseList = new string[] { "",
            "Pack voltage too low",
            "Pack voltage too high",
            "Cell voltage too low",
            "Cell voltage too high",
            "Charg. temp. too high",
            "Charg. temp. too low",
            "Disch. temp. too high",
            "Disch. temp. too low",
            "Charg. current peak",
            "Disch. current peak",
            "Power up delay",
            "Fault",
            "Contactors are off"
        };

        /// <summary>
        /// Both arrays hold seven entries.
        /// </summary>
        private int[] CurrSnsrSize = new int[] { 5, 20, 50, 100, 200, 400, 600 };
        private int[] CurrSnsrGain = new int[] { 5, 10, 12, 25, 50, 100, 150 } ;

        /// <summary>
        /// Two separate 100-byte arrays for settings data.
        /// </summary>
        private byte[] settingsCopy = new byte[100];
        private byte[] settingsBackUp = new byte[100];

        //------------------------------------
        //  BMS variables                     
        //------------------------------------

        private int vCellMax = 0;
        private int vCellHigh = 0;
        private int vCellLow = 0;
        private int vCellMin = 0;
        private int noOfSeriesCells = 0;
        private int chgTempMax = 0;
        private int chgTempHigh = 0;
        private int chgTempLow = 0;
        private int chgTempMin = 0;
        private int dchTempMax = 0;
        private int dchTempHigh = 0;
        private int dchTempLow = 0;
        private int dchTempMin = 0;


        private int dchPeakCurr2 = 0;
        private int dchContCurr2 = 0;
        private int chgContCurr2 = 0;
        private int chgPeakCurr2 = 0;

        //--------------------------------------------
        //  terminal and monitor capture variables        
        //--------------------------------------------

        private string captureFilePath = "";
        private int captureScaler = 0;
        private string monitCellCaptureData = "";

        private int capturePointNo = 0;

        /// <summary>
        /// Starts as BlankSerialNumber until a number is read.
        /// </summary>
        private string serialNumber = BlankSerialNumber;
        private int rxMsgTimeOutTmr = 0;

        private bool bmsTestsFailed = false;
        private bool testTabAutoSelected = false;

        private string terminalScreenBuff = "";

        private float tripEnergy = 0;

        private int plotClock = 0;

        //--------------------------------------
        //  communication temp variables   
        //--------------------------------------
        private string rxBuffer = "";
        private string serialNumberBuffer = "FFFF";
        private string configurationBuffer = "";
        private string variablesBuffer = "";

        /// <summary>
        /// Up to 5000 upgrade blocks held as strings. upgradeBlockNo and noOfUpgradeBlocks give the
        /// current block and the count.
        /// </summary>
        private string[] upgradeBuffer = new string[5000];
        private int upgradeBlockNo = 0;
        private int noOfUpgradeBlocks = 0;

        //--------------------------------------
        //  monitor plot variables   
        //--------------------------------------

        private TextBox forcedValBox = null;
        private Color plotCellVtgColor = Color.Black;
        private Color plotCellTempColor = Color.Black;
        private Color plotCellResColor = Color.Black;
        private Color plotPckVtgColor = Color.Black;
        private Color plotPckCurColor = Color.Black;
        private Color plotSocColor = Color.Black;
        private Color plotLoadsColor = Color.Black;

        //  previous plot values (for plot line drawing)
        private int prevMinCellVtgPt = 0;
        private int prevAvgCellVtgPt = 0;
        private int prevMaxCellVtgPt = 0;
        private int prevSocPt = 0;
        private int prevLoadsPt = 0;
        private int prevMinCellResPt = 0;
        private int prevAvgCellResPt = 0;
        private int prevMaxCellResPt = 0;
        private int prevMinCellTempPt = 0;
        private int prevAvgCellTempPt = 0;
        private int prevMaxCellTempPt = 0;
        private int prevPckVtgPt = 0;
        private int prevPckCurPt = 0;

        //--------------------------------------
        //  monitor peak detect variables   
        //--------------------------------------
        private int peakMinCellVtg = 255;
        private int peakMaxCellVtg = 0;
        private string peakMinCellVtgNo = "";
        private string peakMaxCellVtgNo = "";
        private int peakMinTemper = 255;
        private int peakMaxTemper = -127;
        private string peakMinTemperNo = "";
        private string peakMaxTemperNo = "";
        private int peakMaxDchCurr = 0;
        private int peakMinPackVtg = 999;
        private int peakMinSOC = 100;

        //--------------------------
        //  misc variables
        //--------------------------

        private List<Panel> barArray = new List<Panel>();
        
        private bool loadPower = false;
        private bool sourcePower = false;
        private bool prevLoadPower = false;

        private int tickNo = 0;

        /// <summary>
        /// The shared default settings object. GetAppPreferences reads it and updates PortName in
        /// it.
        /// </summary>
        private Properties.Settings savedSettings = Properties.Settings.Default;

        private string cellValues = "";

        private bool canMode = false;
        private bool bmsFound = false;
        private bool swrRevLevel205 = false;
        private bool swrRevLevel218 = false;
        private bool swrRevLevel220 = false;
        private bool swrRevLevel226 = false;

        private System.ComponentModel.IContainer components = null;

        //------------------------
        //  Program flow
        //------------------------

        private void InitializeApp() {

            // A thread's Name can be set only once, so a second assignment on the same thread
            // throws InvalidOperationException.
            Thread.CurrentThread.Name = "MainThread";

            // analog meter setup
            socAnalogMeter.SetUnits("SOC %");
            voltAnalogMeter.SetUnits("Volt");
            socAnalogMeter.SetRange(0, 100);
            voltAnalogMeter.SetRange(0, 1000);

            forceBtnsPnl.Visible = false;

            // The plot bitmap is 4 pixels narrower and shorter than its picture box.
            plotImg = new Bitmap(plotPixBox.Width - 4, plotPixBox.Height - 4);
            // Each plot line takes its color from its graph button's text color, so a line always
            // matches its button.
            plotCellVtgColor = cellVtgGraphBtn.ForeColor;
            plotCellTempColor = cellTempGraphBtn.ForeColor;
            plotCellResColor = cellResGraphBtn.ForeColor;
            plotPckVtgColor = pckVtgGraphBtn.ForeColor;
            plotPckCurColor = pckCurGraphBtn.ForeColor;
            plotSocColor = socGraphBtn.ForeColor;
            plotLoadsColor = loadsGraphBtn.ForeColor;

            // Sets the starting graph with a unit text, a number format and a range. The same
            // pattern is used for the current graph in SetCurMeterRange.
            ChangeGraphParameter("V", "F2", 2, MaxReportedCellVtg);

            //                                  std     ts      lfp
            chemPresets.Add("vCellUVBox", new String[] { "2.8", "2.3", "2.3" });
            chemPresets.Add("vCellMinBox", new String[] { "3.0", "2.5", "2.5" });
            chemPresets.Add("vCellLowBox", new String[] { "3.4", "2.9", "2.9" });
            chemPresets.Add("vCellHighBox", new String[] { "3.8", "3.4", "3.4" });
            chemPresets.Add("vCellMaxBox", new String[] { "4.2", "3.8", "3.6" });
            chemPresets.Add("vCellOVBox", new String[] { "4.3", "4.0", "3.8" });
            chemPresets.Add("balMinVtgBox", new String[] { "4.0", "3.4", "3.4" });

            chemPresets.Add("chgMinTempBox", new String[] { "0", "0", "0" });
            chemPresets.Add("chgLowTempBox", new String[] { "5", "5", "5" });
            chemPresets.Add("chgHighTempBox", new String[] { "40", "45", "45" });
            chemPresets.Add("chgMaxTempBox", new String[] { "50", "60", "60" });

            chemPresets.Add("dchMinTempBox", new String[] { "-10", "-45", "-30" });
            chemPresets.Add("dchLowTempBox", new String[] { "0", "-10", "0" });
            chemPresets.Add("dchHighTempBox", new String[] { "40", "45", "45" });
            chemPresets.Add("dchMaxTempBox", new String[] { "50", "60", "60" });

            chemPresets.Add("overTemperBox", new String[] { "55", "65", "70" });

            chemPresets.Add("capCalcMinClVtgBox", new String[] { "3.0", "2.5", "2.5" });
            chemPresets.Add("emptyPtVtgBox", new String[] { "3.0", "2.5", "2.5" });
            chemPresets.Add("dischargedPtVtgBox", new String[] { "3.4", "3.1", "3.1" });
            chemPresets.Add("dischargedPtSOCBox", new String[] { "5", "5", "5" });
            chemPresets.Add("chargedPtVtgBox", new String[] { "4.0", "3.4", "3.4" });
            chemPresets.Add("chargedPtSOCBox", new String[] { "90", "98", "98" });
            chemPresets.Add("fullPtVtgBox", new String[] { "4.1", "3.6", "3.6" });

            // 8 data bits, no parity, one stop bit. DfltPortName is used only until
            // GetAppPreferences applies the saved port.
            serialComPort = new SerialPort(DfltPortName,
                                           LithiumateBaudRate,
                                           Parity.None,
                                           8,
                                           StopBits.One);
            // Stops the garbage collector from running the port object's finalizer.
            GC.SuppressFinalize(serialComPort);

            // The starting state comes from the saved port. GetAppPreferences runs after this and
            // turns an empty PortName into NoneStr, so an empty name is taken as NoneStr here too.
            commToBmsState = ((savedSettings.PortName == NoneStr || savedSettings.PortName == "") ? 
                CommToBmsState.ScanForBms : CommToBmsState.BmsDisconnected);

            // SerialPort raises DataReceived on a worker thread, not the UI thread, so
            // RxDataFromCommPort runs off the UI thread.
            serialComPort.DataReceived += new SerialDataReceivedEventHandler(RxDataFromCommPort);

            // Each text box is bound to its slider's Value, so it shows the slider position. The
            // binding is two-way by default, so a typed value goes back to the slider when the box
            // validates.
            resVsSocDltResBox.DataBindings.Add("Text", resVsSocDltResSlider, "Value");
            resVsSocCornerBox.DataBindings.Add("Text", resVsSocCornerSlider, "Value");
            resVsSocSlopeBox.DataBindings.Add("Text", resVsSocSlopeSlider, "Value");
            resVsTempSlopeBox.DataBindings.Add("Text", resVsTempSlopeSlider, "Value");
            resVsTempCornerBox.DataBindings.Add("Text", resVsTempCornerSlider, "Value");
            resVsTempDltResBox.DataBindings.Add("Text", resVsTempDltResSlider, "Value");

            ocvCoeffFullBox.DataBindings.Add("Text", ocvCoeffFullSlider, "Value");
            ocvCoeffCornerBox.DataBindings.Add("Text", ocvCoeffCornerSlider, "Value");
            ocvCoeffSlopeBox.DataBindings.Add("Text", ocvCoeffSlopeSlider, "Value");
        }

        //------------------------------
        //  Form event handlers
        //------------------------------

        private void LithiumateProGUI_Load(object sender, EventArgs e) {

        }

        /// <summary>
        /// Only requests GetConst through nextCommToBmsState. commToBmsState itself is not changed
        /// here.
        /// </summary>
        public void StopUpgrade() {
            nextCommToBmsState = CommToBmsState.GetConst;
        }


        //  position in bytes (2 chars), not chars
        private string ParseDataHexStr(string buffStr, string dataPosition, int noOfBytes) {
            // dataPosition is a hex byte offset doubled into a character index. For example, "0A"
            // with 2 bytes gives Substring(20, 4). A buffer too short for the field returns
            // "0000". Text that is not hex in dataPosition throws here.
            int dataPosit = 2 * Convert.ToInt16(dataPosition, 16);
            int noOfChars = 2 * noOfBytes;
            if (buffStr.Length >= dataPosit + noOfChars) {
                return buffStr.Substring(dataPosit, noOfChars);
            } else {
                return "0000";
            }
        }

        //  position in bytes (2 chars), not chars
        private string ParseDataBin(string buffStr, string dataPosition, int noOfBytes) {
            // The padding width is 2^noOfBytes×4 bits. For example, 1 byte of 0x05 gives
            // "00000101", and 2 bytes pad to 16 digits.
            int reqSize = (int)Math.Pow(2, noOfBytes) * 4;
            return Convert.ToString(ParseDataInt(buffStr, dataPosition, noOfBytes), 2).PadLeft(reqSize, '0');
        }

        //  position in bytes (2 chars), not chars
        private int ParseDataInt(string buffStr, string dataPosition, int noOfBytes) {
            // Any failure, including bad hex, gives 0. A short buffer also reads as 0, so 0 cannot
            // be told apart from missing data.
            try {
                return Convert.ToInt32(ParseDataHexStr(buffStr, dataPosition, noOfBytes), 16);
            } catch (Exception) {
                return 0;
            }
        }

        //  int, not string!
        private int ParseDataIntInt(string buffStr, int dataPosition, int noOfBytes) {
            try {
                // dataPosition is used directly as a character index, with no doubling.
                // Convert.ToInt16 reads the hex as signed 16-bit, so "FFFF" gives -1 and "FF"
                // gives 255. More than four digits overflow, and the catch turns that into 0.
                return Convert.ToInt16(buffStr.Substring(dataPosition, 2 * noOfBytes), 16);
            } catch (Exception) {
                return 0;
            }
        }

        //  int, not string!
        //  position in nybbles (1 char), not bytes!
        private int ParseDataIntNybble(string buffStr, string dataPosition, bool highNybble) {
            try {
                // The position is a byte position, read through ParseDataHexStr. highNybble then
                // picks the first or second hex digit of that byte, so "A5" gives 10 (high) or 5
                // (low).
                string byteStr = ParseDataHexStr(buffStr, dataPosition, 1);
                byteStr = byteStr.Substring(highNybble ? 0 : 1, 1);
                return Convert.ToInt32(byteStr, 16);
            } catch (Exception) {
                return 0;
            }
        }

        // position in bytes, not chars!
        private bool ParseDataBool(string buffStr, string dataPosition, int bitNo) {
            // Bit 0 is the lowest bit. A byte of 0x04 with bitNo 2 gives true.
            int theData = ParseDataInt(buffStr, dataPosition, 1);
            return !((theData & (1 << bitNo)) == 0);
        }

        /// <summary>
        /// Same bit test as ParseDataBool, but on a byte already read.
        /// </summary>
        private bool ParseDataBoolInt(int dataByte, int bitNo) {
            return !((dataByte & (1 << bitNo)) == 0);
        }

        //  position in bytes
        private string ParseDataSignValueStr(string buffStr, string dataPosition, int noOfBytes) {
            // Two's complement. One byte of 200 gives -56, and two bytes of 65535 give -1. Any
            // noOfBytes other than 1 uses the 16-bit rule.
            int theData = ParseDataInt(buffStr, dataPosition, noOfBytes);
            if (noOfBytes == 1) {
                if (theData > 127) theData -= 256;
            } else {
                if (theData > 32767) theData -= 65536;
            }
            return theData.ToString();
        }

        //  position in bytes
        private string ParseDataStr(string buffStr, string dataPosition, int noOfBytes) {
            // Unsigned decimal text, with no sign handling.
            return ParseDataInt(buffStr, dataPosition, noOfBytes).ToString();
        }

        //  position in nybbles
        private string ParseDataStrNybble(string buffStr, string dataPosition, bool highNybble) {
            return ParseDataIntNybble(buffStr, dataPosition, highNybble).ToString();
        }

        //  position in bytes
        private string ParseDataCellVtgStr(string buffStr, string dataPosition) {
            // The byte is an offset from 2.00 V in 10 mV steps, so 150 shows as "3.50" and the
            // range is 2.00 to 4.55.
            return FormatIntCellVoltage(ParseDataInt(buffStr, dataPosition, 1));
        }

        //  position in bytes
        private string ParseDataTempStr(string buffStr, string dataPosition) {
            // The byte is read as unsigned and then reduced by TemperatureOffset, so the range that
            // can be shown depends on that constant. StuffDataTempStr adds the same constant back,
            // and the two must change together.
            return (ParseDataInt(buffStr, dataPosition, 1) - TemperatureOffset).ToString();
        }

        //  position in bytes
        private int ParseDataCurInt(string buffStr, string dataPosition) {
            int theData = ParseDataInt(buffStr, dataPosition, 2);
            // Values above 32767 are made negative, as in ParseDataSignValueStr, so a raw 0x8000
            // is -32768.
            if (theData > 32767) {
                theData -= 65536;
            }
            return theData;
        }

        //  position in bytes
        private string ParseDataCurStr(string buffStr, string dataPosition, string formatStr) {
            int theData = ParseDataCurInt(buffStr, dataPosition);
            // The value is in tenths of an amp. A raw 0xFFF6 is -10, which shows as -1.0 with
            // format "F1".
            return (theData / 10f).ToString(formatStr);
        }

        //  decDigits = 0 -> no decimal digits
        private string ScaleConvertFormatIntToStr(int theValue, int decDigits) {
            // With decDigits 0 the format is empty and general formatting is used. 1234 with 2
            // digits gives "12.34".
            string formatStr = decDigits > 0 ? "F" + decDigits.ToString() : "";
            return (theValue / (float)Math.Pow(10, decDigits)).ToString(formatStr);
        }

        private string FormatIntCellVoltage(int theValue) {
            // The inverse of FormatStrCellVoltage: a stored 165 gives "3.65".
            return (2.0f + (theValue) / 100f).ToString("F2");
        }

        private string FormatAnlgOutVoltage(int theValue, int theRange, bool invertedDir) {
            // Maps theValue into 0 to 5 V. 25 of 100 gives "1.25", or "3.75" when inverted. A zero
            // theRange gives a float infinity or NaN text, not an exception.
            float relatedValue = theValue / (float)theRange;
            if (invertedDir) {
                relatedValue = (1 - relatedValue);
            }
            return (5 * relatedValue).ToString("F2");
        }

        private int ScaleConvertStrToInt(string strValue, float defaultVal, int decDigits) {
            // Text that does not parse uses defaultVal. "1.5" with 1 digit gives 15.
            // Convert.ToInt32 rounds halves to the even integer.
            if (!float.TryParse(strValue, out float theValue)) theValue = defaultVal;
            theValue *= (float)Math.Pow(10, decDigits);
            return Convert.ToInt32(theValue);
        }

        private int FormatStrCellVoltage(string cellVtg, float defaultVal) {
            // Stored as hundredths of a volt above 2.00 V, so "3.65" gives 365 - 200 = 165.
            if (!float.TryParse(cellVtg, out float cellVoltage)) cellVoltage = defaultVal;
            return Convert.ToInt16((cellVoltage * 100) - 200);
        }

        private int FormatStrCanID(string strValue) {
            int intValue = 0;
            // Reads hex text and keeps it only within 0 to 0x7FF, the standard 11-bit CAN
            // identifier range. Bad text, or "FFFF" (read as -1), gives 0.
            try { intValue = Convert.ToInt16(strValue, 16); } catch (Exception) { }
            if ((0 > intValue) | (intValue > 0x7FF)) {
                intValue = 0;
            }
            return intValue;
        }

        private string FormatIntCanID(int intValue) {
            // Upper-case hex padded to three digits, so 0x12 gives "012".
            return String.Format("{0:X}", intValue).PadLeft(3, '0');
        }

        private void StuffDataHexStrInt(ref string buffStr, string hexVal, int dataPosition, int noOfChars) {
            try {
                // dataPosition is a character index here. The code replaces noOfChars×2 characters
                // with hexVal, so noOfChars counts bytes. If the range runs past the end, the
                // exception is swallowed and buffStr is left unchanged.
                buffStr = buffStr.Substring(0, dataPosition) +
                          hexVal +
                          buffStr.Substring(dataPosition + (noOfChars * 2));
            } catch (Exception) { }
        }

        // position in bytes
        private void StuffDataHexStr(ref string buffStr, string hexVal, string dataPosition, int noOfChars) {
            // Turns the hex byte offset into a character index, the same way ParseDataHexStr does.
            int dataPosit = 2 * Convert.ToInt16(dataPosition, 16);
            StuffDataHexStrInt(ref buffStr, hexVal, dataPosit, noOfChars);
        }

        // position in bytes, not chars!
        private void StuffDataInt(ref string buffStr, int intVal, string dataPosition, int noOfChars) {
            // Math.Min caps the value at the largest the bytes hold (255 or 65535), and the
            // Substring below keeps only the low 2*noOfChars hex digits. A negative value prints
            // as eight hex digits, and its low byte is what remains, so -1 is written as "FF".
            int maxVal = (noOfChars == 1) ? 255 : 65535;
            string formattedHex = String.Format("{0:X}", Math.Min(intVal, maxVal)).PadLeft(2 * noOfChars, '0');
            formattedHex = formattedHex.Substring(formattedHex.Length - 2 * noOfChars, 2 * noOfChars);
            StuffDataHexStr(ref buffStr, formattedHex, dataPosition, noOfChars);
        }

        private void StuffDataIntInt(ref string buffStr, int intVal, int dataPosition, int noOfChars) {
            // Same as StuffDataInt, but dataPosition is already a character index.
            int maxVal = (noOfChars == 1) ? 255 : 65535;
            string formattedHex = String.Format("{0:X}", Math.Min(intVal, maxVal)).PadLeft(2 * noOfChars, '0');
            formattedHex = formattedHex.Substring(formattedHex.Length - 2 * noOfChars, 2 * noOfChars);
            StuffDataHexStrInt(ref buffStr, formattedHex, dataPosition, noOfChars);
        }

        // position in nybbles, not bytes!
        private void StuffDataIntNybble(ref string buffStr, int intVal, string dataPosition, bool highNybble) {
            // The value is capped at 15 for one hex digit. The digit goes at character 2×byte,
            // plus one for the low nybble, so "0A" with the low nybble is character 21.
            string formattedHex = String.Format("{0:X}", Math.Min(intVal, 15));
            int dataPosit = 2 * Convert.ToInt16(dataPosition, 16) + (highNybble ? 0 : 1);
            try {
                buffStr = buffStr.Substring(0, dataPosit) + formattedHex + buffStr.Substring(dataPosit + 1);
            } catch (Exception) { }
        }

        // position in bytes, not chars!
        private void StuffDataBool(ref string buffStr, bool bitVal, string dataPosition, int bitNo) {
            int theData = ParseDataInt(buffStr, dataPosition, 1);
            // & binds tighter than |, so the bit is cleared and then set when bitVal is true. 0x0F
            // with bit 1 false gives 0x0D.
            theData = theData & ~(1 << bitNo) | (bitVal ? 1 << bitNo : 0);
            StuffDataInt(ref buffStr, theData, dataPosition, 1);
        }

        // position in bytes, not chars!
        private void StuffDataSignValueStr(ref string buffStr, string strVal, string dataPosition) {
            // Text that does not parse becomes 0. "-5" is written as "FB", and "200" becomes -56,
            // which writes the same byte "C8".
            if (!int.TryParse(strVal, out int theData)) theData = 0;
            if (theData > 127) theData -= 256;
            StuffDataInt(ref buffStr, theData, dataPosition, 1);
        }

        //  position in bytes, not chars
        private void StuffDataStr(ref string buffStr, string strVal, string dataPosition, int noOfChars) {
            // Text that does not parse writes 0.
            if (!int.TryParse(strVal, out int theData)) theData = 0;
            StuffDataInt(ref buffStr, theData, dataPosition, noOfChars);
        }

        //  position in bytes, not chars
        private void StuffDataCellVtgStr(ref string buffStr, string cellVtg, string dataPosition) {
            StuffDataInt(ref buffStr, FormatStrCellVoltage(cellVtg, 0), dataPosition, 1);
        }

        //  position in bytes, not chars
        private void StuffDataTempStr(ref string buffStr, string theTemper, string dataPosition) {
            if (!int.TryParse(theTemper, out int theRawByte)) theRawByte = 0;
            // This is the inverse of ParseDataTempStr: the same TemperatureOffset is added
            // before the value is written as one byte.
            StuffDataInt(ref buffStr, theRawByte + TemperatureOffset, dataPosition, 1);
        }

        private string ConvByteToHexASCII(int byteVal) {
            // Two-digit upper-case hex, so 5 gives "05".
            return String.Format("{0:X}", byteVal).PadLeft(2, '0');
        }



        //--------------------------
        //  GUI update routines
        //--------------------------

        private void SetCurMeterRange() {

            // The scale comes from the load range menu when loadPower is set, and otherwise from
            // the source range menu.
            ToolStripMenuItem curMeterMenuItem = loadPower 
                ? loadCurrentMeterMenuItem : sourceCurrentMeterMenuItem ;
            string meterRangeStr = GetSelectedMenuText(curMeterMenuItem);
            // The first word of the selected text is the full-scale value, such as 50 from text
            // beginning "50". A non-number falls back to 10.
            string scaleStr = meterRangeStr.Split(' ')[0];

            if (!int.TryParse(scaleStr, out int positMax)) positMax = 10;

            int negtMax = -positMax;
            // The scale is symmetric about zero. With 50 the eleven labels read -50, -40 … 50.
            float division = (positMax - negtMax)/10;
            for (int i=0; i<=10; i++) {
                float theVal = negtMax + i * division;
                // Labels pckCurLbl0 to pckCurLbl10 must all exist.
                Label ctrl = GetLabel("pckCurLbl" + i);
                ctrl.Text = theVal.ToString();
            }

            // Because the range is symmetric, the zero line sits at half the panel height; a
            // height of 200 puts it at 100.
            pckCurMeterZeroLinePnl.Top = (pnlCurrMeter.Height * positMax / (positMax-negtMax));

            string unit = "Amp";
            if (middleMeterPowerMenuItem.Checked) {
                // Power mode multiplies the range by the pack voltage label. short.Parse needs
                // that label to hold a whole number, or it throws.
                short lastPckVol = short.Parse(pckVtgLbl10.Text);
                negtMax *= lastPckVol;
                positMax *= lastPckVol;
                unit = "Watt";
            }

            middleAnalogMeter.SetUnits(unit);
            middleAnalogMeter.SetRange(negtMax, positMax);

            // The plot range changes only when the pack current graph is the one shown.
            if (graphParameter == GraphParameter.PckCurGraph) {
                ChangeGraphParameter(" A", "F0", negtMax, positMax);
            }
        }

        private void SetTripMeterRange() {
            // Uses the same first-word rule as SetCurMeterRange, with 10 as the default.
            string meterRangeStr = GetSelectedMenuText(tripMeterMenuItem);
            string scaleStr = meterRangeStr.Split(' ')[0];
            if (!int.TryParse(scaleStr, out int meterRange)) meterRange = 10;
            tripMeterDsply.SetRange(meterRange);
        }
    }
}
