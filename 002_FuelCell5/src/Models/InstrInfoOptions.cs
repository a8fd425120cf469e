/*
 * Holds the station settings for the client program. GetIni opens the four ini files, lets a set
 * of helpers read their sections, copies the values the program uses into these fields and derives
 * the enable flags from them; ReadDisplay then reads the window and display keys from the
 * program's own section. SetIni writes back only that section, plus the background steps held by
 * the main window's view model. Each GetIniExp... getter builds one background step from the
 * section SetIni last wrote, using the FuelCell.ini object GetIni opened. The aux 892 and aux PLC
 * lists GetIni fills are handed to two of those steps, so their contents depend on GetIni having
 * run.
 */
using System.IO;
using System.Collections.ObjectModel;
using JalteMex;
using JalteMex.Utils;
using FuelCell5.ViewModels;

namespace FuelCell5.Models;

/// <summary>
/// The station settings InstrInfo holds: what the ini helpers read from the four files in the data
/// folder (FuelCell.ini, FuelAux.ini, FuelMixA.ini, FuelMixC.ini, the names the server reads too),
/// the state of the open setup file, the window layout and the display choices, and what the
/// instrument reports when AcquireClass connects.
/// </summary>
public class InstrInfoOptions
{
    /// <summary>
    /// Set from outside. SetIni saves the background steps only when this is not null, and
    /// BackSections reads its Exp properties.
    /// </summary>
    public MainWindowViewModel Mwvm;

    /// <summary>
    /// Full paths of the four ini files, set once in the constructor from the data folder.
    /// </summary>
    public string IniFuelCell;
    public string IniFuelAux;
    public string IniReformA;
    public string IniReformC;

    /* Setup and data files. */
    public List<string> RecentSetupFiles = [];
    public string SetupFile = "";
    public string SetupFileDir;
    public bool Modified;
    public string BaseDataFile = "";
    public bool BaseDataFileUse;
    public int BaseDataFileRunNo = 1;
    public string DataFileDir;
    public string StationName = "FuelCell";
    public bool TestBench;
    public string UnitSN = "";
    /// <summary>"name:value" entries joined by '|', as the About dialog and the file headers read them.</summary>
    public string SoftwareInfo => $"FuelCell5:{Elsavio.FuelCell5.ThisAssembly.Git.SemVer.Major}.{Elsavio.FuelCell5.ThisAssembly.Git.SemVer.Minor}.{Elsavio.FuelCell5.ThisAssembly.Git.SemVer.Patch}"
        + $"|Server:{OLEVersionMajor}.{OLEVersionMinor}.{OLEVersionBuild}";
    /// <summary>
    /// Uses the same name:value|... form. ROM values read as 0 until they are set.
    /// </summary>
    public string HardwareInfo => $"Serial No:{UnitSN}|ROM:{RomVersion}|880 ROM:{Rom880Version}|885 ROM:{Rom885Version}|885 FRA ROM:{Rom885_880Version}";

    /* Window layout and display. */
    public int MainLeft = 0, MainTop = 0, MainWidth = 1200, MainHeight = 800;
    public bool MainMaximized;
    /// <summary>
    /// These defaults stay when the program's section lacks the matching keys.
    /// </summary>
    public int GraphLeft = 100, GraphTop = 100, GraphWidth = 800, GraphHeight = 500;
    public int GraphBufferSize = 10000;
    public int HistoryBufferSize = 100000;
    public eTimeUnits DisplayTimeUnits = eTimeUnits.Seconds;
    public E_DataFormat fmtI = E_DataFormat.fmtI_3;
    public E_DataFormat fmtF = E_DataFormat.fmtI_4;
    public E_DataFormat fmtAT = E_DataFormat.fmtI_2;
    /// <summary>
    /// Indexed by E_DataType. ReadDisplay sets entries from a saved list of indexes, and SetIni
    /// writes back the indexes that are true.
    /// </summary>
    public bool[] DataValuesUsed = new bool[(int)E_DataType.Count];
    public bool[] MeterValuesUsed = new bool[(int)E_DataType.Count];

