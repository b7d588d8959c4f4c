/*
 * Holds only constants and the instance fields that the other parts of the partial main form
 * share; no method is defined here. The serial section gives the 9600-baud settings, the
 * one-character requests and the reply sizes. The position tables give each field's hex byte
 * offset in the variables and settings replies, so a table is only as right as the reply layout it
 * describes. The rest supplies texts, colours and graph geometry for the drawing and dialog code,
 * and the Intel HEX layout of an upgrade file.
 */
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;

namespace Fenreza {
    /// <summary>
    /// Constants of the main form: the texts it shows, its colours, the serial protocol, and the
    /// places of the fields in the buffers the BMS sends. Buffers are hex text, two characters a
    /// byte, and a position is the hex byte offset of a field ("1A").
    /// </summary>
    public partial class LithiumateProGUI {

        //--------------------------
        //  serial link and protocol
        //--------------------------

        internal const string NoneStr = "None";
        private const string DfltPortName = "COM1";
        private const int LithiumateBaudRate = 9600;
        private const char HomeChar = '\u001B';
        private const string HomeResponse = "Main menu";
        private const char ASCII_TextEnd = '\u0003';
        private const char GetStngsChar = 's';
        private const char GetVtgsChar = 'v';
        private const char GetTempChar = 't';
        private const char GetResChar = 'r';
        /// <summary>
        /// 65535 is 0xFFFF, a two-byte field with every bit set; this is the value the name calls a
        /// blank serial number.
        /// </summary>
        private const string BlankSerialNumber = "65535";

        //  Reply sizes in bytes. Before rev 2.20 the variables reply is 114 bytes (0x00-0x71),
        //  from 2.20 it is 115, up to the isolation byte 0x72. SetVars writes the first 103.
        private const int NoOfVariableBytes = 103;
        private const int NoOfXtraVarByts = 11;
        /// <summary>
        /// Added to NoOfVariableBytes, this gives the rev 2.20 reply size, 103 + 12 = 115 bytes,
        /// one more than 103 + 11 = 114 before that revision.
        /// </summary>
        private const int Rev220NoOfXtraVarByts = 12;
        private const int NoOfConfigPlusMetricsBytes = 168;
        /// <summary>
        /// 168 + 16 = 184 bytes, that is 0x00 to 0xB7.
        /// </summary>
        private const int NoOfConfigPlusExtParamBytes = NoOfConfigPlusMetricsBytes + 16;
        //  Temperatures travel as degC + 128.
        private const int TemperatureOffset = 128;

        //  Identity reply ('q'): type, revision (2 bytes), serial number (2 bytes).
        private const string SerialNumber = "03";

        //--------------------------
        //  variables reply positions
        //--------------------------

        private const string NoOfSeriesCells = "21";
        /// <summary>
        /// Each value is a byte offset written as hex text. "22" is byte 34, which starts at
        /// character 68 of the reply, because each byte takes two hex characters.
        /// </summary>
        private const string LvlFaultFlags = "22";
        private const string WarningFlags = "23";
        private const string OutFlags = "24";
        private const string CanLoadCurrTmr = "25";
        private const string NoOfLoadsOn = "26";
        private const string LoadOnVtg = "27";
        private const string PackResistance2 = "2A";
        /// <summary>
        /// The table is not in offset order: the cell statistics at 0x11 to 0x1F come after the
        /// fields at 0x21 to 0x2A.
        /// </summary>
        private const string MinCellVtg = "11";
        private const string AvgCellVtg = "12";
        private const string MaxCellVtg = "13";
        private const string MinCellRes = "14";
        private const string AvgCellRes = "15";
        private const string MaxCellRes = "16";
        private const string MinVtgCellNo = "17";
        private const string MinResCellNo = "19";
        private const string MaxResCellNo = "1A";
        private const string MinCellTmp = "1B";
        private const string AvgCellTmp = "1C";
        private const string MaxCellTmp = "1D";
        private const string MinTmpCellNo = "1E";
        private const string MaxTmpCellNo = "1F";
        private const string TotEnergyIn5L = "41";
        private const string TotEnergyOut5 = "43";
        private const string BankStatus16 = "4F";

