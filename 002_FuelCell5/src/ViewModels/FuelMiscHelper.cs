/*
 * Holds one side's fuel settings (temperature setpoint and maximum, burp interval and duration,
 * and a wet/dry flag) as observable properties, for the anode or the cathode. The constructor
 * reads the instrument options to decide which groups are enabled and how the wet/dry states are
 * labelled. SaveToConfig and LoadFromConfig move the five values to and from a config section, and
 * GetDescription summarises the enabled groups. RunStart copies the values into the shared run
 * state and then sends both sides' settings to the instrument.
 */
using JalteMex.Param;
using JalteMex;
using System.Collections.Generic;
using FuelCell5.Models;
using Microsoft.Win32;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using Thread = System.Threading.Thread;

namespace FuelCell5.ViewModels
{
    public partial class FuelMiscHelper : ObservableValidator
    {
        [ObservableProperty]
        private ParamF temp;
        [ObservableProperty]
        private ParamF tempMax;
        [ObservableProperty]
        private ParamF burpInterval;
        [ObservableProperty]
        private ParamF burpDuration;
        [ObservableProperty]
        private ParamB isWet;
        /// <summary>
        /// Labels for the two states of IsWet: "Dry"/"Wet" by default, or "Off"/"On" when this
        /// side's auxiliary output is enabled.
        /// </summary>
        [ObservableProperty] private string dryStr;
        [ObservableProperty] private string wetStr;
        /// <summary>
        /// "Anode" or "Cathode". It prefixes the second argument and the labels of every parameter
        /// built in the first constructor.
        /// </summary>
        private string mode;
        /// <summary>
        /// Chooses which half of the run state and which option flags RunStart uses.
        /// </summary>
        private eSideAC iMode;

        [ObservableProperty] private bool enableTemp;
        [ObservableProperty] private bool enableFTemp;
        [ObservableProperty] private bool enableBurp;
        [ObservableProperty] private bool enableWet;

        /// <summary>
        /// Both flags start false and are carried over by the copy constructor.
        /// </summary>
        [ObservableProperty] private bool tempMaxNeedsFocus;
        [ObservableProperty] private bool burpDurationNeedsFocus;

        public FuelMiscHelper(eSideAC mode)
        {
            var opts = InstrInfo.GetOptions;
            iMode = mode;
            DryStr = "Dry";
            WetStr = "Wet";
            string humidName = "Humidification";
            // Any side other than A is set up as the cathode.
            if (iMode == eSideAC.A)
            {
                this.mode = "Anode";
                EnableTemp = opts.EnableAnodeTemp;
                EnableBurp = opts.EnableAnodeBurp;
                // The wet/dry control is enabled if the side has either a wet/dry option or an
                // auxiliary output.
                EnableWet = opts.EnableAnodeWetDry || opts.EnableAnodeAuxOutput;
                if (opts.EnableAnodeAuxOutput)
                {
                    humidName = opts.AuxAnodeOutputNameLong;
                    DryStr = "Off";
                    WetStr = "On";
                }
                EnableFTemp = opts.EnableFAnodeTemp;
            }
            else
            {
                this.mode = "Cathode";
                EnableTemp = opts.EnableCathodeTemp;
                EnableBurp = opts.EnableCathodeBurp;
                EnableWet = opts.EnableCathodeWetDry || opts.EnableCathodeAuxOutput;
                if (opts.EnableCathodeAuxOutput)
                {
                    humidName = opts.AuxCathodeOutputNameLong;
                    DryStr = "Off";
                    WetStr = "On";
                }
                EnableFTemp = opts.EnableFCathodeTemp;
            }
            // Both temperatures accept -100 to 2000 inclusive and default to 10 and 50.
            Temp = new ParamF(10, $"{this.mode} Temp", "Temperature", "Setpoint (C)", $"{this.mode} fuel temperature", new ParamLimits<double>(-100, ">=", 2000, "<="));
            TempMax = new ParamF(50, $"{this.mode} TempMax", "Temperature Max", "Maximum (C)", $"Shutdown system if maximum exceeded", new ParamLimits<double>(-100, ">=", 2000, "<="));
            // By its description, an interval of 0 disables burping. Interval and duration both
            // accept 0 to 1000000.
            BurpInterval = new ParamF(0, $"{this.mode} BurpInt", "Burp Interval", "Interval (s)", $"Interval between burps (0=disabled)", new ParamLimits<double>(0, ">=", 1000000, "<="));
            BurpDuration = new ParamF(0, $"{this.mode} BurpDur", "Burp Duration", "Duration (s)", $"Duration of burps", new ParamLimits<double>(0, ">=", 1000000, "<="));
            IsWet = new ParamB(true, $"{this.mode} Wet", "Is Wet", humidName, "");
            TempMaxNeedsFocus = false;
            BurpDurationNeedsFocus = false;

        }

        /// <summary>
        /// Creates new ParamF and ParamB objects from the previous ones, so the copy does not share
        /// parameter objects with prev.
        /// </summary>
        public FuelMiscHelper(FuelMiscHelper prev)
        {
            mode = prev.mode;
            iMode = prev.iMode;
            EnableTemp = prev.EnableTemp;
            EnableBurp = prev.EnableBurp;
            EnableWet = prev.EnableWet;
            EnableFTemp = prev.EnableFTemp;
            DryStr = prev.DryStr;
            WetStr = prev.WetStr;
            Temp = new ParamF(prev.Temp);
            TempMax = new ParamF(prev.TempMax);
            BurpInterval = new ParamF(prev.BurpInterval);
            BurpDuration = new ParamF(prev.BurpDuration);
            IsWet = new ParamB(prev.IsWet);
            TempMaxNeedsFocus = prev.TempMaxNeedsFocus;
            BurpDurationNeedsFocus = prev.BurpDurationNeedsFocus;
        }

