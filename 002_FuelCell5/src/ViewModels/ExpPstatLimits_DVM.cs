/*
 * Holds a potentiostat step's four shutdown thresholds: low and high current, low and high
 * voltage. It can build them from defaults or copy them from another step, store them in and load
 * them from a config section, and list them in the step description. When the step starts it sends
 * them to the instrument, then moves on to the next step.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;
using JalteMex.Param;
using FuelCell5.Models;
using System.Collections.Generic;

namespace FuelCell5.ViewModels
{
    public partial class ExpPstatLimits_DVM : ExpItem
    {
		/// <summary>
		/// Starts true only when IIO reports a potentiostat type other than None. The copy
		/// constructor copies it, but the config methods neither read nor write it.
		/// </summary>
		[ObservableProperty]
		private bool enabled;

		[ObservableProperty]
		[NotNull]

		private ParamF shutdownMinI;

		[ObservableProperty]
		[NotNull]

		private ParamF shutdownMaxI;

		[ObservableProperty]
		[NotNull]

		private ParamF shutdownMinE;

		[ObservableProperty]
		[NotNull]

		private ParamF shutdownMaxE;

		/// <summary>
		/// Defaults are -5 A and 5 A for current and -3 V and 3 V for voltage. Each is given the
		/// lower limit -10 with "&gt;=" and the upper limit 10 with "&lt;=".
		/// </summary>
		public ExpPstatLimits_DVM() : base("PSTAT: Limits")
        {
            ExpType = eExpType.PstatLimits;
			Enabled = IIO.PstatType != ePstatType.None;

            ShutdownMinI = new ParamF(-5, "Shutdown MinI", "MinI", "Shutdown Min I (A)", "Shut down cell if Current is below this value",
                new ParamLimits<double>(-10, ">=", 10, "<="));
            ShutdownMaxI = new ParamF(5, "Shutdown MaxI", "MaxI", "Shutdown Max I (A)", "Shut down cell if Current is over this value",
                new ParamLimits<double>(-10, ">=", 10, "<="));
            ShutdownMinE = new ParamF(-3, "Shutdown MinE", "MinE", "Shutdown Min E (V)", "Shut down cell if Voltage is below this value",
                new ParamLimits<double>(-10, ">=", 10, "<="));
            ShutdownMaxE = new ParamF(3, "Shutdown MaxE", "MaxE", "Shutdown Max E (V)", "Shut down cell if Voltage is over this value",
                new ParamLimits<double>(-10, ">=", 10, "<="));
        }

        /// <summary>
        /// Builds a new ParamF from each of prev's parameters through ParamF's copy constructor,
        /// rather than sharing prev's ParamF references.
        /// </summary>
        public ExpPstatLimits_DVM(ExpPstatLimits_DVM prev) : base(prev)
        {
            ExpType = prev.ExpType;
			Enabled = prev.Enabled;
            ShutdownMinI = new ParamF(prev.ShutdownMinI);
            ShutdownMaxI = new ParamF(prev.ShutdownMaxI);
            ShutdownMinE = new ParamF(prev.ShutdownMinE);
            ShutdownMaxE = new ParamF(prev.ShutdownMaxE);
        }

        /// <summary>
        /// Base settings are loaded first. Each threshold is then read under its NameSave key in
        /// aSection, the same keys SaveToConfig writes, so the two methods must keep matching keys.
        /// </summary>
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            ShutdownMinI.Value = aCfg.Read(ShutdownMinI.Value, aSection, ShutdownMinI.NameSave);
            ShutdownMaxI.Value = aCfg.Read(ShutdownMaxI.Value, aSection, ShutdownMaxI.NameSave);
            ShutdownMinE.Value = aCfg.Read(ShutdownMinE.Value, aSection, ShutdownMinE.NameSave);
            ShutdownMaxE.Value = aCfg.Read(ShutdownMaxE.Value, aSection, ShutdownMaxE.NameSave);
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write(ShutdownMinI.Value, aSection, ShutdownMinI.NameSave);
            aCfg.Write(ShutdownMaxI.Value, aSection, ShutdownMaxI.NameSave);
            aCfg.Write(ShutdownMinE.Value, aSection, ShutdownMinE.NameSave);
            aCfg.Write(ShutdownMaxE.Value, aSection, ShutdownMaxE.NameSave);
        }

        /// <summary>
        /// With the defaults, base text is followed by entries like "MinI: &lt;text&gt;; MaxI:
        /// &lt;text&gt;; MinE: &lt;text&gt;; MaxE: &lt;text&gt;", using each parameter's NameShort
        /// and Text.
        /// </summary>
        public override string GetDescription
        {
            get
            {
                return $"{base.GetDescription}; {ShutdownMinI.NameShort}: {ShutdownMinI.Text}; {ShutdownMaxI.NameShort}: {ShutdownMaxI.Text}; " +
                    $"{ShutdownMinE.NameShort}: {ShutdownMinE.Text}; {ShutdownMaxE.NameShort}: {ShutdownMaxE.Text}";
            }
        }
        /// <summary>
        /// When IIO.Enable885Pstat is false, nothing is sent to the instrument. Both paths return
        /// NextStep, so this step never holds the sequence.
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            if (!IIO.Enable885Pstat)
                return eGoto.NextStep;		
            aRunState.torvavo890.Set885Term(0, 0, -5, 0, 5, 0, -10, 0, 10);
            // The thresholds are passed in the order MinI, MaxI, MinE, MaxE, after four leading
            // arguments of 1. The Set885Term call above comes first.
            aRunState.torvavo890.Set885Limits(1, 1, 1, 1, ShutdownMinI.Value, ShutdownMaxI.Value, ShutdownMinE.Value, ShutdownMaxE.Value);
            return eGoto.NextStep;
        }
    } 
}