        //  Bank status codes at or above 128; lower codes carry the cell count in bits 0-6.
        private const int CC_ID_CommErr = 0xF0;
        /// <summary>
        /// Under the rule above, a status byte of 0x0C is below 128 and means a bank of 12 cells.
        /// 0xF0, 0xF1 and 0xFF are the codes at or above 128 that have names here.
        /// </summary>
        private const int CC_CommErr = 0xF1;
        private const int CC_NoComm = 0xFF;

        //  Bit i of the level fault flags is cause i of FaultCausesStr.
        private enum LvlFaltFlgBit {
            /// <summary>
            /// Numbering starts at 2, so bits 0 and 1 of the level fault flags have no member.
            /// </summary>
            csa_comm_fault = 2, i_chg = 3, i_dischrg = 4, temperature_hi = 5, Isoftresettrip = 6, Ihardresettrip = 7 };
        private enum WrnFlgBit {
            /// <summary>
            /// Members take the default values 0 to 7, one for each bit of the warning flags byte.
            /// </summary>
            cell_voltg_hi, cell_voltg_low, temperatures_hi, temperatures_lo, chg_current, dsch_current, iso, soh_low };
        //  Bit 0 of the output flags is the fault output.
        private enum OutFlgBit { k1 = 1, k2, k3, k4, k5, r6 };
        /// <summary>
        /// ckt_opn is bit 1; bit 0 has no member.
        /// </summary>
        private enum CBalFlgBit { ckt_opn = 1 };

        //--------------------------
        //  settings reply positions
        //--------------------------

        //  Bytes 0x00-0x0F are the cell counts of the 16 banks.
        private const string Bank2 = "02";
        private const string Bank4 = "04";
        private const string Bank5 = "05";
        private const string Bank7 = "07";
        private const string Bank9 = "09";
        //  The custom message runs, 8 bytes each: items, then "18", "20", "28", then the offsets.
        private const string CanCstMsItm8 = "10";
        /// <summary>
        /// Four 8-byte runs from 0x10 fill 0x10 to 0x2F. The offsets therefore take 0x30 to 0x37,
        /// just before CellOverVtg at 0x38.
        /// </summary>
        private const string CanCstMsOfL8 = "30";
        private const string CellOverVtg = "38";
        private const string CapacityNom2 = "3C";
        private const string PeakCCL2 = "40";
        private const string ContCCL2 = "42";
        private const string ContDCL2 = "44";
        private const string PeakDCL2 = "4A";
        private const string PackVtgMax2 = "4C";
        private const string CellVBalMin = "50";
        private const string CellUndrVtg = "51";
        private const string PackVtgLow2 = "52";
        private const string PackVtgMin2 = "54";
        private const string PassWord2 = "56";
        private const string SrcSnsrOfst2 = "58";
        private const string LodSnsrOfst2 = "5A";
        private const string CanContID2 = "5C";
        private const string CanDumpStartID2 = "5E";
        private const string CapCalcMinClVtg = "62";
        private const string EmptyPtVtg = "66";
        private const string DischargedPtVtg = "6E";
        private const string FullPtVtg = "70";
        private const string ChargedPtSOC = "73";
        private const string CanElithCtrlID2 = "74";
        private const string CanHVFE_StatID2 = "76";
        private const string CanLodCuID2 = "78";
        private const string CanSrcCuOfs2 = "7A";
        private const string CanLodCuOfs2 = "7C";
        private const string CanSrcCuUni2 = "7E";
        private const string CanLodCuUni2 = "80";
        private const string DischargedPtSOC = "82";
        private const string ChgTmpMax = "83";
        private const string ChgTmpHi = "84";
        private const string ChgTmpLow = "85";
        private const string DchTmpMax = "86";
        private const string DchTmpHi = "87";
        private const string DchTmpLow = "88";
        private const string DchTmpMin = "89";
        private const string OverTemper = "8A";
        private const string BalMaxTemper = "8B";
        private const string FanOnTemp = "8C";
        private const string FanMaxPwmT = "8D";
        private const string LvlFaultDlyT = "8E";
        private const string IsolTestTime = "8F";
        private const string IsolDetectPrefs = "90";
        private const string ResNom = "91";
        private const string LoadCurrSel = "92";
        private const string SourceCurrSel = "93";
        private const string SrcSnsrGain = "94";
        private const string LodSnsrGain = "95";
        private const string AvgTimeConst = "96";
        private const string MinSocCur = "97";
        private const string PreChgThrsh = "98";
        private const string SohMin = "99";
        private const string ReportRate = "9A";
        private const string PreChgMaxT = "9B";
        private const string PreChargeTime = "9C";
        private const string ContTurnOn = "9D";
        private const string CommRate = "9E";
        private const string ContByteBit = "9F";
        private const string Prefs40 = "A0";
        private const string MtrDrvr_rsDump = "A1";
        private const string HvfeCmdTimeOutT = "A2";
        private const string DodCalibTmr = "A3";
        private const string RealRelCapac = "A4";
        private const string DfltSOC = "A5";
        /// <summary>
        /// From 0xA8 on (ResVsTempSlope to OcvCoeffFull), the offsets lie past the 168 bytes of
        /// NoOfConfigPlusMetricsBytes. They fall in the 16 extra bytes, up to 0xB7, that
        /// NoOfConfigPlusExtParamBytes counts.
        /// </summary>
        private const string ResVsTempSlope = "A8";
        private const string ResVsTempCorner = "A9";
        private const string ResVsTempDltRes = "AA";
        private const string ResVsSocSlope = "AB";
        private const string ResVsSocCorner = "AC";
        private const string ResVsSocDltRes = "AD";
        private const string OcvCoeffSlope = "AE";
        private const string OcvCoeffCorner = "AF";
        private const string OcvCoeffFull = "B0";

