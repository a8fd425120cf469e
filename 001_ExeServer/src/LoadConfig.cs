/*
 * Reads the main ini file given to the constructor, plus three companion files whose names are
 * derived from it, and turns their keys into fields on this object and into settings on the lg and
 * la members of the LoadShared argument. All reading happens once, in the constructor, in a fixed
 * order: program and system switches, gas tanks, current calibration, temperature and aux
 * controllers, power supply, chillers, pressure, alarm modes, the aux file, then the anode and
 * cathode mix files. Later steps depend on earlier ones; for example, addresses cleared by enable
 * flags feed the auto-setting and alarm rules. Three small save methods reopen the main file to
 * write single keys back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using JalteMex;

namespace ExeServer
{
    /// <summary>
    /// Load and cache the unchanging app data from FuelCell.ini (few chances to change, so no need to keep checking for changes)
    /// </summary>
    public class LoadConfig
    {
        /// <summary>
        /// Path of the main ini as passed to the constructor; each of the three save methods
        /// reopens this same file to write its key back.
        /// </summary>
        public string FcIni;

        public int SN = 0; //Unlock serial number in [Program]
        public int RomSN = 0; //fugure out from Version number
        public double RomVersion = 0;
        public int PstatSN=0;
        /// <summary>
        /// Keeps Auto unless the Impedance885 Type key is present, because the constructor passes
        /// Auto as the fallback.
        /// </summary>
        public E_FraType PstatFraType = E_FraType.Auto;
        public int PstatFraAddress = 1;
        public bool Test890USB = false;
        public bool TestBench = false;
        public string LogName = "";
        public bool HasDemoMode = false;
        public bool HasG = false;
        public bool HasTMPRamp = false;
        public bool UseInterruptSuppression = false;
        public double RateMaxI = 1000;
        public double RateMaxE = 1000;
        public double RateMaxP = 1000;
        public double IniMaxIControl = 1000; //control value for full scale
        public double IniMaxIRange = 0; //a sweep value can go above this.  this is the instrument max
        public bool HasActiveLoadType = false;
        public bool HasForceActiveLoadType = false;
        public bool HasForcePassiveLoadType = false;

        public bool EnableTempA = false;
        public bool EnableTempC = false;
        public bool EnableTempCell = false;
        public bool EnableTempAux = false;
        public bool EnableTempAuxDisplay = false;
        public bool EnableControlAux = false;
        public bool EnableBurpA = false;
        public bool EnableBurpC = false;
        public bool EnableZeroI = false;
        public bool EnableLoadE = false;
        public bool EnableAnodeWetDry = false;
        public bool EnableCathodeWetDry = false;

        public RomScaling Scaling = new RomScaling();

        /// <summary>
        /// Filled by the constructor from the numbered CalibrateI keys, and always ends with the
        /// sentinel point (10000000, 70.0), so it is never empty after construction.
        /// </summary>
        public List<CalibrateIClass> CalibrateIPoints = new List<CalibrateIClass>();
        /// <summary>
        /// Stays -1001 when the ini has no CalibrateI Slope key, since the constructor passes the
        /// field's current value as the read fallback.
        /// </summary>
        public double CalibrateISlope = -1001;
        public string CalibrateICtrl = "";
        public double CalibrateBWZero = 0;
        public double CalibrateBWLow = 6.6;
        public double CalibrateBWHigh = 3600;
        public double CalibrateESlope = 5;
        public string CalibrateECtrl = "";
        public double CalibratePSlope = 5;
        public string CalibratePCtrl = "";
        public int LoadFraAddress = 1;
        /// <summary>
        /// The initialiser is None, but the constructor reads Impedance Type with Auto as fallback,
        /// so after construction a missing key gives Auto.
        /// </summary>
        public E_FraType LoadFraType = E_FraType.None;

        //TM
        public E_ChillerType ChillerType = E_ChillerType.AC200;
        public int ChillerPort = 0;
        public double ChillerScale = 0;
        public double ChillerMax = 0;
        public double TempLimitMin = -1000000;

        /// <summary>
        /// Slot 0 is the cell, 1 anode, 2 cathode and 3 aux, all from the main ini's RS485 and
        /// Alarms keys; slots 4 to 18 come from TempFollow keys 5 to 19; slot 19 only receives the
        /// common set-point-off value.
        /// </summary>
        public PLCControllerClass[] TMPArray = new PLCControllerClass[20];
        /// <summary>
        /// Slots 0 to 14 come from sections AuxControl1 to AuxControl15 of the aux file; slot 15
        /// comes from the AuxControl keys in the main ini's RS485 section and gets address 0 when
        /// EnableControlAux is off.
        /// </summary>
        public PLCControllerClass[] PLCArray = new PLCControllerClass[16];
        public double ChillerIntervalS = 0;
        public double ChillerSetpointMin = -100;
        public double ChillerSetpointMax = 200;
        public DateTime ChillerNextTS = DateTime.MinValue;

        public PLCControllerClass PLCPressureAnode = new PLCControllerClass();
        public PLCControllerClass PLCPressureCathode = new PLCControllerClass();
        public bool PressureAnode420=false;
        public bool PressureCathode420=false;
        public int PressureAnodeDecimal = 0;
        public int PressureCathodeDecimal = 0;
        public double PressureAnodeDeadband = 0;
        public double PressureCathodeDeadband = 0;
        public double PressureAnodeScale=0;
        public double PressureCathodeScale=0;
        public double PressureAnodeScaleInput = 1;
        public double PressureCathodeScaleInput = 1;
        public double PressureAnodeOffset=0;
        public double PressureCathodeOffset=0;
        public double PressureClampScale=0;
        public double PressureClampOffset=0;
        public int PressureClampReform = 0;

        /// <summary>
        /// One entry per section Module1 to Module8 of the aux file, each with eight input scale
        /// and offset pairs.
        /// </summary>
        public SuperLogic8018ModuleClass[] SuperLogic8018Array = new SuperLogic8018ModuleClass[8];
        public E_Enable893 EnableAux893 = E_Enable893.None;
        public int Aux893AnodeAddr = 0;
        public int Aux893CathodeAddr = 0;
        public int Aux893HumidifierAddr = 0;
        public int Aux893PSRelayAddr = 0;
        public bool Aux893PSPowerUsed = false;
        public bool Aux893PSBoostUsed = false;
        public int Aux893PSLoadDigital = 0;
        public int Aux893PSPowerDigital = 0;
        public int Aux893PSBoostDigital = 0;
        /// <summary>
        /// Index i holds key AnodeGas(i+1)Digital, and the cathode array CathodeGas(i+1)Digital,
        /// from the Aux893 section.
        /// </summary>
        public int[] Aux893AnodeDigital = new int[8];
        public int[] Aux893CathodeDigital = new int[8];
        public int Aux893HumidifierAnodeDigital = 0;
        public int Aux893HumidifierCathodeDigital = 0;
        public int Aux893HumidifierFillDigital = 0;
        public int Aux893HumidifierDrainDigital = 0;

        public bool EnableAux894 = false;
        public int Aux894AnodeAddr = 0;
        public int Aux894CathodeAddr = 0;

        //Alarms
        public double AlarmPressureDelayS = 0.0;
        public bool AlarmPressureReduce = false;
        public bool ReverseZRef1 = false;
        public bool ReverseZRef2 = false;

        public int PSComPortNumber = -1;
        public int PSComBaud = 9600;
        public double PSRateMinE = 0.0;
        public double PSRateMaxE = 0.0;
        public double PSRateMinI = 0.0;
        public double PSRateMaxI = 0.0;

        /// <summary>
        /// Set once by the constructor; settings are written into its lg and la members as well as
        /// into this object's own fields.
        /// </summary>
        private readonly LoadShared shared;
        /// <summary>
        /// Everything is read here once and nothing reloads later. Block order matters: enable
        /// flags are read before tank lists are built and before controller addresses are cleared,
        /// and those cleared addresses are then used by the auto-setting and alarm rules further
        /// down.
        /// </summary>
        public LoadConfig(string aFcIni,LoadShared lh)
        {
            FcIni = aFcIni;
            shared = lh;

            TORVAVOConfigIni cfg = null;
            string yDir = Path.GetDirectoryName(aFcIni);
            // Lowercasing makes the Replace calls below match "fuelcell" whatever its case in the
            // given path.
            string yFile = Path.GetFileName(aFcIni).ToLower();

            // Example: a main file FuelCell2.ini lowercases to fuelcell2.ini and gives
            // FuelAux2.ini, FuelMixA2.ini and FuelMixC2.ini in the same folder. If the name holds
            // no "fuelcell", all three paths equal the lowercased main file name.
            string yGasAux = Path.Combine(yDir, yFile.Replace("fuelcell", "FuelAux"));
            string yGasMixA = Path.Combine(yDir, yFile.Replace("fuelcell", "FuelMixA"));
            string yGasMixC = Path.Combine(yDir, yFile.Replace("fuelcell", "FuelMixC"));

            int i;
            string s;

            // The first argument of every Read call is the value used when the key is absent,
            // which is why many fields pass their own current value to leave it unchanged.
            cfg = new TORVAVOConfigIni(aFcIni,false);
            SN = cfg.Read(0, "Program", "Unlock");
            PstatSN = cfg.Read(0, "Potentiostat", "SerialNo");
            PstatFraType = cfg.Read(E_FraType.Auto, "Impedance885", "Type");
            PstatFraAddress = cfg.Read(PstatFraAddress, "Impedance885", "Address");
            // These flags, like most switches below, are true only when the key equals exactly 1;
            // an absent key or any other number gives false.
            HasDemoMode = (cfg.Read(0, "Program", "DemoMode") == 1);
            Test890USB = (cfg.Read(0, "Program", "Test890USB") == 1);
            TestBench = (cfg.Read(0, "Program", "UseTestBench") == 1);
            // Test-bench setups build a log prefix from the ini file name minus its extension and
            // any "fuelcell" in any case, so FuelCellBench1.ini gives "Bench1: ", while plain
            // FuelCell.ini gives an empty prefix with no colon.
            if (TestBench)
            {
                LogName = Path.GetFileNameWithoutExtension(FcIni);
                LogName = Regex.Replace(LogName, "fuelcell", "", RegexOptions.IgnoreCase);
                if (LogName.Length > 0) LogName += ": ";
            }

            EnableLoadE = (cfg.Read(0, "Program", "EnableLoadE") == 1);
            // When Program EnableGas is anything but 1 (fallback 1), both sides start at None. The
            // System keys read next use the current value as fallback, so they can still switch
            // either side back on.
            if (cfg.Read(1, "Program", "EnableGas") != 1)
            {
                shared.lg.Anode.EnableGas = E_EnableGas.None;
                shared.lg.Cathode.EnableGas = E_EnableGas.None;
            }
            shared.lg.Anode.EnableGas = cfg.Read(shared.lg.Anode.EnableGas, "System", "EnableAnodeGas");
            shared.lg.Cathode.EnableGas = cfg.Read(shared.lg.Cathode.EnableGas, "System", "EnableCathodeGas");

            shared.lg.Anode.EnablePurge = cfg.Read(shared.lg.Anode.EnablePurge, "System", "EnableAnodePurge");
            shared.lg.Cathode.EnablePurge = cfg.Read(shared.lg.Cathode.EnablePurge, "System", "EnableCathodePurge");
            shared.lg.Anode.EnablePump = (cfg.Read(0, "System", "EnableAnodePump") == 1);
            shared.lg.Cathode.EnablePump = (cfg.Read(0, "System", "EnableCathodePump") == 1);
            shared.lg.Anode.EnablePurgePump = cfg.Read(shared.lg.Anode.EnablePurgePump, "System", "EnableAnodePumpPurge");
            shared.lg.Cathode.EnablePurgePump = cfg.Read(shared.lg.Cathode.EnablePurgePump, "System", "EnableCathodePurgePump");

            EnableTempA = (cfg.Read(0, "System", "EnableAnodeTemp") == 1);
            EnableTempC = (cfg.Read(0, "System", "EnableCathodeTemp") == 1);
            EnableTempCell = (cfg.Read(0, "System", "EnableCellTemp") == 1);
            EnableTempAux = (cfg.Read(0, "System", "EnableAuxTemp") == 1 );
            EnableTempAuxDisplay = (cfg.Read(0, "System", "EnableAuxTempDisplay") == 1);
            EnableControlAux = (cfg.Read(0, "System", "EnableControlAux") == 1);
            EnableBurpA = (cfg.Read(0, "System", "EnableAnodeBurp") == 1);
            EnableBurpC = (cfg.Read(0, "System", "EnableCathodeBurp") == 1);
            EnableZeroI = (cfg.Read(0, "System", "EnableZeroI") == 1);
            EnableLoadE = (cfg.Read(0, "System", "EnableLoadE") == 1);
            // Wet/dry output on a side is on when any of four keys is 1: the side's own WetDry
            // key, the shared EnableWetDry, the side's AuxOutput key, or the shared
            // EnableAuxOutput.
            EnableAnodeWetDry = ((cfg.Read(0, "System", "EnableAnodeWetDry") == 1) || (cfg.Read(0, "System", "EnableWetDry") == 1) || (cfg.Read(0, "System", "EnableAnodeAuxOutput") == 1)) || (cfg.Read(0, "System", "EnableAuxOutput") == 1);
            EnableCathodeWetDry = ((cfg.Read(0, "System", "EnableCathodeWetDry") == 1) || (cfg.Read(0, "System", "EnableWetDry") == 1) || (cfg.Read(0, "System", "EnableCathodeAuxOutput") == 1)) || (cfg.Read(0, "System", "EnableAuxOutput") == 1);
            shared.lg.Pressure.EnablePressure = cfg.Read(shared.lg.Pressure.EnablePressure, "System", "EnablePressure");
            // The anode tank list gets one Main tank whenever gas is enabled, plus a Pump tank
            // only when its channel key is above 0; mix tanks from the FuelMixA file may be
            // appended at the end of the constructor.
            if (shared.lg.Anode.EnableGas != E_EnableGas.None)
            {
                //mass flow controllers, the scale is cc per range value
                GasTankClass newTank = new GasTankClass(E_GasTank.Main);
                // Worked number: with the fallback 1000, Scale becomes 1000 / 1000 = 1.0; a
                // configured 200 gives 0.2.
                newTank.Scale = cfg.Read((double)1000, "ScaleInfo", "ScaleGasAnode") / 1000.0; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                newTank.Scale2 = cfg.Read((double)1000, "ScaleInfo", "ScaleGasAnode2") / 1000.0; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                newTank.Scale3 = cfg.Read((double)1000, "ScaleInfo", "ScaleGasAnode3") / 1000.0; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                newTank.Offsetcc = cfg.Read((double)0, "ScaleInfo", "OffsetGasAnode"); //first controller has backside constant

                // Only dual-range controllers read second and third channels; otherwise Valve2 and
                // Valve3 keep their GasTankClass starting values, which still go into Char2 and
                // Char3 below.
                if (shared.lg.Anode.EnableGas == E_EnableGas.DualRangeMainController)
                {
                    newTank.Valve2 = cfg.Read(0, "ScaleInfo", "ScaleGasAnode2Channel");
                    newTank.Valve3 = cfg.Read(0, "ScaleInfo", "ScaleGasAnode3Channel");
                }
                newTank.Char = "A";
                newTank.Char2 = newTank.Valve2.ToString();
                newTank.Char3 = newTank.Valve3.ToString();
                // Liquid controllers copy the pump MinV and OffsetV keys onto the main tank; the
                // pump tank below reads the same two keys again.
                if (shared.lg.Anode.EnableGas == E_EnableGas.LiquidMainController)
                {
                    newTank.MinV = cfg.Read(0.0, "ScaleInfo", "ScalePumpAnodeMinV");
                    newTank.OffsetV = cfg.Read(0.0, "ScaleInfo", "ScalePumpAnodeOffsetV");
                }
                shared.lg.Anode.TankList.Add(newTank);

                //pump
                newTank = new GasTankClass(E_GasTank.Pump);
                // Unlike the main tank, the pump scale is stored as read, with fallback 1.0 and no
                // division.
                newTank.Scale = cfg.Read(1.0, "ScaleInfo", "ScalePumpAnode");
                newTank.OffsetV = cfg.Read(0.0, "ScaleInfo", "ScalePumpAnodeOffsetV");
                newTank.MinV = cfg.Read(0.0, "ScaleInfo", "ScalePumpAnodeMinV");
                newTank.Valve = cfg.Read(0, "ScaleInfo", "ScalePumpAnodeChannel");
                newTank.Char = newTank.Valve.ToString();
                // A pump channel of 0, the fallback, means no pump tank is added.
                if (newTank.Valve > 0) shared.lg.Anode.TankList.Add(newTank);
            }

            // Same construction as the anode block, using the Cathode keys, the tank letter "C"
            // and the cathode tank list.
            if (shared.lg.Cathode.EnableGas != E_EnableGas.None)
            {
                //mass flow controllers, the scale is cc per range value
                GasTankClass newTank = new GasTankClass(E_GasTank.Main);
                newTank.Scale = cfg.Read((double)1000, "ScaleInfo", "ScaleGasCathode") / 1000.0; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                newTank.Scale2 = cfg.Read((double)1000, "ScaleInfo", "ScaleGasCathode2") / 1000.0; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                newTank.Scale3 = cfg.Read((double)1000, "ScaleInfo", "ScaleGasCathode3") / 1000.0; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                newTank.Offsetcc = cfg.Read((double)0, "ScaleInfo", "OffsetGasCathode"); //first controller has backside constant
                if (shared.lg.Cathode.EnableGas == E_EnableGas.DualRangeMainController)
                {
                    newTank.Valve2 = cfg.Read(0, "ScaleInfo", "ScaleGasCathode2Channel");
                    newTank.Valve3 = cfg.Read(0, "ScaleInfo", "ScaleGasCathode3Channel");
                }
                newTank.Char = "C";
                newTank.Char2 = newTank.Valve2.ToString();
                newTank.Char3 = newTank.Valve3.ToString();
                if (shared.lg.Cathode.EnableGas == E_EnableGas.LiquidMainController)
                {
                    newTank.MinV = cfg.Read(0.0, "ScaleInfo", "ScalePumpCathodeMinV");
                    newTank.OffsetV = cfg.Read(0.0, "ScaleInfo", "ScalePumpCathodeOffsetV");
                }
                shared.lg.Cathode.TankList.Add(newTank);

                //pump
                newTank = new GasTankClass(E_GasTank.Pump);
                newTank.Scale = cfg.Read(1.0, "ScaleInfo", "ScalePumpCathode");
                newTank.OffsetV = cfg.Read(0.0, "ScaleInfo", "ScalePumpCathodeOffsetV");
                newTank.MinV = cfg.Read(0.0, "ScaleInfo", "ScalePumpCathodeMinV");
                newTank.Valve= cfg.Read(0, "ScaleInfo", "ScalePumpCathodeChannel");
                newTank.Char = newTank.Valve.ToString();
                if (newTank.Valve > 0) shared.lg.Cathode.TankList.Add(newTank);
            }

            IniMaxIControl = cfg.Read(IniMaxIControl, "CellInfo", "MaxIControl");
            // MaxIRange falls back to the MaxIControl value just read, not to the field's 0, so
            // both are 1000 when neither key is set.
            IniMaxIRange = cfg.Read(IniMaxIControl, "CellInfo", "MaxIRange");

            //load resistor strings
            int xLoadType = cfg.Read(0, "CalibrateI", "LoadType");
            HasForceActiveLoadType = (xLoadType == 1);
            HasForcePassiveLoadType = (xLoadType == 2);

            // Keys "1", "2", and so on are read in order until one is absent or empty, with no
            // upper bound. Each value is "x,y", surrounding quotes removed; for example "0.5,20"
            // adds the point (0.5, 20), and numbers after the second are ignored.
            i = 1;
            while (true)
            {
                s = cfg.Read("", "CalibrateI", i.ToString()).Trim('"');
                if (s.Length == 0)
                {
                    break;
                }
                // A non-numeric part, or a value with only one number, throws; the message is
                // logged and reading stops, so points already added stay and any later keys are
                // ignored.
                try
                {
                    //add calibrate I points
                    double[] xPoint = s.Split(',').Select(double.Parse).ToArray();
                    CalibrateIPoints.Add( new CalibrateIClass( xPoint[0], xPoint[1]));
                }
                catch (Exception xe)
                {

                    MainWindowViewModel.LogStatusMessage("parsing CalibrateI " + s + " " + xe.Message);
                    break;
                }
                i++;
            }
            //add the default end point
            CalibrateIPoints.Add(new CalibrateIClass(10000000, 70.0));
            CalibrateISlope = cfg.Read(CalibrateISlope, "CalibrateI", "Slope");
            CalibrateICtrl = cfg.Read(CalibrateICtrl, "CalibrateI", "SlopeCtrl");
            CalibrateBWLow = cfg.Read(CalibrateBWLow, "CalibrateI", "BWLow");
            // The BWHigh fallback depends on the range read above: 3600 when MaxIRange is 250 or
            // more, otherwise 2400. The field's initial 3600 is never used as the fallback.
            if(IniMaxIRange>=250)
            CalibrateBWHigh = cfg.Read(3600.0, "CalibrateI", "BWHigh");
            else
            CalibrateBWHigh = cfg.Read(2400.0, "CalibrateI", "BWHigh");
            CalibrateBWZero = cfg.Read(0, "CalibrateI", "BWZero");
            CalibrateESlope = cfg.Read(CalibrateESlope, "CalibrateE", "Slope");
            CalibrateECtrl = cfg.Read(CalibrateECtrl, "CalibrateE", "SlopeCtrl");
            CalibratePSlope = cfg.Read(CalibratePSlope, "CalibrateP", "Slope");
            CalibratePCtrl = cfg.Read(CalibratePCtrl, "CalibrateP", "SlopeCtrl");

            // Every slot gets an object before any is configured, so the indexed writes and loops
            // below never meet null.
            for (int xIdx=0; xIdx<TMPArray.Length; xIdx++) TMPArray[xIdx] = new PLCControllerClass();
            for (int xIdx=0; xIdx<PLCArray.Length; xIdx++) PLCArray[xIdx] = new PLCControllerClass();

            TempLimitMin = cfg.Read(-1000000.0, "System", "EnableTempLimitMin");
            // Cell min and max alarms fall back to on; anode, cathode and aux fall back to max on
            // and min off.
            TMPArray[0].AlarmMinEnable = (cfg.Read(1, "System", "EnableCellTempMin") == 1);
            TMPArray[0].AlarmMaxEnable = (cfg.Read(1, "System", "EnableCellTempMax") == 1);
            TMPArray[1].AlarmMinEnable = (cfg.Read(0, "System", "EnableAnodeTempMin") == 1);
            TMPArray[1].AlarmMaxEnable = (cfg.Read(1, "System", "EnableAnodeTempMax") == 1);
            TMPArray[2].AlarmMinEnable = (cfg.Read(0, "System", "EnableCathodeTempMin") == 1);
            TMPArray[2].AlarmMaxEnable = (cfg.Read(1, "System", "EnableCathodeTempMax") == 1);
            TMPArray[3].AlarmMinEnable = (cfg.Read(0, "System", "EnableAuxTempMin") == 1);
            TMPArray[3].AlarmMaxEnable = (cfg.Read(1, "System", "EnableAuxTempMax") == 1);

            // Fallback addresses 0 to 3 match the slot index. Model, set mode and read mode are
            // cast directly from the stored integers.
            TMPArray[0].Address = cfg.Read(0, "RS485", "CellAddress");
            TMPArray[1].Address = cfg.Read(1, "RS485", "AnodeAddress");
            TMPArray[2].Address = cfg.Read(2, "RS485", "CathodeAddress");
            TMPArray[3].Address = cfg.Read(3, "RS485", "AuxAddress");
            TMPArray[0].Model = (E_PLCModel)cfg.Read(0, "RS485", "CellModel");
            TMPArray[1].Model = (E_PLCModel)cfg.Read(1, "RS485", "AnodeModel");
            TMPArray[2].Model = (E_PLCModel)cfg.Read(2, "RS485", "CathodeModel");
            TMPArray[3].Model = (E_PLCModel)cfg.Read(3, "RS485", "AuxModel");
            TMPArray[0].AlarmsShutOffTemp = (cfg.Read(1, "RS485", "CellAlarmMode") == 1);
            TMPArray[1].AlarmsShutOffTemp = (cfg.Read(1, "RS485", "AnodeAlarmMode") == 1);
            TMPArray[2].AlarmsShutOffTemp = (cfg.Read(1, "RS485", "CathodeAlarmMode") == 1);
            TMPArray[3].AlarmsShutOffTemp = (cfg.Read(1, "RS485", "AuxAlarmMode") == 1);
            TMPArray[0].Decimal = cfg.Read(0, "RS485", "CellDecimal");
            TMPArray[1].Decimal = cfg.Read(0, "RS485", "AnodeDecimal");
            TMPArray[2].Decimal = cfg.Read(0, "RS485", "CathodeDecimal");
            TMPArray[3].Decimal = cfg.Read(0, "RS485", "AuxDecimal");
            TMPArray[0].SetMode = (E_PLCSetMode)cfg.Read(0, "RS485", "CellSetMode");
            TMPArray[1].SetMode = (E_PLCSetMode)cfg.Read(0, "RS485", "AnodeSetMode");
            TMPArray[2].SetMode = (E_PLCSetMode)cfg.Read(0, "RS485", "CathodeSetMode");
            TMPArray[3].SetMode = (E_PLCSetMode)cfg.Read(0, "RS485", "AuxSetMode");
            TMPArray[0].SetScale = cfg.Read((double)1, "RS485", "CellSetScale");
            TMPArray[1].SetScale = cfg.Read((double)1, "RS485", "AnodeSetScale");
            TMPArray[2].SetScale = cfg.Read((double)1, "RS485", "CathodeSetScale");
            TMPArray[3].SetScale = cfg.Read((double)1, "RS485", "AuxSetScale");
            TMPArray[0].SetOffset = cfg.Read((double)0, "RS485", "CellSetOffset");
            TMPArray[1].SetOffset = cfg.Read((double)0, "RS485", "AnodeSetOffset");
            TMPArray[2].SetOffset = cfg.Read((double)0, "RS485", "CathodeSetOffset");
            TMPArray[3].SetOffset = cfg.Read((double)0, "RS485", "AuxSetOffset");
            TMPArray[0].ReadMode = (E_PLCReadMode)cfg.Read(0, "RS485", "CellReadMode");
            TMPArray[1].ReadMode = (E_PLCReadMode)cfg.Read(0, "RS485", "AnodeReadMode");
            TMPArray[2].ReadMode = (E_PLCReadMode)cfg.Read(0, "RS485", "CathodeReadMode");
            TMPArray[3].ReadMode = (E_PLCReadMode)cfg.Read(0, "RS485", "AuxReadMode");
            TMPArray[0].ReadScale = cfg.Read((double)1, "RS485", "CellReadScale");
            TMPArray[1].ReadScale = cfg.Read((double)1, "RS485", "AnodeReadScale");
            TMPArray[2].ReadScale = cfg.Read((double)1, "RS485", "CathodeReadScale");
            TMPArray[3].ReadScale = cfg.Read((double)1, "RS485", "AuxReadScale");
            TMPArray[0].ReadOffset = cfg.Read((double)0, "RS485", "CellReadOffset");
            TMPArray[1].ReadOffset = cfg.Read((double)0, "RS485", "AnodeReadOffset");
            TMPArray[2].ReadOffset = cfg.Read((double)0, "RS485", "CathodeReadOffset");
            TMPArray[3].ReadOffset = cfg.Read((double)0, "RS485", "AuxReadOffset");

            TMPArray[0].WatchdogEnable = cfg.Read(0, "Alarms", "CellWatchdogUse") == 1;
            TMPArray[1].WatchdogEnable = cfg.Read(0, "Alarms", "AnodeWatchdogUse") == 1;
            TMPArray[2].WatchdogEnable = cfg.Read(0, "Alarms", "CathodeWatchdogUse") == 1;
            TMPArray[3].WatchdogEnable = cfg.Read(0, "Alarms", "AuxWatchdogUse") == 1;
            TMPArray[0].WatchdogDeltaTMP = cfg.Read(2.0, "Alarms", "CellWatchdogDeltaTemp");
            TMPArray[1].WatchdogDeltaTMP = cfg.Read(2.0, "Alarms", "AnodeWatchdogDeltaTemp");
            TMPArray[2].WatchdogDeltaTMP = cfg.Read(2.0, "Alarms", "CathodeWatchdogDeltaTemp");
            TMPArray[3].WatchdogDeltaTMP = cfg.Read(2.0, "Alarms", "AuxWatchdogDeltaTemp");
            TMPArray[0].WatchdogDeltaTimeSec = cfg.Read(60.0, "Alarms", "CellWatchdogDeltaTime");
            TMPArray[1].WatchdogDeltaTimeSec = cfg.Read(60.0, "Alarms", "AnodeWatchdogDeltaTime");
            TMPArray[2].WatchdogDeltaTimeSec = cfg.Read(60.0, "Alarms", "CathodeWatchdogDeltaTime");
            TMPArray[3].WatchdogDeltaTimeSec = cfg.Read(60.0, "Alarms", "AuxWatchdogDeltaTime");
            TMPArray[0].WatchdogLimitTMP = cfg.Read(40.0, "Alarms", "CellWatchdogLimitTemp");
            TMPArray[1].WatchdogLimitTMP = cfg.Read(40.0, "Alarms", "AnodeWatchdogLimitTemp");
            TMPArray[2].WatchdogLimitTMP = cfg.Read(40.0, "Alarms", "CathodeWatchdogLimitTemp");
            TMPArray[3].WatchdogLimitTMP = cfg.Read(40.0, "Alarms", "AuxWatchdogLimitTemp");

            // TempSeparate turns true if any of the 20 slots has AlarmsShutOffTemp false. Slots 4
            // and up have not read their TempFollow keys yet, so they count with the values a new
            // PLCControllerClass starts with.
            shared.la.TempSeparate = false;
            double xTMPSetpointOffValue = cfg.Read((int)0, "Alarms", "Temperature");
            for (i = 0; i < TMPArray.Length; i++)
            {
                if (TMPArray[i].AlarmsShutOffTemp == false) shared.la.TempSeparate = true;
                // Every slot gets this common value; slots 4 to 18 are overwritten later by their
                // own TempFollow SetPointOff keys, leaving slot 19 with it.
                TMPArray[i].SetPointOffValue = xTMPSetpointOffValue;
            }

            //basic aux alarms
            PLCArray[15].Address = cfg.Read(0, "RS485", "AuxControlAddress");
            PLCArray[15].Model = (E_PLCModel)cfg.Read(0, "RS485", "AuxControlModel");
            PLCArray[15].Decimal = cfg.Read(0, "RS485", "AuxControlDecimal");
            PLCArray[15].SetMode = (E_PLCSetMode)cfg.Read(0, "RS485", "AuxControlSetMode");
            PLCArray[15].SetScale = cfg.Read(1.0, "RS485", "AuxControlSetScale");
            PLCArray[15].SetOffset = cfg.Read(0.0, "RS485", "AuxControlSetOffset");
            PLCArray[15].ReadMode = (E_PLCReadMode)cfg.Read(0, "RS485", "AuxControlReadMode");
            PLCArray[15].ReadScale = cfg.Read(1.0, "RS485", "AuxControlReadScale");
            PLCArray[15].ReadOffset = cfg.Read(0.0, "RS485", "AuxControlReadOffset");


            //disable if not there
            if (!EnableTempCell) TMPArray[0].Address = 0;
            if (!EnableTempA) TMPArray[1].Address = 0;
            if (!EnableTempC) TMPArray[2].Address = 0;
            if (!EnableTempAux && !EnableTempAuxDisplay) TMPArray[3].Address = 0;

            // The fallback -1 means no power-supply port; the aux file's PS relay address is
            // cleared later in that case.
            PSComPortNumber = cfg.Read(-1, "PowerSupply", "Port");
            PSComBaud = cfg.Read(9600, "PowerSupply", "Baud");
            PSRateMinE = cfg.Read(0.0, "PowerSupply", "RateMinE");
            PSRateMaxE = cfg.Read(6.0, "PowerSupply", "RateMaxE");
            PSRateMinI = cfg.Read(0.0, "PowerSupply", "RateMinI");
            PSRateMaxI = cfg.Read(100.0, "PowerSupply", "RateMaxI");

            LoadFraAddress = cfg.Read(1, "RS485", "InternalFRAAddress");
            LoadFraType = cfg.Read(E_FraType.Auto, "Impedance", "Type");

            //Auto Setting
            if (TMPArray[0].Address < 10) TMPArray[0].AlarmMaxEnable = false;
            // Zeroing the address is the only thing that disables slot 15; its other values stay
            // as read.
            if (EnableControlAux == false) PLCArray[15].Address = 0;
            // Covers slots 4 to 18 (the bound TMPArray.Length-1 is 19, exclusive), reading keys
            // named 5 to 19 in section TempFollow. Model falls back to 32 here, unlike slots 0 to
            // 3.
            for (i = 4; i < TMPArray.Length-1 ; i++)
            {
                PLCControllerClass xTH = TMPArray[i];

                xTH.Model = (E_PLCModel)cfg.Read(32, "TempFollow", "Model" + (i + 1).ToString());
                xTH.AlarmsShutOffTemp = (cfg.Read(1, "TempFollow", "AlarmMode" + (i + 1).ToString()) == 1);
                xTH.SetPointOffValue = cfg.Read((double)0, "TempFollow", "SetPointOff" + (i + 1).ToString());
                // The numbered value is space-separated: address, follow channel, multiplier,
                // offset, decimals, then optional set mode, set scale and set offset. Example "12
                // 3 1.5 0 1" gives address 12, channel 3, multiplier 1.5, offset 0 and 1 decimal.
                s = cfg.Read("", "TempFollow", (i + 1).ToString()).Trim('\"');
                if (s.Length > 0)
                {
                    try
                    {
                        double[] xTF = s.Split(' ').Select(double.Parse).ToArray();
                        // With fewer than five numbers nothing is assigned, since every later
                        // check needs more than five. Two spaces in a row yield an empty token,
                        // which throws and is only logged, leaving the slot as already set.
                        if (xTF.Length >= 5)
                        {
                            xTH.Address = (int)xTF[0];
                            xTH.FollowChannel = (int)xTF[1];
                            xTH.FollowMultiplier = xTF[2];
                            xTH.FollowOffset = xTF[3];
                            xTH.Decimal = (int)xTF[4];
                        }
                        if (xTF.Length > 5) xTH.SetMode = (E_PLCSetMode)(int)xTF[5];
                        // A set scale of 0 is skipped, so SetScale keeps its earlier value instead
                        // of becoming zero.
                        if (xTF.Length > 6) { double sca = xTF[6]; if (sca != 0) xTH.SetScale = sca; }
                        if (xTF.Length > 7) xTH.SetOffset = xTF[7];

                    }
                    catch (Exception xe)
                    {
                        MainWindowViewModel.LogErrorMessage("Parsing TempFollow " + s + " " + xe.Message);
                    }
                }
            }

            // AC200 is tried first; only when its port is 0 are the Huber240 keys read, and the
            // type switches only when that port is above 0. With neither configured the type stays
            // AC200, port 0, and interval, scale and max take the Huber240 fallbacks 2, 2 and 6.
            ChillerType = E_ChillerType.AC200;
            ChillerPort = cfg.Read(0, "AC200", "Port");
            ChillerIntervalS = cfg.Read((double)2, "AC200", "IntervalS");
            ChillerScale = cfg.Read((double)2, "AC200", "Scale");
            ChillerMax = cfg.Read((double)6, "AC200", "Max");
            if (ChillerPort == 0)
            {
                ChillerPort = cfg.Read(0, "Huber240", "Port");
                ChillerIntervalS = cfg.Read((double)2, "Huber240", "IntervalS");
                ChillerScale = cfg.Read((double)2, "Huber240", "Scale");
                ChillerMax = cfg.Read((double)6, "Huber240", "Max");
                if (ChillerPort > 0) ChillerType = E_ChillerType.Huber240;
            }

            // Pressure controllers are always set to manual read and set modes; only address,
            // model and decimals come from the ini, the address from RS485 and the rest from
            // PressureInfo.
            PLCPressureAnode.Address = cfg.Read(0, "RS485", "AnodePressureAddress");
            PLCPressureAnode.Model = (E_PLCModel)cfg.Read(32, "PressureInfo", "AnodeModel");
            PLCPressureAnode.Decimal = cfg.Read(0, "PressureInfo", "AnodeDecimal");
            PLCPressureAnode.ReadMode = E_PLCReadMode.Manual;
            PLCPressureAnode.SetMode = E_PLCSetMode.Manual;

            PLCPressureCathode.Address = cfg.Read(0, "RS485", "CathodePressureAddress");
            PLCPressureCathode.Model = (E_PLCModel)cfg.Read(32, "PressureInfo", "CathodeModel");
            PLCPressureCathode.Decimal = cfg.Read(0, "PressureInfo", "CathodeDecimal");
            PLCPressureCathode.ReadMode = E_PLCReadMode.Manual;
            PLCPressureCathode.SetMode = E_PLCSetMode.Manual;

            PressureAnode420 = (cfg.Read(0, "PressureInfo", "Anode420") == 1);
            PressureCathode420 = (cfg.Read(0, "PressureInfo", "Cathode420") == 1);
            PressureAnodeDecimal = cfg.Read(0, "PressureInfo", "AnodeDecimal");
            PressureCathodeDecimal = cfg.Read(0, "PressureInfo", "CathodeDecimal");
            // 0.1 is added to the configured band, so the fallback 0.2 becomes 0.3.
            PressureAnodeDeadband = cfg.Read(0.2, "PressureInfo", "AnodePressureband")+0.1;
            PressureCathodeDeadband = cfg.Read(0.2, "PressureInfo", "CathodePressureband") + 0.1;
            PressureAnodeScaleInput = cfg.Read(1.0, "PressureInfo", "AnodePressureScaleInput");
            PressureCathodeScaleInput = cfg.Read(1.0, "PressureInfo", "CathodePressureScaleInput");
            PressureAnodeScale = cfg.Read(50.0, "PressureInfo", "AnodePressureScale");
            PressureCathodeScale = cfg.Read(50.0, "PressureInfo", "CathodePressureScale"); ;
            PressureClampScale = cfg.Read(50.0, "PressureInfo", "ClampScale");
            // Full-scale values are stored as reciprocals: the fallback 50 gives 100 / 50 = 2 for
            // anode and cathode and 5.0 / 50 = 0.1 for the clamp. A value of 0 or below is kept as
            // read, so no division by zero happens.
            if (PressureAnodeScale > 0) PressureAnodeScale = 100 / PressureAnodeScale;
            if (PressureCathodeScale > 0) PressureCathodeScale = 100 / PressureCathodeScale;
            if (PressureClampScale > 0) PressureClampScale = 5.0 / PressureClampScale;
            PressureAnodeOffset = cfg.Read(0.0, "PressureInfo", "AnodePressureOffset");
            PressureCathodeOffset = cfg.Read(0.0, "PressureInfo", "CathodePressureOffset");
            PressureClampOffset = cfg.Read(0.0, "PressureInfo", "ClampOffset");
            PressureClampReform = cfg.Read(0, "PressureInfo", "ClampChannel");

            AlarmPressureDelayS = cfg.Read(0.0, "Alarms", "AlarmPressureDelayS");
            AlarmPressureReduce = (cfg.Read(1, "Alarms", "PressureMode") == 1);

            //alarm args
            foreach (E_AlmSetType xKey in shared.la.AlmStateDict.Keys)
            {
                shared.la.AlmStateDict[xKey] = (E_AlarmIniActions)cfg.Read((int)shared.la.AlmStateDict[xKey], "Alarms", "Mode" + ((int)xKey).ToString());
                shared.la.AlmStatePolarityPos[xKey] = (cfg.Read(1, "Alarms", "Polarity" + ((int)xKey).ToString()) == 1);
            }
            shared.la.TempSetback = (cfg.Read(0, "Alarms", "TemperatureMode") == 1);
            shared.la.TempRamp = (cfg.Read(0, "Alarms", "TemperatureRamp") == 1);
            shared.la.CableAlarm = (cfg.Read((int)0, "Alarms", "CableAlarm") == 1);

            //alarms that must be enabled
            shared.la.AlmStateDict[E_AlmSetType.EStop] = E_AlarmIniActions.RemoveLFT;
            shared.la.AlmStateDict[E_AlmSetType.HostComms] = E_AlarmIniActions.RemoveLFT;

            //adjust defaults for backward compatibility
            if (shared.la.AlmStateDict[E_AlmSetType.CellTemperature] == E_AlarmIniActions.RemoveL) shared.la.AlmStateDict[E_AlmSetType.CellTemperature] = E_AlarmIniActions.RemoveL_RemoveSoftT;
            if (shared.la.AlmStateDict[E_AlmSetType.CellTemperature] == E_AlarmIniActions.RemoveLF) shared.la.AlmStateDict[E_AlmSetType.CellTemperature] = E_AlarmIniActions.RemoveLFT;
            if (TMPArray[0].Address == 0) shared.la.AlmStateDict[E_AlmSetType.CellTemperature] = E_AlarmIniActions.None;

            //use setpoints for alarms when using setback
            if (shared.la.TempSetback == true && shared.la.TempSeparate == false)
            {
                for (int xIdx=0; xIdx<12; xIdx++)
                {
                    switch (shared.la.AlmStateDict[(E_AlmSetType)xIdx])
                    {
                        case E_AlarmIniActions.RemoveL:
                            shared.la.AlmStateDict[(E_AlmSetType)xIdx] = E_AlarmIniActions.RemoveL_RemoveSoftT;
                            break;
                        case E_AlarmIniActions.RemoveLF:
                            shared.la.AlmStateDict[(E_AlmSetType)xIdx] = E_AlarmIniActions.RemoveLFT;
                            break;
                        case E_AlarmIniActions.EnterStandby:
                            shared.la.AlmStateDict[(E_AlmSetType)xIdx] = E_AlarmIniActions.RemoveLFT;
                            break;
                        case E_AlarmIniActions.EnterStandby_FuelOff:
                            shared.la.AlmStateDict[(E_AlmSetType)xIdx] = E_AlarmIniActions.RemoveLFT;
                            break;
                    }
                }
            }

            //others

            TORVAVOConfigIni cfgAux = new TORVAVOConfigIni(yGasAux,false);
            for (i = 0; i < 15; i++)
            {
                string sect = "AuxControl" + (i + 1).ToString();
                PLCControllerClass plc = PLCArray[i];
                plc.Address = cfgAux.Read(0, sect, "RS485Address");
                plc.Model = (E_PLCModel)(cfgAux.Read(32, sect, "Model"));
                plc.Decimal = cfgAux.Read(0, sect, "Decimal");
                plc.SetMode = (E_PLCSetMode)(cfgAux.Read(0, sect, "SetMode"));
                plc.SetScale = cfgAux.Read(1.0, sect, "SetScale");
                plc.SetOffset = cfgAux.Read(0.0, sect, "SetOffset");
                plc.ReadMode = (E_PLCReadMode)(cfgAux.Read(0, sect, "ReadMode"));
                plc.ReadScale = cfgAux.Read(1.0, sect, "ReadScale");
                plc.ReadOffset = cfgAux.Read(0.0, sect, "ReadOffset");
            }

            for (i = 0; i < 8; i++)
            {
                //i is 0-based, so Module1=0
                string sect = "Module" + (i + 1).ToString();
                SuperLogic8018Array[i] = new SuperLogic8018ModuleClass();
                SuperLogic8018Array[i].Address = cfgAux.Read(0, sect, "RS485Address");
                // Gain falls back to -1 when the module has no Gain key.
                SuperLogic8018Array[i].Gain = cfgAux.Read((int)-1, sect, "Gain");

                int j;
                for (j = 0; j < 8; j++)
                {
                    // Keys run from Input1Scale to Input8Scale with matching Offset keys; Inputs
                    // is indexed 0 to 7.
                    SuperLogic8018Array[i].Inputs[j].Scale = cfgAux.Read(1.0, sect, "Input" + (j + 1).ToString() + "Scale");
                    SuperLogic8018Array[i].Inputs[j].Offset = cfgAux.Read(0.0, sect, "Input" + (j + 1).ToString() + "Offset");
                }
            }
            // The field's initial None is the fallback; the check below compares both values as
            // integers.
            EnableAux893 = cfgAux.Read(EnableAux893, "Aux893", "ControlType");
            Aux893AnodeAddr = cfgAux.Read(0, "Aux893", "AnodeAddress");
            Aux893CathodeAddr = cfgAux.Read(0, "Aux893", "CathodeAddress");
            // Control type None zeroes both device addresses even when the file gives them.
            if ((int)EnableAux893 == (int)E_Enable893.None)
            {
                Aux893AnodeAddr = 0; //disable device address if disabled
                Aux893CathodeAddr = 0;
            }
            Aux893HumidifierAddr = cfgAux.Read(0, "Aux893", "HumidifierAddress");
            // The humidifier address is kept only when HumidifierUsed is exactly 1.
            if (cfgAux.Read(0, "Aux893", "HumidifierUsed") != 1) Aux893HumidifierAddr = 0;

            for (i = 0; i < 8; i++)
            {
                Aux893AnodeDigital[i] = cfgAux.Read(0, "Aux893", "AnodeGas" + (i + 1).ToString() + "Digital");
                Aux893CathodeDigital[i] = cfgAux.Read(0, "Aux893", "CathodeGas" + (i + 1).ToString() + "Digital");
            }

            Aux893HumidifierAnodeDigital = cfgAux.Read(0, "Aux893", "HumidifierAnodeDigital");
            Aux893HumidifierCathodeDigital = cfgAux.Read(0, "Aux893", "HumidifierCathodeDigital");
            Aux893HumidifierFillDigital = cfgAux.Read(0, "Aux893", "HumidifierFillDigital");
            Aux893HumidifierDrainDigital = cfgAux.Read(0, "Aux893", "HumidifierDrainDigital");

            Aux893PSRelayAddr = cfgAux.Read(0, "AuxPSRelay", "Address");
            // Without a power-supply port (-1) the relay address becomes 0; any relay address of 0
            // or below then clears PowerUsed and BoostUsed, whatever the file said.
            if (PSComPortNumber == -1) Aux893PSRelayAddr = 0;
            Aux893PSLoadDigital = cfgAux.Read(0, "AuxPSRelay", "LoadDigital");
            Aux893PSPowerDigital = cfgAux.Read(0, "AuxPSRelay", "PowerDigital");
            Aux893PSBoostDigital = cfgAux.Read(0, "AuxPSRelay", "BoostDigital");
            Aux893PSPowerUsed = (cfgAux.Read(0, "AuxPSRelay", "PowerUsed") == 1);
            Aux893PSBoostUsed = (cfgAux.Read(0, "AuxPSRelay", "BoostUsed") == 1);
            //clear power and boost if the aux psrelay is disabled (no address)
            if (Aux893PSRelayAddr <= 0)
            {
                Aux893PSPowerUsed = false;
                Aux893PSBoostUsed = false;
            }

            // Enabled only for ControlType 1; both addresses are read either way.
            EnableAux894 = (cfgAux.Read(0, "Aux894", "ControlType") == 1);
            Aux894AnodeAddr = cfgAux.Read(0, "Aux894", "AnodeAddress");
            Aux894CathodeAddr = cfgAux.Read(0, "Aux894", "CathodeAddress");

            // Mix tanks are read only for sides set to SingleMainController, from the derived
            // FuelMixA file, and only when its ReformerType is 1. cfg is reassigned here, so the
            // main ini object is no longer held.
            if (shared.lg.Anode.EnableGas == E_EnableGas.SingleMainController)
            {
                cfg = new TORVAVOConfigIni(yGasMixA,false);
                shared.lg.Anode.EnableMix = (cfg.Read(0, "Program", "ReformerType") == 1);
                if (shared.lg.Anode.EnableMix)
                {
                    // Up to five tanks, TankGas1 to TankGas5, each typed by casting the index to
                    // E_GasTank. FlowScale values are divided by 5, so a FlowScale of 1000 gives
                    // Scale 200.
                    for (i = 0; i < 5; i++)
                    {
                        string sec = ("TankGas" + (i + 1).ToString());
                        GasTankClass newTank = new GasTankClass((E_GasTank)i);
                        newTank.TankName = cfg.Read("", sec, "TankName");
                        newTank.PPM = cfg.Read((double)0, sec, "ComponentConc");
                        newTank.Scale = cfg.Read((double)0, sec, "FlowScale") / (double)5; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                        newTank.Valve = cfg.Read((int)0, sec, "ValveNo");
                        newTank.Scale2 = cfg.Read((double)0, sec, "FlowScale2") / (double)5; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                        newTank.Valve2 = cfg.Read((int)0, sec, "ValveNo2");
                        newTank.Scale3 = cfg.Read((double)0, sec, "FlowScale3") / (double)5; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                        newTank.Valve3 = cfg.Read((int)0, sec, "ValveNo3");
                        newTank.Offsetcc = cfg.Read((double)0, sec, "FlowOffset"); //first controller has backside constant


                        // A zero FlowScale zeroes all three valves, so the Valve > 0 test below
                        // drops the tank; a tank with a scale but ValveNo 0 is dropped too.
                        if (newTank.Scale == 0)
                        {
                            newTank.Valve = 0;
                            newTank.Valve2 = 0;
                            newTank.Valve3 = 0;
                        }
                        newTank.Char = newTank.Valve.ToString();
                        newTank.Char2 = newTank.Valve2.ToString();
                        newTank.Char3 = newTank.Valve3.ToString();
                        if (newTank.Valve > 0) shared.lg.Anode.TankList.Add(newTank);
                    }
                }
            }

            // Same steps as the anode mix block, but from the FuelMixC file and into the cathode
            // tank list.
            if (shared.lg.Cathode.EnableGas == E_EnableGas.SingleMainController)
            {
                cfg = new TORVAVOConfigIni(yGasMixC,false);
                shared.lg.Cathode.EnableMix = (cfg.Read(0, "Program", "ReformerType") == 1);
                if (shared.lg.Cathode.EnableMix)
                {
                    for (i = 0; i < 5; i++)
                    {
                        string sec = ("TankGas" + (i + 1).ToString());
                        GasTankClass newTank = new GasTankClass((E_GasTank)i);

                        newTank.TankName = cfg.Read("", sec, "TankName");
                        newTank.PPM = cfg.Read((double)0, sec, "ComponentConc");
                        newTank.Scale = cfg.Read((double)0, sec, "FlowScale") / (double)5; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                        newTank.Valve = cfg.Read((int)0, sec, "ValveNo");
                        newTank.Scale2 = cfg.Read((double)0, sec, "FlowScale2") / (double)5; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                        newTank.Valve2 = cfg.Read((int)0, sec, "ValveNo2");
                        newTank.Scale3 = cfg.Read((double)0, sec, "FlowScale3") / (double)5; //convert range of 1 to 1000 cc/min full scale to range 0.001 to 1 A/cc
                        newTank.Valve3 = cfg.Read((int)0, sec, "ValveNo3");
                        newTank.Offsetcc = cfg.Read((double)0, sec, "FlowOffset"); //first controller has backside constant

                        if (newTank.Scale == 0)
                        {
                            newTank.Valve = 0;
                            newTank.Valve2 = 0;
                            newTank.Valve3 = 0;
                        }
                        newTank.Char = newTank.Valve.ToString();
                        newTank.Char2 = newTank.Valve2.ToString();
                        newTank.Char3 = newTank.Valve3.ToString();
                        if (newTank.Valve > 0) shared.lg.Cathode.TankList.Add(newTank);
                    }
                }
            }
        }

        //used by cal window
        public void SavePstatSNToIni(int port)
        {
            // Reopens the main ini, writes the given number as Potentiostat SerialNo and saves.
            // The PstatSN field is not changed; the new value takes effect only when a LoadConfig
            // is built again.
            var cfg = new TORVAVOConfigIni(FcIni,false);
            cfg.Write(port, "Potentiostat", "SerialNo");
            cfg.Save();
        }

        //used by cal window
        public void SavePSPortToIni(int port)
        {
            // Writes PowerSupply Port in the main ini; PSComPortNumber keeps its old value until
            // the file is loaded again.
            var cfg = new TORVAVOConfigIni(FcIni,false);
            cfg.Write(port, "PowerSupply", "Port");
            cfg.Save();
        }

        //used by cal window
        public void SaveCtrlISlopeToIni(double aSlope)
        {
            // Writes CalibrateI Slope in the main ini; CalibrateISlope in memory is not changed by
            // this call.
            var cfg = new TORVAVOConfigIni(FcIni,false);
            cfg.Write(aSlope, "CalibrateI", "Slope");
            cfg.Save();
        }
    }
}