    /* Instrument, versions and demo modes. */
    public bool UseCom890 = true;
    public eStationType StationType = eStationType.st890e;
    /// <summary>
    /// Filled from what the instrument reports when it connects, not from the ini files.
    /// </summary>
    public double RomVersion;
    public double Rom880Version;
    public double Rom885Version;
    public double Rom885_880Version;
    public int OLEVersionMajor, OLEVersionMinor, OLEVersionBuild;
    public bool FileDemoMode;
    public bool OperateDemoMode;
    public eFraType LoadFraType = eFraType.Auto;
    public eFraType PstatFraType = eFraType.Auto;
    public ePstatType PstatType = ePstatType.Auto;
    public double MinimumiRDrop = 1e-6;

    /* Capabilities. */
    public bool EnableLoadFra, EnablePstatFra, Enable885Pstat, Enable885Gstat;
    /// <summary>
    /// Capability flags, each set by GetIni from the ini sections or derived from other flags
    /// there.
    /// </summary>
    public bool EnableLoadE, EnablePS, EnablePSPowerRelay, EnablePSBoostRelay;
    public bool EnableCellTemp, EnableCellTempRamp, EnableAuxTemp, EnableAuxTempRamp, EnableAuxTempDisplay;
    public bool EnableAnodeTemp, EnableCathodeTemp;
    public bool EnableFCellTemp, EnableFAuxTemp, EnableFAnodeTemp, EnableFCathodeTemp;
    public bool EnableFuel, EnableGasFlowRamp, EnableDualPurge;
    public eFuelType EnableAnodeFuel, EnableCathodeFuel;
    public bool EnableAnodePump, EnableCathodePump, EnableAnodeMainGas, EnableCathodeMainGas;
    public bool EnableAnodeBurp, EnableCathodeBurp, EnableAnodeWetDry, EnableCathodeWetDry;
    public bool EnableAnodeAuxOutput, EnableCathodeAuxOutput;
    public bool EnableAnodeReform, EnableCathodeReform;
    public bool EnableAMG, EnableAnodeAMG, EnableCathodeAMG;
    public bool EnablePressure, EnablePressureDialog;
    public bool EnableAux892, EnableAux892Dewpoint, EnableAuxPLC;

    /* Unit and label strings. */
    public string CellTempNameShort = "Cell", CellTempNameLong = "Cell Temperature";
    public string AuxTempNameShort = "Aux", AuxTempNameLong = "Aux Temperature";
    public string AuxAnodeOutputNameLong = "Anode Aux Output", AuxCathodeOutputNameLong = "Cathode Aux Output";
    public string PressureUnitsShort = "psig", PressureUnitsLong = "Pressure (psig)";

    /* Gases. */
    public eFlowUnits AnodeFlowUnits = eFlowUnits.lpm, CathodeFlowUnits = eFlowUnits.lpm;
    public eFlowUnits AnodePumpUnits = eFlowUnits.lpm, CathodePumpUnits = eFlowUnits.lpm;
    public string AnodeFlowUnitsString = "", AnodeFlowUnitsStringShort = "", CathodeFlowUnitsString = "", CathodeFlowUnitsStringShort = "";
    public string AnodePumpUnitsString = "", AnodePumpUnitsStringShort = "", CathodePumpUnitsString = "", CathodePumpUnitsStringShort = "";
    public eStoichType AnodeStoichType, CathodeStoichType;
    /// <summary>
    /// Defaults until GetIni replaces them with the fuel configuration's stoichiometry and pure
    /// fraction.
    /// </summary>
    public double AnodeStoich = 1.5, CathodeStoich = 2.0;
    public double AnodeFraction = 1.0, CathodeFraction = 0.21;
    public int AnodePumpChannel, CathodePumpChannel;
    public bool AnodePurgeMFC, CathodePurgeMFC, AnodePurgePump, CathodePurgePump;
    /// <summary>Indexed by eAMGType: 1 is the main controller, 2 and 3 the extra ranges.</summary>
    public MainGasClass[] AnodeMainGasArray = NewArray<MainGasClass>(4), CathodeMainGasArray = NewArray<MainGasClass>(4);
    /// <summary>Indexed by eAMGType: gases 1 to 3 of the 893 switch.</summary>
    public Aux893Class[] AnodeAMGArray = NewArray<Aux893Class>(4), CathodeAMGArray = NewArray<Aux893Class>(4);
    /// <summary>Indexed by tank: 1 to 5 (index 0 unused).</summary>
    public ReformClass[] AnodeReformArray = NewArray<ReformClass>(6), CathodeReformArray = NewArray<ReformClass>(6);
    public eReformUnits AnodeReformUnits, CathodeReformUnits;
    /// <summary>
    /// Only followers with an address above 0 count toward the follow enables GetIni derives.
    /// </summary>
    public List<TempFollowClass> TempFollows = [];