        /// <summary>
        /// Both default tables are hex text, two characters per byte, laid out like the settings
        /// reply. The two share their first three lines and differ only in the last.
        /// </summary>
        private const string FactoryDefaults204 =
            "000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000" +
            "0000000000000000E600000000640000012C0064006406200630012C0032002FC8500028002400000FFF0FFF06110640" +
            "07E06401010064648050648CB4DC8CC8D202805A065006580000000000000064006405B2A885B2A88076B7BCA3AD0A0A" +
            "000A010119190A0102500AC83232110700000A00C864000000000000000000000000000000000000";
        private const string FactoryDefaults205 =
            "000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000" +
            "0000000000000000E600000000640000012C0064006406200630012C0032002FC8500028002400000FFF0FFF06110640" +
            "07E06401010064648050648CB4DC8CC8D202805A065006580000000000000064006405B2A885B2A88076B7BCA3AD0A0A" +
            "000A010119190A0102500AC83232110700000A00C864000005800A05140A0A0A6E00000000000000";
        //  Nominal resistance (mOhm) of a 1 Ah cell: divided by the capacity.
        private const string CellRelativeRes = "100";

        //--------------------------
        //  drawing
        //--------------------------

        private const float MaxReportedCellVtg = 4.55f;
        private const int GraphMinTemp = -30;
        private const int TempMeterMax = 80;
        private const int ResVsTempGraphWidth = 303;
        /// <summary>
        /// Each graph bottom is written as a sum with 199: 8 + 199 = 207, 13 + 199 = 212 and 12 +
        /// 199 = 211 pixels.
        /// </summary>
        private const int ResVsTempGraphBottom = 8 + 199;
        private const int ResVsSocGraphWidth = 293;
        private const int ResVsSocGraphBottom = 13 + 199;
        private const int OcvCoeffGraphWidth = 302;
        private const int OcvCoeffGraphLeft = 37;
        private const int OcvCoeffGraphBottom = 12 + 199;

