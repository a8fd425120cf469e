/*
 * Defines an experiment step that holds power-supply shutdown limits for current and voltage, plus
 * optional boost settings, as observable parameters. It loads and saves them by key within a
 * config section and sends them to the instrument when a run reaches this step. The first
 * constructor builds default values with allowed ranges taken from InstrInfo. The second
 * constructor duplicates an existing step. RunStart pushes the values in a fixed order: shutdown
 * limits, then boost on/off, then boost limits.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;
using System.Collections.Generic;

namespace FuelCell5.ViewModels
{
    public partial class ExpPSLimits_DVM : ExpItem
    {
        public ExpPSLimits_DVM() : base("PS: Limits")
        {
            ExpType = eExpType.PsLimits;
            // Enabled and Disabled are set together here so they start as opposites; nothing in
            // this class keeps them paired afterwards.
            Enabled = IIO.EnablePS;
            Disabled = !Enabled;

            var instrInfo = InstrInfo.GetInstance;
            // Current parameters get their range from PSRateI widened by 5 on each side, and
            // voltage parameters from PSRateE widened by 1; for example, if PSRateI spans 0 to 50,
            // plV accepts -5 through 55 inclusive.
            ParamLimits<double> plV = new ParamLimits<double>(instrInfo.PSRateI.MinVal - 5, ">=", instrInfo.PSRateI.MaxVal + 5, "<=");
            ParamLimits<double> plA = new ParamLimits<double>(instrInfo.PSRateE.MinVal - 1, ">=", instrInfo.PSRateE.MaxVal + 1, "<=");

            ShutdownMinI = new(
                -1,
                "Shutdown MinI",
                "MinI",
                "Shutdown Min I (A)",
                "Shut down cell if Current is below this value",
                plV);
            ShutdownMaxI = new(
                50,
                "Shutdown MaxI",
                "MaxI",
                "Shutdown Max I (A)",
                "Shut down cell if Current is over this value",
                plV);
            ShutdownMinE = new(
                -0.001,
                "Shutdown MinE",
                "MinE",
                "Shutdown Min E (V)",
                "Shut down cell if Voltage is below this value",
                plA);
            ShutdownMaxE = new(
                4,
                "Shutdown MaxE",
                "MaxE",
                "Shutdown Max E (V)",
                "Shut down cell if Voltage is over this value",
                plA);
            // Visibility follows IIO.EnablePSBoostRelay at construction, but the boost parameters
            // are built regardless, so they are still saved, loaded and sent to the instrument
            // when hidden.
            IsBoostVisible = IIO.EnablePSBoostRelay;
            BoostIsOn = new(
                false,
                "Boost",
                "Boost",
                "Enable Voltage Boost",
                "Enable Voltage Boost to overcome lead resistance when using the Load mode");
            BoostI = new(
                50,
                "BoostI",
                "BoostI",
                "Boost Max I (A)",
                "Maximum Current when Boost mode is active",
                plV);
            BoostE = new(
                3,
                "BoostE",
                "BoostE",
                "Boost Voltage (V)",
                "Applied Voltage when Boost mode is active",
                plA);
        }

        /// <summary>
        /// Each parameter is rebuilt with new from its counterpart in prev, so the copy holds its
        /// own parameter objects rather than sharing prev's.
        /// </summary>
        public ExpPSLimits_DVM(ExpPSLimits_DVM prev) : base(prev)
        {
            ExpType = prev.ExpType;
            Enabled = prev.Enabled;

            ShutdownMinI = new(prev.ShutdownMinI);
            ShutdownMaxI = new(prev.ShutdownMaxI);
            ShutdownMinE = new(prev.ShutdownMinE);
            ShutdownMaxE = new(prev.ShutdownMaxE);
            BoostIsOn = new(prev.BoostIsOn);
            BoostI = new(prev.BoostI);
            BoostE = new(prev.BoostE);
            IsBoostVisible = prev.IsBoostVisible;
        }

        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);

            // Each Read is passed the parameter's current value together with the section and its
            // NameSave key, so the NameSave keys must differ from each other and from whatever the
            // base class stores in the same section.
            ShutdownMinI.Value = aCfg.Read(ShutdownMinI.Value, aSection, ShutdownMinI.NameSave);
            ShutdownMaxI.Value = aCfg.Read(ShutdownMaxI.Value, aSection, ShutdownMaxI.NameSave);
            ShutdownMinE.Value = aCfg.Read(ShutdownMinE.Value, aSection, ShutdownMinE.NameSave);
            ShutdownMaxE.Value = aCfg.Read(ShutdownMaxE.Value, aSection, ShutdownMaxE.NameSave);
            BoostIsOn.Value = aCfg.Read(BoostIsOn.Value, aSection, BoostIsOn.NameSave);
            BoostI.Value = aCfg.Read(BoostI.Value, aSection, BoostI.NameSave);
            BoostE.Value = aCfg.Read(BoostE.Value, aSection, BoostE.NameSave);
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);

            // Writes use the same NameSave keys and section that LoadFromConfig reads, after the
            // base class has written its own entries.
            aCfg.Write(ShutdownMinI.Value, aSection, ShutdownMinI.NameSave);
            aCfg.Write(ShutdownMaxI.Value, aSection, ShutdownMaxI.NameSave);
            aCfg.Write(ShutdownMinE.Value, aSection, ShutdownMinE.NameSave);
            aCfg.Write(ShutdownMaxE.Value, aSection, ShutdownMaxE.NameSave);
            aCfg.Write(BoostIsOn.Value, aSection, BoostIsOn.NameSave);
            aCfg.Write(BoostI.Value, aSection, BoostI.NameSave);
            aCfg.Write(BoostE.Value, aSection, BoostE.NameSave);
        }

        [ObservableProperty]
        bool enabled;
        [ObservableProperty]
        bool disabled;

        public override string GetDescription
        {
            // The boost pair is appended only when BoostIsOn is true; with boost off the text ends
            // at the MaxE entry, and with it on it gains "; BoostI: " and ";BoostE: " followed by
            // their Text values.
            get => $"{base.GetDescription}; {ShutdownMinI.NameShort}: {ShutdownMinI.Text}; {ShutdownMaxI.NameShort}: {ShutdownMaxI.Text}; {ShutdownMinE.NameShort}: {ShutdownMinE.Text}; {ShutdownMaxE.NameShort}: {ShutdownMaxE.Text}" + (BoostIsOn.Value ? $"; {BoostI.NameShort}: {BoostI.Text};{BoostE.NameShort}: {BoostE.Text}" : "");
        }

        [ObservableProperty]
        ParamF shutdownMinI;
        [ObservableProperty]
        ParamF shutdownMaxI;
        [ObservableProperty]
        ParamF shutdownMinE;
        [ObservableProperty]
        ParamF shutdownMaxE;
        [ObservableProperty]
        ParamB boostIsOn;
        [ObservableProperty]
        ParamF boostI;
        [ObservableProperty]
        ParamF boostE;
        [ObservableProperty]
        bool isBoostVisible;

        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int>? aRpList)
        {
            // Shutdown limits are sent first, passing the four stored values in the order MinI,
            // MaxI, MinE, MaxE after the four leading arguments.
            aRunState.torvavo890.SetPSLimits(1, 1, 1, 1, ShutdownMinI.Value, ShutdownMaxI.Value, ShutdownMinE.Value, ShutdownMaxE.Value);

            aRunState.torvavo890.SetPSBoost(BoostIsOn.Value ? 1 : 0);
            // Boost limits are sent even when boost is off, voltage before current; the step
            // always advances with NextStep.
            aRunState.torvavo890.SetPSBoostLimits(BoostE.Value, BoostI.Value);

            return eGoto.NextStep;
        }
    }
}