    /* Alarms and pressure. */
    public bool AlarmExperimentAction;
    public string AlarmExternalExe = "";
    public eAlarmSound AlarmSounds = eAlarmSound.RepeatBell;
    public double AlarmTempOff;
    /// <summary>
    /// Eight texts, all made non-null by the constructor. GetIni fills only entries 5 to 7, from
    /// the aux alarm names.
    /// </summary>
    public string[] AlarmText = new string[8];
    public double PressureLimits = 30, ClampLimits = 100;
    public int ClampChannel;
    public bool SetpointPressureEditMin;
    public double Aux892RHOffsetT;

    /* Impedance data shown by Z-View. */
    public List<FraDataPoint> LoadFraDataList = [];
    public List<FraDataPoint> PstatFraDataList = [];
    public ZViewIPC zView = new();

    /// <summary>
    /// The combo text and enum lists are built from Values and Keys, which enumerate in the same
    /// entry order, so index n of one matches index n of the other.
    /// </summary>
    public Dictionary<ePstatRangeI, string> PstatRateIComboDict = new()
    {
        [ePstatRangeI.High] = "Fixed: 2 A ",
        [ePstatRangeI.Medium] = "Fixed: 200 mA ",
        [ePstatRangeI.Low] = "Fixed: 20 mA ",
    };

    /// <summary>
    /// GetIni clears and refills these in place. The background steps built by the getters below
    /// hold these same collections and see later changes.
    /// </summary>
    readonly ObservableCollection<Aux892Class> aux892List = [];
    readonly ObservableCollection<AuxPLCClass> auxPLCList = [];

    /* -------------------------------------------------- */

    public InstrInfoOptions(string dataDirPath)
    {
        IniFuelCell = Path.Combine(dataDirPath, "FuelCell.ini");
        IniFuelAux = Path.Combine(dataDirPath, "FuelAux.ini");
        IniReformA = Path.Combine(dataDirPath, "FuelMixA.ini");
        IniReformC = Path.Combine(dataDirPath, "FuelMixC.ini");
        // Both folders start as the data folder; ReadDisplay may replace them with saved ones.
        SetupFileDir = DataFileDir = dataDirPath;
        for (int i = 0; i < AlarmText.Length; i++) AlarmText[i] = "";
    }

    /// <summary>
    /// Fills every slot with its own new T, so no slot starts null, including the unused slot 0.
    /// For example, n = 4 gives four distinct objects.
    /// </summary>
    static T[] NewArray<T>(int n) where T : new()
    {
        var a = new T[n];
        for (int i = 0; i < n; i++) a[i] = new T();
        return a;
    }

    /* -------------------------------------------------- */

    /* Combo-box lists of the current ranges. */
    public string[] LoadRateIComboText() => ["No Change", "Fixed: High", "Fixed: Medium", "Fixed: Low"];
    /// <summary>
    /// Each Text list lines up by index with the Enum list of the same name; "Auto: Low" at index 1
    /// goes with eRangeI.AutoLow.
    /// </summary>
    public Enum[] LoadRateIComboEnum() => [eRangeI.NoChange, eRangeI.FixedHigh, eRangeI.FixedMed, eRangeI.FixedLow];
    public string[] LoadRateIAutoComboText() => ["No Change", "Auto: Low", "Auto: Medium", "Fixed: High", "Fixed: Medium", "Fixed: Low"];
    public Enum[] LoadRateIAutoComboEnum() => [eRangeI.NoChange, eRangeI.AutoLow, eRangeI.AutoMed, eRangeI.FixedHigh, eRangeI.FixedMed, eRangeI.FixedLow];
    public string[] LoadRateIComboTextFixedOnly() => ["Fixed: High", "Fixed: Medium", "Fixed: Low"];
    public Enum[] LoadRateIComboEnumFixedOnly() => [eRangeI.FixedHigh, eRangeI.FixedMed, eRangeI.FixedLow];
    public string[] PstatRateIComboText() => PstatRateIComboDict.Values.ToArray();
    public Enum[] PstatRateIComboEnum() => PstatRateIComboDict.Keys.Cast<Enum>().ToArray();