        /// <summary>
        /// The status colours come in back and fore pairs. The fault pair puts white on red; the
        /// others put black or dim grey on a light colour.
        /// </summary>
        private static readonly Color OkBackColor = Color.LightGreen;
        private static readonly Color OkForeColor = Color.Black;
        private static readonly Color WarningBackColor = Color.Yellow;
        private static readonly Color WarningForeColor = Color.Black;
        private static readonly Color FaultBackColor = Color.Red;
        private static readonly Color FaultForeColor = Color.White;
        private static readonly Color InactiveBackColor = Color.LightGray;
        private static readonly Color InactiveForeColor = Color.DimGray;
        private static readonly Color NoneBackColor = Color.WhiteSmoke;
        /// <summary>
        /// SystemColors.Control follows the Windows theme, unlike the fixed colours around it.
        /// These are static readonly rather than const because Color values cannot be constants.
        /// </summary>
        private static readonly Color ButtonNormalBackColor = SystemColors.Control;
        private static readonly Color HighlightBackColor = Color.Orange;

        //--------------------------
        //  data capture and upgrade
        //--------------------------

        private const float MaxCaptureRate = 60;
        /// <summary>
        /// Thirteen tab-separated column names, of which the last three belong to the monitored
        /// cell.
        /// </summary>
        private const string DataCaptureHeader = "Point\tTime\tPack V\tPack A\tSOC %\tMin cell V\tAvg cell V\t" +
            "Max cell V\tMin temp C\tMax temp C\tMonitored cell V\tMonitored cell C\tMonitored cell mOhm";
        private const string DataCaptureHeaderCell = "Cell ";

        //  Intel HEX records of 16 data bytes: ":LLAAAATT" + 32 data characters + "CC".
        private const string UpgradeLinePreamble = ":";
        /// <summary>
        /// The Intel HEX end-of-file record: no data bytes, address 0000, record type 01 and
        /// checksum FF.
        /// </summary>
        private const string UpgradeLastLine = ":00000001FF";
        /// <summary>
        /// Character offsets within a record: the colon is at 0 and the byte count at 1 to 2. The
        /// address therefore runs 4 characters from 2, and the record type starts at 6, where 00
        /// marks a data record.
        /// </summary>
        private const int UpgradeLineAddressStart = 2;
        private const int UpgradeFileAddressLength = 4;
        private const int UpgradeLineTypeStart = 6;
        private const string UpgradeLineType = "00";
        /// <summary>
        /// 1 + 2 * (4 + 16 + 1) = 43 characters: the colon, then the count, address and type (4
        /// bytes), 16 data bytes and the checksum byte, each byte written as two hex characters.
        /// </summary>
        private const int UpgradeFileLineLength = 1 + 2 * (4 + 16 + 1);
        private const int UpgradeTxPause = 10;

        //--------------------------
        //  texts
        //--------------------------