        /// <summary>
        /// Writes the five current values under each parameter's NameSave in section sec.
        /// LoadFromConfig reads the same keys back.
        /// </summary>
        public void SaveToConfig(TORVAVOConfig cfg, string sec)
        {
            cfg.Write(Temp.Value, sec, Temp.NameSave);
            cfg.Write(TempMax.Value, sec, TempMax.NameSave);
            cfg.Write(BurpInterval.Value, sec, BurpInterval.NameSave);
            cfg.Write(BurpDuration.Value, sec, BurpDuration.NameSave);
            cfg.Write(IsWet.Value, sec, IsWet.NameSave);
        }

        public void LoadFromConfig(TORVAVOConfig cfg, string sec)
        {
            Temp.Value = cfg.Read(Temp.Value, sec, Temp.NameSave);
            TempMax.Value = cfg.Read(TempMax.Value, sec, TempMax.NameSave);
            BurpInterval.Value = cfg.Read(BurpInterval.Value, sec, BurpInterval.NameSave);
            BurpDuration.Value = cfg.Read(BurpDuration.Value, sec, BurpDuration.NameSave);
            IsWet.Value = cfg.Read(IsWet.Value, sec, IsWet.NameSave);
        }

        /// <summary>
        /// Each enabled group is appended with a leading "; ". With no group enabled the result is
        /// empty; otherwise it looks like "; Temp: 10 Max: 50".
        /// </summary>
        public string GetDescription()
        {
            string retVal = "";
            if (EnableTemp)
                retVal += $"; Temp: {Temp.Value} Max: {TempMax.Value}";
            if (EnableBurp)
                retVal += $"; Burp: {BurpInterval.Value} {BurpDuration.Value}";
            if (EnableWet)
                retVal += $"; Wet: {IsWet.Value}";
            return retVal;
        }

        /// <summary>
        /// Stores only this side's values in aRunState.Anode or aRunState.Cathode. The instrument
        /// calls pass both sides, so the other side's values are whatever the run state already
        /// holds.
        /// </summary>
        public void RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            var io = InstrInfo.GetOptions;
            AcquireRunFuel fuel;
            bool enableBurp;
            bool enableWetDry;
            eFollow tempFollow;
            if (iMode == eSideAC.A)
            {
                fuel = aRunState.Anode;
                enableBurp = io.EnableAnodeBurp;
                enableWetDry = io.EnableAnodeWetDry || io.EnableAnodeAuxOutput;
                tempFollow = eFollow.Anode;
            }
            else
            {
                fuel = aRunState.Cathode;
                enableBurp = io.EnableCathodeBurp;
                enableWetDry = io.EnableCathodeWetDry || io.EnableCathodeAuxOutput;
                tempFollow = eFollow.Cathode;
            }
            fuel.BurpInterval = BurpInterval.Value;
            fuel.BurpDuration = BurpDuration.Value;
            // Sent only when this side's burp option is on, yet it always carries both sides'
            // interval and duration.
            if (enableBurp)
                aRunState.torvavo890.SetGasBurp(aRunState.Anode.BurpInterval, aRunState.Anode.BurpDuration, aRunState.Cathode.BurpInterval, aRunState.Cathode.BurpDuration);
            // Wet stays false unless wet/dry is enabled for this side and IsWet is true.
            fuel.Wet = false;
            if (enableWetDry && IsWet.Value)
                fuel.Wet = true;
            // With a wet/dry option, wet gives 1. With an auxiliary output the level is inverted,
            // so wet gives 0. The auxiliary check runs second and wins when both options are on.
            // With neither option the code is 0.
            int anodeWet = 0;
            if (io.EnableAnodeWetDry)
                anodeWet = aRunState.Anode.Wet ? 1 : 0;
            if (io.EnableAnodeAuxOutput)
                anodeWet = aRunState.Anode.Wet ? 0 : 1;
            int cathodeWet = 0;
            if (io.EnableCathodeWetDry)
                cathodeWet = aRunState.Cathode.Wet ? 1 : 0;
            if (io.EnableCathodeAuxOutput)
                cathodeWet = aRunState.Cathode.Wet ? 0 : 1;
            aRunState.torvavo890.SetGasWetDry(anodeWet, cathodeWet);
            fuel.TempOn = Temp.Value;
            fuel.TempMax = TempMax.Value;
            // While the temperature alarm is locked, the setpoints and maximums are still stored
            // in the run state but are not sent to the instrument.
            if (!aRunState.TempAlarmLocked)
            {
                aRunState.torvavo890.SetTemperature(aRunState.TempCellOn, aRunState.Anode.TempOn, aRunState.Cathode.TempOn, aRunState.TempAuxOn);
                aRunState.torvavo890.SetTemperatureLimits(aRunState.TempMaxCell, aRunState.Anode.TempMax, aRunState.Cathode.TempMax, aRunState.TempMaxAux);
            }
            // For each follower of this side with an address above 0, TempFOn becomes TempOn *
            // Multiply + Offset, and the last match wins. For example, TempOn 60, Multiply 1 and
            // Offset 5 give 65. With no match, TempFOn keeps its previous value.
            foreach (var follower in io.TempFollows)
                if(follower.Follow == tempFollow && follower.Address > 0)
                    fuel.TempFOn = fuel.TempOn * follower.Multiply + follower.Offset;
        }

    }
}