    /* -------------------------------------------------- */

    /// <summary>
    /// Reads the station settings: the ini helpers read their keys (the same ones the instrument
    /// configuration dialog edits), and the options take what the program needs from them.
    /// </summary>
    public void GetIni()
    {
        // The FuelCell.ini object is kept in cellIni, so the background-step getters read from the
        // same object later.
        var cell = cellIni = new TORVAVOConfigIni(IniFuelCell, true);
        var aux = new TORVAVOConfigIni(IniFuelAux, true);
        var mixA = new TORVAVOConfigIni(IniReformA, true);
        var mixC = new TORVAVOConfigIni(IniReformC, true);

        // Most helpers read FuelCell.ini. The 892 data and the multi-gas switch come from
        // FuelAux.ini, and the gas mix from both mix files.
        var impPot = new ImpPotHelper(); impPot.GetIni(cell);
        var sysCfg = new SysCfgHelper(); sysCfg.GetIni(cell);
        var tempFollow = new TempFollowHelper(); tempFollow.GetIni(cell);
        var dataExp892 = new DataExp892Helper(); dataExp892.GetIni(aux);
        var alarms = new AlarmsHelper(); alarms.GetIni(cell);
        var fuelCfg = new FuelCfgHelper(); fuelCfg.GetIni(cell);
        var abp = new ABPHelper(); abp.GetIni(cell);
        var gasMix = new GasMixRefHelper(); gasMix.GetIni(mixA, mixC);
        var amg = new AutoMultiGasHelper(); amg.GetIni(aux);

        LoadFraType = (eFraType)impPot.FraTypeCombo.Value;
        PstatType = (ePstatType)impPot.PstatTypeCombo.Value;
        UnitSN = impPot.SerialNumber.Value;
        PstatFraType = cell.Read(PstatFraType, "Impedance885", "Type");

        EnableCellTemp = sysCfg.SystemCellTemp.Value;
        EnableCellTempRamp = sysCfg.SystemCellTempRamp.Value;
        EnableAuxTemp = sysCfg.SystemAuxTemp.Value;
        EnableAuxTempRamp = sysCfg.SystemAuxTempRamp.Value;
        EnableAuxTempDisplay = cell.Read(0, "System", "EnableAuxTempDisplay") == 1;
        // LoadE is on when either the System or the Program section has the key at 1.
        EnableLoadE = cell.Read(0, "System", "EnableLoadE") == 1 || cell.Read(0, "Program", "EnableLoadE") == 1;
        FileDemoMode = cell.Read(0, "Program", "DemoMode") == 1;
        TestBench = cell.Read(0, "Program", "UseTestBench") == 1;
        UseCom890 = cell.Read(UseCom890, "Program", "UseCom890");
        StationName = cell.Read(StationName, "Program", "StationName");
        MinimumiRDrop = cell.Read(MinimumiRDrop, "CellInfo", "MinimumiRDrop");

        // FollowA becomes the multiplier and FollowB the offset of each follower.
        TempFollows = tempFollow.TFollowers.Select(tf => new TempFollowClass
        {
            Address = tf.Address.Value, Follow = (eFollow)tf.Follow.Value, Multiply = tf.FollowA.Value, Offset = tf.FollowB.Value
        }).ToList();
        // A follow enable is on only when some follower with an address above 0 follows that slot.
        // A follower set to Anode with address 0 leaves EnableFAnodeTemp false.
        bool Follows(eFollow f) => TempFollows.Any(t => t.Address > 0 && t.Follow == f);
        EnableFCellTemp = Follows(eFollow.Cell);
        EnableFAnodeTemp = Follows(eFollow.Anode);
        EnableFCathodeTemp = Follows(eFollow.Cathode);
        EnableFAuxTemp = Follows(eFollow.Aux);

        AlarmExperimentAction = alarms.AlarmExperimentAction.Value;
        AlarmSounds = (eAlarmSound)alarms.AlarmSounds.Value;
        AlarmTempOff = alarms.AlarmTemperature.Value;
        AlarmText[5] = alarms.Aux1Name.Value;
        AlarmText[6] = alarms.Aux2Name.Value;
        AlarmText[7] = alarms.Aux3Name.Value;
        AlarmExternalExe = cell.Read(AlarmExternalExe, "Alarms", "ExternalExe");

        FuelCfgAnode a = fuelCfg.Fca;
        FuelCfgCathode c = fuelCfg.Fcc;
        EnableAnodeFuel = (eFuelType)a.FuelAorC.Value;
        EnableCathodeFuel = (eFuelType)c.FuelAorC.Value;
        // Fuel counts as enabled when either side has a fuel type other than None.
        EnableFuel = EnableAnodeFuel != eFuelType.None || EnableCathodeFuel != eFuelType.None;
        EnableGasFlowRamp = a.FuelFlowRamp.Value;
        EnableAnodeTemp = a.FuelTemp.Value;
        EnableCathodeTemp = c.FuelTemp.Value;
        EnableAnodeBurp = a.FuelBurp.Value;
        EnableCathodeBurp = c.FuelBurp.Value;
        EnableAnodeWetDry = a.FuelWetDry.Value;
        EnableCathodeWetDry = c.FuelWetDry.Value;
        EnableAnodeAuxOutput = a.FuelAuxOutput.Value;
        EnableCathodeAuxOutput = c.FuelAuxOutput.Value;
        AnodeFlowUnits = (eFlowUnits)a.FuelUnits.Value;
        CathodeFlowUnits = (eFlowUnits)c.FuelUnits.Value;
        AnodeStoichType = (eStoichType)a.FuelStoichType.Value;
        CathodeStoichType = (eStoichType)c.FuelStoichType.Value;
        AnodeStoich = a.FuelStoich.Value;
        CathodeStoich = c.FuelStoich.Value;
        AnodeFraction = a.FuelPureFraction.Value;
        CathodeFraction = c.FuelPureFraction.Value;
        AnodePumpChannel = (int)(eCtrlCh)a.FuelPumpChannel.Value;
        CathodePumpChannel = (int)(eCtrlCh)c.FuelPumpChannel.Value;
        // A pump is enabled by a Pump fuel type or by its System key set to 1.
        EnableAnodePump = EnableAnodeFuel == eFuelType.Pump || cell.Read(0, "System", "EnableAnodePump") == 1;
        EnableCathodePump = EnableCathodeFuel == eFuelType.Pump || cell.Read(0, "System", "EnableCathodePump") == 1;
        AnodePurgeMFC = a.FuelPurge.Value;
        CathodePurgeMFC = c.FuelPurge.Value;
        AnodePurgePump = cell.Read(AnodePurgePump, "System", "EnableAnodePumpPurge");
        CathodePurgePump = cell.Read(CathodePurgePump, "System", "EnableCathodePurgePump");
        // Dual purge needs MFC purge on both sides.
        EnableDualPurge = AnodePurgeMFC && CathodePurgeMFC;
        EnableAnodeMainGas = EnableAnodeFuel == eFuelType.MultiRangeGas;
        EnableCathodeMainGas = EnableCathodeFuel == eFuelType.MultiRangeGas;
        // Each side gets its main controller and the channels of its two extra ranges, all sharing
        // that side's pure fraction.
        SetMainGas(AnodeMainGasArray, AnodeFraction, (int)(eCtrlCh)a.FuelChannel2.Value, (int)(eCtrlCh)a.FuelChannel3.Value);
        SetMainGas(CathodeMainGasArray, CathodeFraction, (int)(eCtrlCh)c.FuelChannel2.Value, (int)(eCtrlCh)c.FuelChannel3.Value);
        (AnodeFlowUnitsString, AnodeFlowUnitsStringShort) = FlowStrings(AnodeFlowUnits);
        (CathodeFlowUnitsString, CathodeFlowUnitsStringShort) = FlowStrings(CathodeFlowUnits);
        (AnodePumpUnitsString, AnodePumpUnitsStringShort) = FlowStrings(AnodePumpUnits);
        (CathodePumpUnitsString, CathodePumpUnitsStringShort) = FlowStrings(CathodePumpUnits);

        EnablePressure = abp.IsBPEnabled;
        // The pressure dialog is offered with back pressure or with any fuel.
        EnablePressureDialog = EnablePressure || EnableFuel;
        PressureLimits = abp.BPLimits.Value;
        // The units' enum name is the short text, and the long text wraps it in "Pressure (...)".
        ePressureUnits pu = (ePressureUnits)abp.BPUnits.Value;
        PressureUnitsShort = pu.ToString();
        PressureUnitsLong = $"Pressure ({pu})";
        ClampChannel = cell.Read(ClampChannel, "PressureInfo", "ClampChannel");
        ClampLimits = cell.Read(ClampLimits, "PressureInfo", "ClampLimits");
        SetpointPressureEditMin = cell.Read(0, "PressureInfo", "SetpointEditMin") == 1;

        // Reform is enabled on a side only when the mix is enabled and at least one tank is marked
        // for that side.
        EnableAnodeReform = gasMix.IsEnabled && gasMix.Tanks.Any(t => (eReformType)t.ReformACType.Value == eReformType.Anode);
        EnableCathodeReform = gasMix.IsEnabled && gasMix.Tanks.Any(t => (eReformType)t.ReformACType.Value == eReformType.Cathode);
        AnodeReformUnits = (eReformUnits)gasMix.ReformAnodeUnits.Value;
        CathodeReformUnits = mixC.Read(AnodeReformUnits, "Program", "ReformerUnits");
        // A tank goes to the cathode array when marked Cathode and to the anode array otherwise,
        // at its Indx. Tanks sharing an Indx on one side leave the later one.
        foreach (Tank t in gasMix.Tanks)
        {
            var side = (eReformType)t.ReformACType.Value == eReformType.Cathode ? CathodeReformArray : AnodeReformArray;
            side[t.Indx] = new ReformClass
            {
                Valve = t.ValveNo.Value, Name = t.TankName.Value, Component = t.GasName.Value,
                Scale = t.ReformMax.Value, PPM = t.ReformPPM.Value, Fraction = t.ReformFraction.Value
            };
        }

        EnableAMG = amg.IsEnabled;
        EnableAnodeAMG = EnableAMG && aux.Read(false, "Aux893", "AnodeUsed");
        EnableCathodeAMG = EnableAMG && aux.Read(false, "Aux893", "CathodeUsed");
        // Entries 0 to 2 of the helper's gases fill slots 1 to 3; slot 0 keeps the object NewArray
        // made.
        for (int i = 0; i < 3; i++)
        {
            AnodeAMGArray[i + 1] = ToAux893(amg.AnodeABC[i]);
            CathodeAMGArray[i + 1] = ToAux893(amg.CathodeABC[i]);
        }

        aux892List.Clear();
        // Only enabled modules contribute. Index is zero-based across modules: module 2, input 3
        // gives 8 + 3 - 1 = 10.
        for (int m = 0; m < dataExp892.DEModules.Length; m++)
            if (dataExp892.ModuleEnable[m])
                foreach (DE de in dataExp892.DEModules[m])
                    aux892List.Add(new Aux892Class
                    {
                        Module = m + 1, Input = de.Indx, Index = m * 8 + de.Indx - 1, Name = de.Name.Value,
                        Use = de.UseInput.Value ? eAux892Use.Normal : eAux892Use.Unused
                    });
        EnableAux892 = aux892List.Any(x => x.Use != eAux892Use.Unused);
        EnableAux892Dewpoint = aux892List.Any(x => x.Use == eAux892Use.CalcRH);
        Aux892RHOffsetT = aux.Read(Aux892RHOffsetT, "Aux892", "RHOffsetT");

        auxPLCList.Clear();
        // Reads sections AuxControl1 to AuxControl15. Only those with an RS-485 address above 0
        // join the list, and Index keeps the section number, so the numbers can have gaps; only
        // AuxControl3 set gives one entry with Index 3.
        for (int i = 0; i < 15; i++)
        {
            string sect = $"AuxControl{i + 1}";
            var plc = new AuxPLCClass
            {
                Index = i + 1,
                Address = aux.Read(0, sect, "RS485Address"),
                Model = aux.Read(32, sect, "Model"),
                Decimal = aux.Read(0, sect, "Decimal"),
                SetMode = (ePLCSetMode)aux.Read(0, sect, "SetMode"),
                SetScale = aux.Read(1.0, sect, "SetScale"),
                SetOffset = aux.Read(0.0, sect, "SetOffset"),
                ReadMode = (ePLCReadMode)aux.Read(0, sect, "ReadMode"),
                ReadScale = aux.Read(1.0, sect, "ReadScale"),
                ReadOffset = aux.Read(0.0, sect, "ReadOffset"),
            };
            if (plc.Address > 0) auxPLCList.Add(plc);
        }
        EnableAuxPLC = auxPLCList.Count > 0;

        // As the server reads them: a power supply port, and its relay board only with one.
        EnablePS = cell.Read(-1, "PowerSupply", "Port") != -1;
        bool psRelay = EnablePS && aux.Read(0, "AuxPSRelay", "Address") > 0;
        EnablePSPowerRelay = psRelay && aux.Read(0, "AuxPSRelay", "PowerUsed") == 1;
        EnablePSBoostRelay = psRelay && aux.Read(0, "AuxPSRelay", "BoostUsed") == 1;

        // Display keys are read last, so the saved data folders replace the ones the constructor
        // set.
        ReadDisplay(cell);
    }