        private const string LithiumateStr = "BMS";
        private const string HDConstStatusStr = " HD";
        private const string ProConstStatusStr = " Pro";
        /// <summary>
        /// string.Format placeholders, matched to their labels: {0} serial number, {1} type, {2}
        /// revision, {3} port.
        /// </summary>
        private const string BmsConstStatusStr = ", S/N {0}, type {1}, rev. {2}, on {3}";
        private const string TryingPortStr = "Trying port ";
        private const string NoAvailablePortStr = "No serial port is available";
        private const string PortScanWarning = "Looking for a BMS on the serial ports";
        private const string PortCheckWarning = "Waiting for the serial port of the BMS";
        private const string NoBMS_Warning = "No BMS found";
        private const string NoPowerWarning = "The BMS has neither source nor load power";
        private const string ForceOutputsWarning = "Outputs are forced from the Test tab";
        private const string PeakValuesWarning = "Showing peak values";
        private const string WarningStr = "Warning";
        private const string TrippedStr = "Tripped";
        private const string LineRequestStr = "Line";
        private const string CanRequestStr = "CAN";
        private const string MissingStr = "Missing";
        private const string LoadOnStr = "Load on";
        private const string TxtBalOnDescription = "Balancing above {0} V";
        private const string OkOpenStr = "OK (open)";
        private const string OkClosedStr = "OK (closed)";
        private const string DisabOpenStr = "Off (open)";
        private const string DisabClosedStr = "Off (closed)";
        private const string ReduceStr = "Reduce";
        private const string ContWait10s = "Wait 10 s";
        private const string RelayPrecharge = "Precharge";
        private const string RelayTest = "Testing";
        private const string ForcedCause = "Forced from the Test tab";
        private const string PresentFaultStr = "Present faults: ";
        /// <summary>
        /// Starts with a carriage return, so the latest fault begins a new line when this text
        /// follows the present faults.
        /// </summary>
        private const string LatestFaultStr = "\rLatest fault: ";
        private const string FaultBoxToolTip = "Fault output";
        private const string LLIM_BoxToolTip = "Discharge OK output (LLIM)";
        private const string HLIM_BoxToolTip = "Charge OK output (HLIM)";
        private const string VcellMaxLineToolTip = " V: cell maximum";
        private const string VcellHighLineToolTip = " V: cell high";
        private const string VcellLowLineToolTip = " V: cell low";
        private const string VcellMinLineToolTip = " V: cell minimum";
        private const string AsgnID_ErrMsg = "ID assignment error";
        private const string CommErrMsg = "Communication error";
        private const string NoCommErrMsg = "No communication";
        private const string BankErrMissing = "Cells missing";
        private const string BankErrTooMany = "Too many cells";
        private const string BankErrUnknown = "Unknown error";
        /// <summary>
        /// Each of these starts with a newline, so they can be appended one after another to a bank
        /// error message.
        /// </summary>
        private const string BankErrExpected = "\nExpected: ";
        private const string BankErrSeen = "\nSeen: ";
        private const string BankErrCode = "\nCode: ";
        private const string DialogTitle = "BMS";
        private const string ErrorDialogMsg = "The monitored cell could not be changed.";
        private const string CorruptFileDialogMsg = "The upgrade file is not valid: ";
        private const string PasswordProtectedDialog = "Enter the password (BMS menu) before upgrading the BMS.";
        private const string UpgradeFileFilter = "BMS software for rev. {0} (*.hex)|*.hex|All files (*.*)|*.*";
        private const string CAN_ID_WasLimited = "A CAN ID is a hex number from 0 to 7FF; the box was cleared.";
        private const string ParameterWasLimitedTitle = "Value limited";
        /// <summary>
        /// The pieces carry their own spaces, full stop and newlines, so the values placed between
        /// them need no extra separators.
        /// </summary>
        private const string ParameterWasLimited1 = "The value ";
        private const string ParameterWasLimited2 = " was changed to ";
        private const string ParameterWasLimited2a = ".\nLimits: ";
        private const string ParameterWasLimited3 = " to ";
        private const string ParameterWasLimited4 = "\nIt must be above ";
        private const string ParameterWasLimited4c = ")";
        private const string ParameterWasLimited5 = "\nIt must be below ";
        private const string AboutBoxCaption = "About";
        private const string AboutBoxContent = "BMS monitor and configuration\nProgram version: {0}\nBMS serial number: {1}";
        private const string ManualURL = "http://downloads.example/manual.html";
        private const string TechSupportURL = "http://downloads.example/support.html";
        private const string UpgradeWindowsGuiURL = "http://downloads.example/program.html";

        //--------------------------
        //  fields the partial files share
        //--------------------------

        private SerialPort serialComPort;
        private Stream comPortStream;
        private int portNameIndex = 0;
        /// <summary>
        /// Starts at the pre-2.20 size, 103 + 11 = 114 bytes. It is a field, not a constant, so it
        /// can be reassigned at run time.
        /// </summary>
        private int noOfVariablesPlusMonitCellBytes = NoOfVariableBytes + NoOfXtraVarByts;
        private double swrRevLevelNo = 0;
        private Bitmap plotImg;
        private TabPage prevMainTab;
        private TabPage prevSubTab;
        private UpgradeDialog upgradeDialog;
    }
}
