/*
 * Holds the settings of one pressure-and-clamp experiment step as bound parameter objects: anode
 * and cathode gas pressures with their excess or fixed flows, alarm and setpoint limits, settle
 * times and cell clamp settings. The first constructor builds defaults and limits from the IIO
 * configuration. The copy constructor builds fresh parameter objects from an earlier step but
 * rereads SetpointPressureMin from the machine state. LoadFromConfig and SaveToConfig move values
 * to and from a config section, converting flows by the unit divisors. ExtraValidation
 * cross-checks the pressures before a run, and RunStart writes the pressures and clamp values into
 * the run state and sends them through torvavo890.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

namespace FuelCell5.ViewModels
{
    /// <summary>
    /// Automatic Balance-Of-Plant viewmodel class and custom experiment settings
    /// </summary>
    public partial class ExpPress_DVM : ViewModels.ExpItem
    {
        /// <summary>
        /// Builds a step with default values. Every limit and label takes its units from IIO at
        /// construction time, so a step made before a units change keeps the old labels.
        /// </summary>
        public ExpPress_DVM(bool isvis = true) : base("Auto BP")
        {
            // Save Units from Config for limits
            PressOne = IIO.PressureUnitsShort;
            PressLong = IIO.PressureUnitsLong;

            // Each limit pair allows values from 0 up to a maximum, inclusive. Pressure may go 5%
            // past the configured limit, so a configured limit of 100 accepts up to 105.
            ParamLimits<double> pLim = new(0, ">=", (IIO.PressureLimits * 1.05), "<=");
            ParamLimits<double> fLim = new(0, ">=", 1000000, "<="); //Allow 1000000 max
            ParamLimits<double> rLim = new(0, ">=", 1000000, "<="); //Anything >= 0
            // This 0 to 400 range is used by the two clamp percentages, not by any time value.
            ParamLimits<double> tLim = new(0, ">=", 400, "<="); // Arbitrarily chosen as 400
            ParamLimits<double> cLim = new(0, ">=", IIO.ClampLimits, "<="); // Anything >= 0

            string[] cList = ["Apply Excess Flow during change", "Apply Fixed Flow during change"];
            Enum[] cVals = [(Enum)ePressExcessFlowType.Excess, (Enum)ePressExcessFlowType.Fixed];

            // These labels and enum values pair by index to form the choices of ClampFuelType.
            // Adding a clamp type means adding to both arrays in the same position.
            string[] clmpList = ["Anode", "Cathode", "Maximum"];
            Enum[] clmpVals = [(Enum)ePressClampType.Anode, (Enum)ePressClampType.Cathode, (Enum)ePressClampType.Max];


            FlowUnitsOne = IIO.AnodeFlowUnitsString;
            FlowUnitsBoth = IIO.CathodeFlowUnitsString;
            // The unit enum is cast to int to get a scale factor. The divisor is its reciprocal,
            // used in file conversion and to send the excess flows in the instrument's units.
            FlowUnitsDivisorAnode = 1d / (int)IIO.AnodeFlowUnits;
            FlowUnitsDivisorCathode = 1d / (int)IIO.CathodeFlowUnits;

            EnablePressure = IIO.EnablePressure;
            // The clamp counts as present only when a clamp channel number above zero is
            // configured. The same test gates the clamp checks in ExtraValidation and the clamp
            // text in GetDescription.
            EnableClamp = IIO.ClampChannel > 0;
            EnableClampBP = IIO.EnablePressure;

            ExpType = eExpType.Press;

            // Pressure
            AnodePressure = new ParamF(0, "Anode Pressure", "Anode" + PressLong, "Anode Pressure" + PressLong, "Anode Gas Pressure", pLim);
            AnodeExcessFlow = new ParamF(0, "Anode Flow", "", "Flow Value" + FlowUnitsOne, "Excess/Applied flow applied during the Pre and Post-change durations", fLim);
            // True selects fixed flow. RunStart maps true to ePressExcessFlowType.Fixed and false
            // to Excess.
            AnodeIsFixedFlow = new ParamB(true, "Anode Type", "", "", ""); // Dropdowns

            // Starts the cathode at the anode's value (0 here), so a new step begins balanced.
            CathodePressure = new ParamF(AnodePressure.Value, "Cathode Pressure", "Cathode" + PressLong, "Cathode Pressure" + PressLong, "Cathode Gas Pressure", pLim);
            CathodeExcessFlow = new ParamF(0, "Cathode Flow", "", "Flow Value" + FlowUnitsBoth, "Excess/Applied flow applied during the Pre and Post-change durations", fLim);
            CathodeIsFixedFlow = new ParamB(true, "Cathode Type", "", "", "");

            BalancePressure = new ParamB(true, "Balance Pressure", "", "", "Force the Cathode pressure to match the Anode");

            // A hidden step (isvis false) always gets its own editable setpoint minimum. A visible
            // step gets one only when the configuration allows editing; otherwise it shares the
            // machine's SetpointPressureMin object.
            EnableSetpointMin = (!isvis || IIO.SetpointPressureEditMin);
            if (EnableSetpointMin)
                SetpointPressureMin = new ParamF(10, "Pressure Min", "Setpoint Pressure Min" + PressLong, "Setpoint Pressure Min" + PressLong, "Minimum pressure setpoint", pLim);
            else
                SetpointPressureMin = IIO.Mwvm.ExpPress.SetpointPressureMin;

            PressureMin = new ParamF(0, "Pressure Min Alarm", "Pressure Min" + PressLong, "Pressure Min" + PressLong, "Minimum pressure", pLim);
            PressureMax = new ParamF(45, "Pressure Max", "Pressure Max" + PressLong, "Pressure Max" + PressLong, "Maximum pressure", pLim);
            DifferentialPressureMin = new ParamF(0, "Diff Min", "Differential Pressure Min" + PressLong, "Differential Pressure Min" + PressLong, "Alarm if the pressure is below this value", pLim);
            DifferentialPressureMax = new ParamF(5, "Diff Max", "Differential Pressure Max" + PressLong, "Differential Pressure Max" + PressLong, "Alarm if the pressure is above this value", pLim);
            PressureRampRate = new ParamF(0, "Pressure RampRate", "Pressure Ramp Rate" + PressLong + "/s", "Pressure Ramp Rate (0=no ramp) (" + PressOne + "/min)", "Limits the speed that pressure is reduced", rLim);

            PreSettleTime = new ParamF(5, "PreSettle Time", "", "Pre-change flow duration (Seconds)", "Before pressure is changed, excess flow is applied for this time", rLim);
            PostSettleTime = new ParamF(60, "PostSettle Time", "", "Post-change flow duration (Seconds)", "After pressure reached, excess flow continues for this time", rLim);

            // Clamp
            ClampMin = new ParamF(0, "Clamp Min", "Clamp Min" + PressLong, "Clamp Min" + PressLong, "Minimum Clamp Pressure", cLim);
            ClampAreaPercent = new ParamF(65, "Clamp Area Percent", "", "Clamp Area (%)", "Percent of Surface Area in contact", tLim);
            ClampFuelPercent = new ParamF(100, "Clamp Fuel Percent", "", "+ Fuel Pressure (%)", "Add percentage of fuel pressure", tLim);
            ClampFuelType = new ParamC((Enum)ePressClampType.Cathode, "Clamp Fuel Type", "", "Compensate", "Clamp the fuel type to the Clamp Min", clmpList, clmpVals);

            // Shows the copy-to-background option only on visible steps.
            IsCopyToBkgndVisible = isvis;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public ExpPress_DVM(ExpPress_DVM prev, bool isvis = true) : base(prev)
        {
            // Each parameter gets a new object built from prev's, so this step does not hold
            // prev's parameter references.
            AnodePressure = new ParamF(prev.AnodePressure);
            AnodeExcessFlow = new ParamF(prev.AnodeExcessFlow);
            AnodeIsFixedFlow = new ParamB(prev.AnodeIsFixedFlow);

            BalancePressure = new ParamB(prev.BalancePressure);

            CathodePressure = new ParamF(prev.CathodePressure);
            CathodeExcessFlow = new ParamF(prev.CathodeExcessFlow);
            CathodeIsFixedFlow = new ParamB(prev.CathodeIsFixedFlow);

            // Enforces the balance rule on the copy even if prev's two values had drifted apart.
            if (BalancePressure.Value) CathodePressure.Value = AnodePressure.Value;

            EnableSetpointMin = (!isvis || IIO.SetpointPressureEditMin);
            // Not copied from prev. It takes the value from the machine state on every copy, as a
            // private copy when a visible step may edit it. A hidden copy keeps the machine's
            // object, which Press_Changed restores on cancel.
            SetpointPressureMin = isvis && EnableSetpointMin ? new ParamF(IIO.Mwvm.ExpPress.SetpointPressureMin) : IIO.Mwvm.ExpPress.SetpointPressureMin; // Always update from the machine state

            PressureMin = new ParamF(prev.PressureMin);
            PressureMax = new ParamF(prev.PressureMax);
            DifferentialPressureMin = new ParamF(prev.DifferentialPressureMin);
            DifferentialPressureMax = new ParamF(prev.DifferentialPressureMax);
            PressureRampRate = new ParamF(prev.PressureRampRate);
            PreSettleTime = new ParamF(prev.PreSettleTime);
            PostSettleTime = new ParamF(prev.PostSettleTime);

            ClampMin = new ParamF(prev.ClampMin);
            ClampFuelPercent = new ParamF(prev.ClampFuelPercent);
            ClampAreaPercent = new ParamF(prev.ClampAreaPercent);
            ClampFuelType = new ParamC(prev.ClampFuelType);

            // Unit strings and flow divisors come from prev rather than from IIO, so a copy keeps
            // its source's units. GetDescription refreshes only PressLong.
            PressOne = prev.PressOne;
            PressLong = prev.PressLong;
            FlowUnitsOne = prev.FlowUnitsOne;
            FlowUnitsBoth = prev.FlowUnitsBoth;
            FlowUnitsDivisorAnode = prev.FlowUnitsDivisorAnode;
            FlowUnitsDivisorCathode = prev.FlowUnitsDivisorCathode;

            EnablePressure = prev.EnablePressure;
            EnableClamp = prev.EnableClamp;
            EnableClampBP = prev.EnableClampBP;

            IsCopyToBkgndVisible = isvis;
        }

        //Parameters
        #region Pressure Sequence
        //------------------------------------------------------------------
        // Pressure Defaults
        //------------------------------------------------------------------
        [ObservableProperty]
        [NotNull]
        ParamF? anodePressure;

        /// <summary>
        /// ObservableProperty makes the toolkit generate a public property with change notification
        /// from each field (anodeExcessFlow becomes AnodeExcessFlow). NotNull tells nullable
        /// analysis that the property is never null once the constructors have run.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        private ParamF? anodeExcessFlow;

        [ObservableProperty]
        [NotNull]
        ParamB? anodeIsFixedFlow;

        [ObservableProperty]
        [NotNull]
        ParamF? cathodePressure;

        [ObservableProperty]
        [NotNull]
        private ParamF? cathodeExcessFlow;

        [ObservableProperty]
        [NotNull]
        ParamB? cathodeIsFixedFlow;

        [ObservableProperty]
        [NotNull]
        ParamB? balancePressure;

        /// <summary>
        /// When false, ExtraValidation skips every pressure check. The clamp check still runs.
        /// </summary>
        [ObservableProperty]
        bool enablePressure;

        /// <summary>
        /// Decides whether LoadFromConfig reads SetpointPressureMin. A non-editable setpoint is the
        /// machine's shared object and must not be overwritten from a step's section.
        /// </summary>
        [ObservableProperty]
        bool enableSetpointMin;

        [ObservableProperty]
        [NotNull]
        ParamF? setpointPressureMin;

        [ObservableProperty]
        [NotNull]
        ParamF? pressureMin;

        [ObservableProperty]
        [NotNull]
        ParamF? pressureMax;

        [ObservableProperty]
        [NotNull]
        ParamF? differentialPressureMin;

        [ObservableProperty]
        [NotNull]
        ParamF? differentialPressureMax;

        [ObservableProperty]
        [NotNull]
        ParamF? pressureRampRate;

        [ObservableProperty]
        [NotNull]
        ParamF? preSettleTime;

        [ObservableProperty]
        [NotNull]
        ParamF? postSettleTime;

        /// <summary>
        /// PressOne is the short pressure unit used in the ramp-rate label. PressLong is the long
        /// form appended to most pressure names.
        /// </summary>
        private string PressOne;
        private string PressLong;
        private string FlowUnitsOne;
        private string FlowUnitsBoth;
        /// <summary>
        /// Multiplying a flow by its divisor gives the value stored in config and sent to the
        /// instrument. Dividing by it converts back to the displayed value.
        /// </summary>
        private double FlowUnitsDivisorAnode;
        private double FlowUnitsDivisorCathode;

        #endregion

        //------------------------------------------------------------------
        // Clamp Defaults
        //------------------------------------------------------------------
        #region Clamp settings

        [ObservableProperty]
        bool enableClamp;

        /// <summary>
        /// Follows the pressure enable, not the clamp channel.
        /// </summary>
        [ObservableProperty]
        bool enableClampBP;

        /// <summary>
        /// Assigned in both constructors, so it is set before any method reads it.
        /// </summary>
        [ObservableProperty]
        ParamF clampMin;

        [ObservableProperty]
        ParamF clampFuelPercent;

        [ObservableProperty]
        ParamF clampAreaPercent;

        [ObservableProperty]
        ParamC clampFuelType;

        #endregion

        /// <summary>
        /// Anode Pressure changed
        /// </summary>
        [RelayCommand]
        void AnodePressureChanged(object sender)
        {
            // Mirrors the anode pressure onto the cathode only while balancing is on. Setting
            // Value does not go through the generated CathodePressure setter, so the change is
            // announced by name for bindings to re-read it.
            if (BalancePressure.Value)
            {
                CathodePressure.Value = AnodePressure.Value;
                OnPropertyChanged("CathodePressure");
            }
        }

        /// <summary>
        /// Balance Pressure Toggle
        /// </summary>
        [RelayCommand]
        void BalancePressureCheckedChange(object sender)
        {
            // Turning balance on copies the anode value across at once. Turning it off leaves the
            // cathode at its last value.
            if (BalancePressure.Value)
            {
                CathodePressure.Value = AnodePressure.Value;
                OnPropertyChanged("CathodePressure");
            }
        }

        /// <summary>
        /// Each Read passes the current value as its default, so a missing key keeps the
        /// constructor or copied value. BalancePressure is read before CathodePressure, so a
        /// balanced step takes the anode value and ignores any saved cathode value.
        /// </summary>
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);

            AnodePressure.Value = aCfg.Read(AnodePressure.Value, aSection, AnodePressure.NameSave);
            // The config holds flow in scaled units. With a hypothetical divisor of 0.001, a
            // displayed 500 goes out as 0.5, and a stored 0.5 is read back as 500.
            AnodeExcessFlow.Value = aCfg.Read(AnodeExcessFlow.Value * FlowUnitsDivisorAnode, aSection, AnodeExcessFlow.NameSave) / FlowUnitsDivisorAnode;
            AnodeIsFixedFlow.Value = aCfg.Read(AnodeIsFixedFlow.Value, aSection, AnodeIsFixedFlow.NameSave);

            BalancePressure.Value = aCfg.Read(BalancePressure.Value, aSection, BalancePressure.NameSave);

            CathodePressure.Value = (BalancePressure.Value) ? AnodePressure.Value : aCfg.Read(CathodePressure.Value, aSection, CathodePressure.NameSave);
            CathodeExcessFlow.Value = aCfg.Read(CathodeExcessFlow.Value * FlowUnitsDivisorCathode, aSection, CathodeExcessFlow.NameSave) / FlowUnitsDivisorCathode;
            CathodeIsFixedFlow.Value = aCfg.Read(CathodeIsFixedFlow.Value, aSection, CathodeIsFixedFlow.NameSave);

            // Reads the setpoint only when this step owns an editable copy, leaving a shared
            // machine object untouched.
            if (EnableSetpointMin) SetpointPressureMin.Value = aCfg.Read(SetpointPressureMin.Value, aSection, SetpointPressureMin.NameSave);
            PressureMin.Value = aCfg.Read(PressureMin.Value, aSection, PressureMin.NameSave);
            PressureMax.Value = aCfg.Read(PressureMax.Value, aSection, PressureMax.NameSave);
            DifferentialPressureMin.Value = aCfg.Read(DifferentialPressureMin.Value, aSection, DifferentialPressureMin.NameSave);
            DifferentialPressureMax.Value = aCfg.Read(DifferentialPressureMax.Value, aSection, DifferentialPressureMax.NameSave);
            PressureRampRate.Value = aCfg.Read(PressureRampRate.Value, aSection, PressureRampRate.NameSave);
            PreSettleTime.Value = aCfg.Read(PreSettleTime.Value, aSection, PreSettleTime.NameSave);
            PostSettleTime.Value = aCfg.Read(PostSettleTime.Value, aSection, PostSettleTime.NameSave);

            ClampMin.Value = aCfg.Read(ClampMin.Value, aSection, ClampMin.NameSave);
            ClampFuelPercent.Value = aCfg.Read(ClampFuelPercent.Value, aSection, ClampFuelPercent.NameSave);
            ClampAreaPercent.Value = aCfg.Read(ClampAreaPercent.Value, aSection, ClampAreaPercent.NameSave);
            // The enum goes through its concrete type so Read can parse it, then is boxed back to
            // Enum for the choice parameter.
            ClampFuelType.Value = (Enum)aCfg.Read((ePressClampType)ClampFuelType.Value, aSection, ClampFuelType.NameSave);

            CopyBackground.Value = aCfg.Read(CopyBackground.Value, aSection, CopyBackground.NameSave);
        }

        /// <summary>
        /// Writes every value, including the cathode pressure while balanced and the setpoint
        /// minimum when it is not editable. Loading decides which of these it uses.
        /// </summary>
        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);

            aCfg.Write(AnodePressure.Value, aSection, AnodePressure.NameSave);
            // Flows are saved in divisor-scaled units, the inverse of the division in
            // LoadFromConfig.
            aCfg.Write(AnodeExcessFlow.Value * FlowUnitsDivisorAnode, aSection, AnodeExcessFlow.NameSave);
            aCfg.Write(AnodeIsFixedFlow.Value, aSection, AnodeIsFixedFlow.NameSave);

            aCfg.Write(CathodePressure.Value, aSection, CathodePressure.NameSave);
            aCfg.Write(CathodeExcessFlow.Value * FlowUnitsDivisorCathode, aSection, CathodeExcessFlow.NameSave);
            aCfg.Write(CathodeIsFixedFlow.Value, aSection, CathodeIsFixedFlow.NameSave);

            aCfg.Write(BalancePressure.Value, aSection, BalancePressure.NameSave);

            aCfg.Write(SetpointPressureMin.Value, aSection, SetpointPressureMin.NameSave);
            aCfg.Write(PressureMin.Value, aSection, PressureMin.NameSave);
            aCfg.Write(PressureMax.Value, aSection, PressureMax.NameSave);
            aCfg.Write(DifferentialPressureMin.Value, aSection, DifferentialPressureMin.NameSave);
            aCfg.Write(DifferentialPressureMax.Value, aSection, DifferentialPressureMax.NameSave);
            aCfg.Write(PressureRampRate.Value, aSection, PressureRampRate.NameSave);

            aCfg.Write(PreSettleTime.Value, aSection, PreSettleTime.NameSave);
            aCfg.Write(PostSettleTime.Value, aSection, PostSettleTime.NameSave);

            aCfg.Write(ClampMin.Value, aSection, ClampMin.NameSave);
            aCfg.Write(ClampFuelPercent.Value, aSection, ClampFuelPercent.NameSave);
            aCfg.Write(ClampAreaPercent.Value, aSection, ClampAreaPercent.NameSave);
            aCfg.Write((ePressClampType)ClampFuelType.Value, aSection, ClampFuelType.NameSave);

            aCfg.Write(CopyBackground.Value, aSection, CopyBackground.NameSave);
        }

        // Check for validation after all fields are validated
        // This is just a holder to keep code on one page
        // o = Optional object, typically Window object.
        public override bool ExtraValidation(object? o = null)
        {
            bool vOK = true;

            if (EnablePressure)
            {

                // Uses the absolute difference, so it does not matter which side is higher.
                if (Math.Abs(AnodePressure.Value - CathodePressure.Value) > DifferentialPressureMax.Value)
                {
                    MsgUtils.WarnBox.Invoke("Pressure settings > Maximum Differential Pressure", "Validation");
                    vOK = false;
                }

                // Each side is checked separately against the setpoint minimum, the alarm minimum
                // and the maximum.
                if (AnodePressure.Value < SetpointPressureMin.Value)
                {
                    MsgUtils.WarnBox.Invoke("Anode Pressure < Minimum Pressure Setpoint.", "Validation");
                    vOK = false;
                }

                if (CathodePressure.Value < SetpointPressureMin.Value)
                {
                    MsgUtils.WarnBox.Invoke("Cathode Pressure < Minimum Pressure Setpoint.", "Validation");
                    vOK = false;
                }

                if (AnodePressure.Value < PressureMin.Value)
                {
                    MsgUtils.WarnBox.Invoke("Anode Pressure < Minimum Pressure.", "Validation");
                    vOK = false;
                }

                if (CathodePressure.Value < PressureMin.Value)
                {
                    MsgUtils.WarnBox.Invoke("Cathode Pressure < Minimum Pressure.", "Validation");
                    vOK = false;
                }

                if (AnodePressure.Value > PressureMax.Value)
                {
                    MsgUtils.WarnBox.Invoke("Anode Pressure > Maximum Pressure.", "Validation");
                    vOK = false;
                }

                if (CathodePressure.Value > PressureMax.Value)
                {
                    MsgUtils.WarnBox.Invoke("Cathode Pressure > Maximum Pressure.", "Validation");
                    vOK = false;
                }

            }

            // Tests the clamp channel directly rather than EnableClamp. Both come from the same
            // setting in the first constructor, but a copied step carries prev's EnableClamp.
            if (IIO.ClampChannel > 0)
            {
                // Fails only when the clamp would apply nothing, meaning both its minimum and its
                // fuel share are zero, while either gas pressure is above zero.
                if ((ClampMin.Value == 0) && (ClampFuelPercent.Value == 0))
                    if (AnodePressure.Value > 0 || CathodePressure.Value > 0)
                    {
                        MsgUtils.WarnBox.Invoke("Cell Clamp must be used if Gas Pressures are used",
                            "Validation");
                        vOK = false;
                    }
            }

            return vOK;
        }

        /// <summary>
        /// Sends the gas pressures with their limits and the clamp pressure, and moves on without a
        /// data file of its own. No step holds a ramp step time, so the ramp goes out per 1 s step.
        /// The clamp's fuel share is that percentage of the chosen side's pressure, or of the
        /// higher one.
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            // Keeps the requested pressures in the run state before sending them on.
            aRunState.Anode.Press = AnodePressure.Value;
            aRunState.Cathode.Press = CathodePressure.Value;
            // Flows are converted to the instrument's units by the divisors, and each fixed-flow
            // flag is sent as its enum's integer value.
            aRunState.torvavo890.SetGasPressure(AnodePressure.Value, AnodeExcessFlow.Value * FlowUnitsDivisorAnode, CathodePressure.Value, CathodeExcessFlow.Value * FlowUnitsDivisorCathode,
                PreSettleTime.Value, PostSettleTime.Value, DifferentialPressureMax.Value, PressureMax.Value,
                (int)(AnodeIsFixedFlow.Value ? ePressExcessFlowType.Fixed : ePressExcessFlowType.Excess),
                (int)(CathodeIsFixedFlow.Value ? ePressExcessFlowType.Fixed : ePressExcessFlowType.Excess), PressureRampRate.Value, 1);
            // Sends the lower limits. The remaining arguments are always zero here.
            aRunState.torvavo890.SetGasPressure2(DifferentialPressureMin.Value, PressureMin.Value, 0, 0, 0, 0, 0);
            // Chooses the pressure the clamp compensates for. Anode 20 and cathode 25 with Maximum
            // give 25; any value other than Anode or Cathode also takes the higher side.
            double fuelPressure = (ePressClampType)ClampFuelType.Value switch
            {
                ePressClampType.Anode => AnodePressure.Value,
                ePressClampType.Cathode => CathodePressure.Value,
                _ => Math.Max(AnodePressure.Value, CathodePressure.Value),
            };
            aRunState.ClampMin = ClampMin.Value;
            // The fuel share is a percentage of that pressure: 25 at 100% gives 25, and 25 at 80%
            // gives 20.
            aRunState.ClampFuel = fuelPressure * ClampFuelPercent.Value / 100;
            // The clamp values are stored in the run state and sent; the last argument is 1 when a
            // clamp channel was configured when the step was built, otherwise 0.
            aRunState.torvavo890.SetClampPressure(aRunState.ClampMin, aRunState.ClampFuel, EnableClamp ? 1 : 0);
            // Always moves straight on to the next step.
            return eGoto.NextStep;
        }

        /// <inheritdoc/>
        public override string GetDescription
        {
            // Builds the one-line summary from each parameter's Text. The clamp part appears only
            // when a clamp channel is configured.
            get
            {
                // Will update the pressure catch
                PressLong = IIO.PressureUnitsLong;

                string outstr = "";
                outstr += base.GetDescription;

                outstr += $"; Anode: {AnodePressure.Text}{PressLong}";
                // Labels each flow by its type, followed by the flow's own Text.
                if (!AnodeIsFixedFlow.Value) outstr += "; Excess"; else outstr += "; Fixed";
                outstr += $" {AnodeExcessFlow.Text} (l/min)";

                outstr += $"; Cathode: {CathodePressure.Text}{PressLong}";
                if (!CathodeIsFixedFlow.Value) outstr += "; Excess"; else outstr += "; Fixed";
                outstr += $" {CathodeExcessFlow.Text} (l/min)";

                if (IIO.ClampChannel > 0)
                {
                    outstr += $"; Clamp: {ClampMin.Text}{PressLong}";
                    outstr += $" {ClampFuelPercent.Text}%";
                    outstr += $" {ClampFuelType.Text}";
                }

                // Settle times close the summary in seconds.
                outstr += $"; Pre:{PreSettleTime.Text} Sec; Post:{PostSettleTime.Text} Sec";

                return outstr;
            }
        }
    }
}