    /// <summary>
    /// ccpm gives the cc/min texts; any other unit gives the l/min texts.
    /// </summary>
    static (string, string) FlowStrings(eFlowUnits u) => u == eFlowUnits.ccpm ? ("Flow (cc/min)", "cc/min") : ("Flow (l/min)", "l/min");

    /// <summary>
    /// Slot 1 is always valve 1, and ranges 2 and 3 take the configured channels. Slot 0 keeps the
    /// object NewArray put there.
    /// </summary>
    static void SetMainGas(MainGasClass[] arr, double fraction, int ch2, int ch3)
    {
        arr[1] = new MainGasClass { Valve = 1, Name = "Main", Fraction = fraction };
        arr[2] = new MainGasClass { Valve = ch2, Name = "Range 2", Fraction = fraction };
        arr[3] = new MainGasClass { Valve = ch3, Name = "Range 3", Fraction = fraction };
    }

    static Aux893Class ToAux893(Port p) => new()
    {
        Used = p.UsePort.Value, Name = p.GasName.Value, PureFraction = p.Fraction.Value, FlowCorrection = p.Correction.Value
    };

    /* The display keys the program keeps for itself in FuelCell.ini. */
    const string Display = "FuelCell5";

    void ReadDisplay(TORVAVOConfig cell)
    {
        MainLeft = cell.Read(MainLeft, Display, "MainLeft");
        MainTop = cell.Read(MainTop, Display, "MainTop");
        MainWidth = cell.Read(MainWidth, Display, "MainWidth");
        MainHeight = cell.Read(MainHeight, Display, "MainHeight");
        MainMaximized = cell.Read(MainMaximized, Display, "MainMaximized");
        GraphLeft = cell.Read(GraphLeft, Display, "GraphLeft");
        GraphTop = cell.Read(GraphTop, Display, "GraphTop");
        GraphWidth = cell.Read(GraphWidth, Display, "GraphWidth");
        GraphHeight = cell.Read(GraphHeight, Display, "GraphHeight");
        DisplayTimeUnits = cell.Read(DisplayTimeUnits, Display, "TimeUnits");
        SetupFileDir = cell.Read(SetupFileDir, Display, "SetupFileDir");
        DataFileDir = cell.Read(DataFileDir, Display, "DataFileDir");
        // The entries are split on '|', and empty parts are dropped.
        RecentSetupFiles = cell.Read("", Display, "RecentSetupFiles").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Reading only sets entries to true and never clears them, so earlier true entries stay.
        ReadIndexes(cell.Read("", Display, "DataValuesUsed"), DataValuesUsed);
        ReadIndexes(cell.Read("", Display, "MeterValuesUsed"), MeterValuesUsed);
    }

