/*
 * Holds one cell-setup experiment item as observable parameter objects: cell and aux temperatures
 * with their limits and ramp, current, voltage and power limits, a shutdown voltage, a dew-point
 * limit, the iR option, surface area and stack number. One constructor builds defaults from the
 * instrument rate limits in InstrInfo, and the other copies an earlier item. ExtraValidation
 * checks the ordering of related values and raises one focus flag for the view. LoadFromConfig and
 * SaveToConfig move every Value through a config section under its NameSave key. RunStart copies
 * the values into the shared AcquireRunState and sends them to the torvavo890 device.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;
using FuelCell5.Models;
using System.Collections.Generic;

namespace FuelCell5.ViewModels
{
    public partial class ExpCell_DVM : ExpItem
    {
        #region [=== Members ===]
        // direct properties
        [ObservableProperty] private ParamF _cellTemp;
        [ObservableProperty] private ParamF _cellTempMin;
        [ObservableProperty] private ParamF _cellTempMax;
        [ObservableProperty] private ParamF _cellTempRamp;
        [ObservableProperty] private ParamF _auxTemp;
        [ObservableProperty] private ParamF _auxTempMin;
        [ObservableProperty] private ParamF _auxTempMax;
        [ObservableProperty] private ParamF _surfaceArea;
        [ObservableProperty] private ParamI _stackNumber;
        [ObservableProperty] private ParamF _minimumI;
        [ObservableProperty] private ParamF _maximumI;
        [ObservableProperty] private ParamF _minimumE;
        [ObservableProperty] private ParamF _maximumE;
        [ObservableProperty] private ParamF _shutDownE;
        [ObservableProperty] private ParamF _minimumP;
        [ObservableProperty] private ParamF _maximumP;
        [ObservableProperty] private ParamF _maximumDP;
        [ObservableProperty] private ParamB _useIR;
        /// <summary>
        /// Set once in the constructor from IIO switches, or copied from the earlier item; nothing
        /// in this class changes them afterwards.
        /// </summary>
        [ObservableProperty] private bool _enableMaxDP;
        [ObservableProperty] private bool _enableTempRamp;
        /// <summary>
        /// These five NeedsFocus flags are cleared and then set by ExtraValidation; after a call,
        /// at most one of them is true.
        /// </summary>
        [ObservableProperty] private bool _cellTempMaxNeedsFocus;
        [ObservableProperty] private bool _auxTempMaxNeedsFocus;
        [ObservableProperty] private bool _minimumENeedsFocus;
        [ObservableProperty] private bool _minimumINeedsFocus;
        [ObservableProperty] private bool _minimumPNeedsFocus;
        /// <summary>
        /// Always the inverse of the constructor's isvis argument. In the first constructor it
        /// decides whether SurfaceArea and StackNumber are created here or taken from
        /// IIO.Mwvm.ExpCell.
        /// </summary>
        [ObservableProperty] private bool _isControlEditable;
        [ObservableProperty] private bool _isCellTempVisible;
        [ObservableProperty] private bool _isAuxTempVisible;
        [ObservableProperty] private bool _isAuxTempDisplayVisible;
        #endregion

        #region [=== Constructors ===]
        /// <summary>
        /// isvis defaults to true, which shows the copy-to-background control and makes the item
        /// read-only. Most parameters take their limits from the instrument's rate objects, so
        /// valid ranges follow the connected hardware.
        /// </summary>
        public ExpCell_DVM(bool isvis = true) : base("Cell")
        {
            ExpType = eExpType.Cell;

            CellTemp = new(10, "Cell Temp", "Cell (C)", "Cell Temperature (C)", "Cell Temperature",
                InstrInfo.GetInstance.RateCellTemp);
            CellTempMin = new(0, "Minimum Temp", "Cell Min (C)", "Minimum Temp (C)", 
                $"Shut down system if temperature is exceeded",
                InstrInfo.GetInstance.RateCellTemp);
            CellTempMax = new(50, "Maximum Temp", "Cell Max (C)", "Maximum Temp (C)", 
                $"Shut down system if temperature is exceeded",
                InstrInfo.GetInstance.RateCellTemp);
            // Limits are 0 to 100 inclusive. Its description says 0 means no ramp.
            CellTempRamp = new ParamF(10, "Cell Ramp", "Ramp (sec/C)", "Temperature Ramp Rate (sec/C)",
                "Temperature Ramp Rate (0=no ramp)", new ParamLimits<double>(0.0, ">=", 100.0, "<="));
            AuxTemp = new(0, "Aux Temp", "Aux (C)", "Aux Temperature (C)", "Aux Temperature",
                InstrInfo.GetInstance.RateCellTemp);
            AuxTempMin = new(0, "Aux TempMin", "Aux Min (C)", "Minimum Temp (C)",
                $"Shut down system if temperature is exceeded",
                InstrInfo.GetInstance.RateCellTemp);
            AuxTempMax = new(50, "Aux TempMax", "Aux Max (C)", "Maximum Temp (C)",
                $"Shut down system if temperature is exceeded",
                InstrInfo.GetInstance.RateCellTemp);
            MinimumI = new(0.01, "Minimum I", "MinI (A)", "Minimum Current (Amps)", "Minimum control current",
                InstrInfo.GetInstance.LoadRateI);
            // The default maximum is the top of the instrument's current range, so a new item
            // starts with the full range allowed.
            MaximumI = new(InstrInfo.GetInstance.LoadRateI.MaxVal, "Maximum I", "MaxI (A)", "Maximum Current (Amps)", 
                "Maximum control current", InstrInfo.GetInstance.LoadRateI);
            MinimumE = new(0.4, "Minimum E", "MinE (V)", "Minimum Voltage (Volts)", "Minimum control voltage",
                InstrInfo.GetInstance.LoadRateE);
            MaximumE = new(10, "Maximum E", "MaxE (V)", "Maximum Voltage (Volts)", "Maximum control voltage",
                InstrInfo.GetInstance.LoadRateE);
            ShutDownE = new(0.3, "ShutDown E", "ShutE (V)", "ShutDown Voltage (Volts)", 
                $"Shut down system if potential is below this value",
                InstrInfo.GetInstance.LoadRateE);
            MinimumP = new(0.01, "Minimum P", "MinP (W)", "Minimum Power (Watts)", "Minimum control power",
                InstrInfo.GetInstance.LoadRateP);
            MaximumP = new(InstrInfo.GetInstance.LoadRateP.MaxVal, "Maximum P", "MaxP (W)", "Maximum Power (Watts)", 
                "Maximum control power", InstrInfo.GetInstance.LoadRateP);
            // Limited to 0 to 120 inclusive, independent of instrument rates.
            MaximumDP = new(100, "Maximum DP", "MaxDP (C)", "Maximum Dew Point (C)",
                $"If exceeded, create alarm and remove wet gas", new ParamLimits<double>(0, ">=", 120.0, "<="));
            UseIR = new(true, "Use IR", "Use IR", "",
                    "Use Current Interrupts to measure iR compensated potentials");

            // True if either the cell or the aux ramp is enabled, because both share the single
            // CellTempRamp value (see RunStart).
            EnableTempRamp = IIO.EnableCellTempRamp || IIO.EnableAuxTempRamp;
            EnableMaxDP = IIO.EnableAux892Dewpoint;
            CellTempMaxNeedsFocus = false;
            AuxTempMaxNeedsFocus = false;
            MinimumENeedsFocus = false;
            MinimumINeedsFocus = false;
            MinimumPNeedsFocus = false;

            // With isvis true, IsControlEditable is false; with isvis false, it is true.
            IsCopyToBkgndVisible = isvis;
            IsControlEditable = !isvis;
            IsCellTempVisible = IIO.EnableCellTemp;
            IsAuxTempVisible = IIO.EnableAuxTemp;
            IsAuxTempDisplayVisible = IIO.EnableAuxTempDisplay;

            // Replaces the long names given above with the names held by IIO, each followed by "
            // (C)".
            CellTemp.NameLong = IIO.CellTempNameLong + " (C)";
            AuxTemp.NameLong = IIO.AuxTempNameLong + " (C)";

            if (IsControlEditable)
            {
                // Surface area must be greater than 0 and at most 10000. Stack number must be 1 to
                // 100 inclusive.
                SurfaceArea = new(1, "Surface Area", "cm\u00b2", "Surface Area (cm\u00b2)", "Surface area per electrode in the stack",
                    new ParamLimits<double>(0, ">", 10000.0, "<="));
                StackNumber = new(1, "Stack Number", "", "Stack Number", "Number of cells in the stack",
                    new ParamLimits<int>(1, ">=", 100, "<="));
            }
            else
            {
                // Read-only items take these two objects from IIO.Mwvm.ExpCell, so IIO.Mwvm and
                // its ExpCell must already exist when such an item is built.
                SurfaceArea = IIO.Mwvm.ExpCell.SurfaceArea;
                StackNumber = IIO.Mwvm.ExpCell.StackNumber;
            }
        }

        /// <summary>
        /// Each parameter is rebuilt through its own copy constructor from the earlier item. The
        /// focus and enable flags are copied as plain values.
        /// </summary>
        public ExpCell_DVM(ExpCell_DVM prev, bool isvis = true) : base(prev)
        {
            CellTemp = new(prev.CellTemp);
            CellTempMin = new(prev.CellTempMin);
            CellTempMax = new(prev.CellTempMax);
            CellTempRamp = new(prev.CellTempRamp);
            AuxTemp = new(prev.AuxTemp);
            AuxTempMin = new(prev.AuxTempMin);
            AuxTempMax = new(prev.AuxTempMax);
            MinimumI = new(prev.MinimumI);
            MaximumI = new(prev.MaximumI);
            MinimumE = new(prev.MinimumE);
            MaximumE = new(prev.MaximumE);
            ShutDownE = new(prev.ShutDownE);
            MinimumP = new(prev.MinimumP);
            MaximumP = new(prev.MaximumP);
            MaximumDP = new(prev.MaximumDP);
            UseIR = new(prev.UseIR);

            EnableTempRamp = prev.EnableTempRamp;
            EnableMaxDP = prev.EnableMaxDP;
            CellTempMaxNeedsFocus = prev.CellTempMaxNeedsFocus;
            AuxTempMaxNeedsFocus = prev.AuxTempMaxNeedsFocus;
            MinimumENeedsFocus = prev.MinimumENeedsFocus;
            MinimumINeedsFocus = prev.MinimumINeedsFocus;
            MinimumPNeedsFocus = prev.MinimumPNeedsFocus;

            // Visibility and editability come from the isvis argument and the current IIO
            // switches, not from prev. A copy therefore reflects the present configuration.
            IsCopyToBkgndVisible = isvis;
            IsControlEditable = !isvis;
            IsCellTempVisible = IIO.EnableCellTemp;
            IsAuxTempVisible = IIO.EnableAuxTemp;
            IsAuxTempDisplayVisible = IIO.EnableAuxTempDisplay;

            // Unlike the first constructor, these always come from IIO.Mwvm.ExpCell, even when
            // isvis is false and the item is editable.
            SurfaceArea = IIO.Mwvm.ExpCell.SurfaceArea;
            StackNumber = IIO.Mwvm.ExpCell.StackNumber;
        }
        #endregion

        #region [=== Methods ===]
        #region [--- Public ---]
        public override bool ExtraValidation(object o = null)
        {
            bool rv = true;     // return value

            // Cleared first so a flag from an earlier failed call does not linger after the value
            // is corrected.
            CellTempMaxNeedsFocus = false;
            AuxTempMaxNeedsFocus = false;
            MinimumENeedsFocus = false;
            MinimumINeedsFocus = false;
            MinimumPNeedsFocus = false;
            if (IsCellTempVisible && CellTempMax.Value < CellTemp.Value)
            {
                MsgUtils.WarnBox("Temperature Maximum must be higher than the setpoint temperature", "Cell Temperature");
                CellTempMaxNeedsFocus = true;
                rv = false;
            }
            else if (IsAuxTempVisible && IsAuxTempDisplayVisible && AuxTempMax.Value < AuxTemp.Value)
            {
                // The aux temperature is checked only when both the aux temperature and its
                // display are enabled.
                MsgUtils.WarnBox("Temperature Maximum must be higher than the setpoint temperature", "Aux Temperature");
                AuxTempMaxNeedsFocus = true;
                rv = false;
            }
            else if (MinimumE.Value >= MaximumE.Value)
            {
                MsgUtils.WarnBox("Minimum E must be less than Maximum E", "Cell Potential");
                MinimumENeedsFocus = true;
                rv = false;
            }
            else if (MinimumI.Value >= MaximumI.Value)
            {
                MsgUtils.WarnBox("Minimum I must be less than Maximum I", "Cell Current");
                MinimumINeedsFocus = true;
                rv = false;
            }
            else if (MinimumP.Value >= MaximumP.Value)
            {
                MsgUtils.WarnBox("Minimum P must be less than Maximum P", "Cell Power");
                MinimumPNeedsFocus = true;
                rv = false;
            }

            return rv;
        }
        #endregion

        #region [--- Internal ---]
        /// <summary>
        /// The base section is read first. Each Read receives the current value as its default, so
        /// a missing key leaves the constructor or copy value in place. The type arguments must
        /// match those used in SaveToConfig for the same key.
        /// </summary>
        public override void LoadFromConfig(JalteMex.TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);

            CellTemp.Value = aCfg.Read<double>(CellTemp.Value, aSection, CellTemp.NameSave);
            CellTempMin.Value = aCfg.Read<double>(CellTempMin.Value, aSection, CellTempMin.NameSave);
            CellTempMax.Value = aCfg.Read<double>(CellTempMax.Value, aSection, CellTempMax.NameSave);
            CellTempRamp.Value = aCfg.Read<double>(CellTempRamp.Value, aSection, CellTempRamp.NameSave);
            AuxTemp.Value = aCfg.Read<double>(AuxTemp.Value, aSection, AuxTemp.NameSave);
            AuxTempMin.Value = aCfg.Read<double>(AuxTempMin.Value, aSection, AuxTempMin.NameSave);
            AuxTempMax.Value = aCfg.Read<double>(AuxTempMax.Value, aSection, AuxTempMax.NameSave);
            SurfaceArea.Value = aCfg.Read<double>(SurfaceArea.Value, aSection, SurfaceArea.NameSave);
            StackNumber.Value = aCfg.Read<int>(StackNumber.Value, aSection, StackNumber.NameSave);
            MinimumI.Value = aCfg.Read<double>(MinimumI.Value, aSection, MinimumI.NameSave);
            MaximumI.Value = aCfg.Read<double>(MaximumI.Value, aSection, MaximumI.NameSave);
            MinimumE.Value = aCfg.Read<double>(MinimumE.Value, aSection, MinimumE.NameSave);
            MaximumE.Value = aCfg.Read<double>(MaximumE.Value, aSection, MaximumE.NameSave);
            ShutDownE.Value = aCfg.Read<double>(ShutDownE.Value, aSection, ShutDownE.NameSave);
            MinimumP.Value = aCfg.Read<double>(MinimumP.Value, aSection, MinimumP.NameSave);
            MaximumP.Value = aCfg.Read<double>(MaximumP.Value, aSection, MaximumP.NameSave);
            MaximumDP.Value = aCfg.Read<double>(MaximumDP.Value, aSection, MaximumDP.NameSave);
            UseIR.Value = aCfg.Read<bool>(UseIR.Value, aSection, UseIR.NameSave);
            // CopyBackground comes from the base class but is also read here under its own
            // NameSave key.
            CopyBackground.Value = aCfg.Read<bool>(CopyBackground.Value, aSection, CopyBackground.NameSave);
        }

        /// <summary>
        /// Mirrors LoadFromConfig key for key and type for type, so a save followed by a load
        /// restores the same values.
        /// </summary>
        public override void SaveToConfig(JalteMex.TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);

            aCfg.Write<double>(CellTemp.Value, aSection, CellTemp.NameSave);
            aCfg.Write<double>(CellTempMin.Value, aSection, CellTempMin.NameSave);
            aCfg.Write<double>(CellTempMax.Value, aSection, CellTempMax.NameSave);
            aCfg.Write<double>(CellTempRamp.Value, aSection, CellTempRamp.NameSave);
            aCfg.Write<double>(AuxTemp.Value, aSection, AuxTemp.NameSave);
            aCfg.Write<double>(AuxTempMin.Value, aSection, AuxTempMin.NameSave);
            aCfg.Write<double>(AuxTempMax.Value, aSection, AuxTempMax.NameSave);
            aCfg.Write<double>(SurfaceArea.Value, aSection, SurfaceArea.NameSave);
            aCfg.Write<int>(StackNumber.Value, aSection, StackNumber.NameSave);
            aCfg.Write<double>(MinimumI.Value, aSection, MinimumI.NameSave);
            aCfg.Write<double>(MaximumI.Value, aSection, MaximumI.NameSave);
            aCfg.Write<double>(MinimumE.Value, aSection, MinimumE.NameSave);
            aCfg.Write<double>(MaximumE.Value, aSection, MaximumE.NameSave);
            aCfg.Write<double>(ShutDownE.Value, aSection, ShutDownE.NameSave);
            aCfg.Write<double>(MinimumP.Value, aSection, MinimumP.NameSave);
            aCfg.Write<double>(MaximumP.Value, aSection, MaximumP.NameSave);
            aCfg.Write<double>(MaximumDP.Value, aSection, MaximumDP.NameSave);
            aCfg.Write<bool>(UseIR.Value, aSection, UseIR.NameSave);
            aCfg.Write<bool>(CopyBackground.Value, aSection, CopyBackground.NameSave);
        }

        /// <summary>
        /// Sends the cell limits, the cell type and the cell and aux temperatures with their limits
        /// and ramp, and moves on without a data file of its own. Shutdown current and power go out
        /// as the maxima, as in the fixed call at setup; the anode and cathode minima, which no step
        /// holds, as 0.
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            // The as-cast on the next line sends surface area and stack number only when the
            // device is a LoadCom890. For any other device type the cast gives null and the call
            // is skipped.
            aRunState.torvavo890.SetCellLimits(MinimumE.Value, ShutDownE.Value, MaximumI.Value, MaximumI.Value, MaximumP.Value, MaximumP.Value, CellTempMax.Value);
            (aRunState.torvavo890 as LoadCom890)?.SetCellType(SurfaceArea.Value, StackNumber.Value);
            // Stored before the alarm check, so a later step can still send these values once the
            // latched alarm is released.
            aRunState.TempCellOn = CellTemp.Value;
            aRunState.TempAuxOn = AuxTemp.Value;
            aRunState.TempMaxCell = CellTempMax.Value;
            aRunState.TempMaxAux = AuxTempMax.Value;
            aRunState.TempMaxDP = MaximumDP.Value;
            // As in FuelMiscHelper, a latched temperature alarm keeps the values in the run state only.
            if (!aRunState.TempAlarmLocked)
            {
                // Anode and cathode setpoints and maxima come from the run state, not from this
                // item, which supplies only the cell and aux positions.
                aRunState.torvavo890.SetTemperature(aRunState.TempCellOn, aRunState.Anode.TempOn, aRunState.Cathode.TempOn, aRunState.TempAuxOn);
                aRunState.torvavo890.SetTemperatureLimits(aRunState.TempMaxCell, aRunState.Anode.TempMax, aRunState.Cathode.TempMax, aRunState.TempMaxAux);
                aRunState.torvavo890.SetTemperatureMinLimits(CellTempMin.Value, 0, 0, AuxTempMin.Value);
                // The aux position reuses CellTempRamp, and each position is 0 unless its IIO
                // switch is on. Example: cell ramp on, aux ramp off and CellTempRamp 10 sends (10,
                // 0, 0, 0).
                aRunState.torvavo890.SetTemperatureRamp(IIO.EnableCellTempRamp ? CellTempRamp.Value : 0, 0, 0, IIO.EnableAuxTempRamp ? CellTempRamp.Value : 0);
            }
            // Every path returns NextStep. This step only configures the device and run state.
            return eGoto.NextStep;
        }
        #endregion
        #endregion

        #region [=== Properties ===]
        /// <summary>
        /// Builds a summary by appending "; "-separated name and text pairs to the base
        /// description: cell temperature and aux temperature only when visible, surface area and
        /// stack number always. Unlike ExtraValidation, the aux part checks only IsAuxTempVisible
        /// and not the display flag.
        /// </summary>
        public override string GetDescription
        {
            get
            {
                string descr = "";

                descr += base.GetDescription;
                if (IsCellTempVisible) descr += "; " + CellTemp.NameShort + ": " + CellTemp.Text;
                if (IsAuxTempVisible) descr += "; " + AuxTemp.NameShort + ": " + AuxTemp.Text;
                descr += $"; {SurfaceArea.NameShort}: {SurfaceArea.Text}; {StackNumber.NameShort}: {StackNumber.Text}";
                if (UseIR.Value) descr += "; IR: On";   // not visible, so just check regular control
                return descr;
            }
        }
        #endregion
    }
}