    /* The used data types are kept as their indexes, e.g. "1 11 51". */
    static void ReadIndexes(string text, bool[] used)
    {
        // For example, "1 11 51" against an array of 40 sets entries 1 and 11. The 51 and any
        // non-numeric part are skipped.
        foreach (string part in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(part, out int i) && i >= 0 && i < used.Length) used[i] = true;
    }

    /// <summary>
    /// Writes what the program keeps between runs (layout, display, recent files, background
    /// steps). The helpers' keys are written by the instrument configuration dialog, which asks for
    /// a restart; writing the values read at start here would undo its changes.
    /// </summary>
    public void SetIni()
    {
        // Writes through its own ini object, separate from cellIni; nothing reaches the file until
        // Save at the end.
        var cell = new TORVAVOConfigIni(IniFuelCell, true);
        cell.Write(MainLeft, Display, "MainLeft");
        cell.Write(MainTop, Display, "MainTop");
        cell.Write(MainWidth, Display, "MainWidth");
        cell.Write(MainHeight, Display, "MainHeight");
        cell.Write(MainMaximized, Display, "MainMaximized");
        cell.Write(GraphLeft, Display, "GraphLeft");
        cell.Write(GraphTop, Display, "GraphTop");
        cell.Write(GraphWidth, Display, "GraphWidth");
        cell.Write(GraphHeight, Display, "GraphHeight");
        cell.Write(DisplayTimeUnits, Display, "TimeUnits");
        cell.Write(SetupFileDir, Display, "SetupFileDir");
        cell.Write(DataFileDir, Display, "DataFileDir");
        cell.Write(string.Join("|", RecentSetupFiles), Display, "RecentSetupFiles");
        // Only the true indexes are joined with spaces, the form ReadIndexes reads; entries 1 and
        // 11 true give "1 11".
        cell.Write(string.Join(" ", Enumerable.Range(0, DataValuesUsed.Length).Where(i => DataValuesUsed[i])), Display, "DataValuesUsed");
        cell.Write(string.Join(" ", Enumerable.Range(0, MeterValuesUsed.Length).Where(i => MeterValuesUsed[i])), Display, "MeterValuesUsed");
        // Without a view model no step is written. A null step is skipped, and its section is left
        // as it was.
        if (Mwvm is not null)
            foreach (var (section, item) in BackSections())
                item?.SaveToConfig(cell, section);
        cell.Save();
    }

    (string, ExpItem?)[] BackSections() =>
    [
        ("ExpBack_Control", Mwvm.ExpBack), ("ExpBack_Cell", Mwvm.ExpCell), ("ExpBack_Fuel", Mwvm.ExpFuel),
        ("ExpBack_Pressure", Mwvm.ExpPress), ("ExpBack_FRA", Mwvm.ExpFRA), ("ExpBack_PstatLimits", Mwvm.ExpPstatLimits),
        ("ExpBack_PSLimits", Mwvm.ExpPSLimits), ("ExpBack_Aux892Limits", Mwvm.ExpAux892Limits), ("ExpBack_AuxPLC", Mwvm.ExpAuxPLC),
    ];

    /* -------------------------------------------------- */

    /* The background steps, as SetIni last saved them (the setup file's sections of the same names),
       from the FuelCell.ini GetIni read. */
    TORVAVOConfigIni? cellIni;

    /// <summary>
    /// Opens FuelCell.ini here if GetIni has not. The item loads its fields from the section and is
    /// returned to the getter.
    /// </summary>
    T LoadBack<T>(T item, string section) where T : ExpItem
    {
        item.LoadFromConfig(cellIni ??= new TORVAVOConfigIni(IniFuelCell, true), section);
        return item;
    }

    /// <summary>
    /// Each getter builds a fresh step from the section of the same name in BackSections, so a step
    /// reads back what SetIni saved for it.
    /// </summary>
    public ExpBack_DVM GetIniExpBack() => LoadBack(new ExpBack_DVM(), "ExpBack_Control");
    public ExpCell_DVM GetIniExpCell() => LoadBack(new ExpCell_DVM(false), "ExpBack_Cell");
    public ExpFuel_DVM GetIniExpFuel() => LoadBack(new ExpFuel_DVM(false), "ExpBack_Fuel");
    public ExpPress_DVM GetIniExpPress() => LoadBack(new ExpPress_DVM(false), "ExpBack_Pressure");
    public ExpFRA_DVM GetIniExpFRA() => LoadBack(new ExpFRA_DVM(false), "ExpBack_FRA");
    public ExpPstatLimits_DVM GetIniExpPstatLimits() => LoadBack(new ExpPstatLimits_DVM(), "ExpBack_PstatLimits");
    public ExpPSLimits_DVM GetIniExpPSLimits() => LoadBack(new ExpPSLimits_DVM(), "ExpBack_PSLimits");
    /// <summary>
    /// These two steps receive the lists GetIni filled, so they show the modules and controllers
    /// found in the ini files.
    /// </summary>
    public ExpAux892Limits_DVM GetIniExpAux892Limits() => LoadBack(new ExpAux892Limits_DVM(aux892List, false), "ExpBack_Aux892Limits");
    public ExpAuxPLC_DVM GetIniExpAuxPLC() => LoadBack(new ExpAuxPLC_DVM(auxPLCList, false), "ExpBack_AuxPLC");
}
