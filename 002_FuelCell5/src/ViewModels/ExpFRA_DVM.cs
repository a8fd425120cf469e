using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;
using System.Windows;

namespace FuelCell5.ViewModels
{
    /// <summary>
    /// Experiment item that holds the parameters of a frequency response measurement.
    /// </summary>
    public partial class ExpFRA_DVM : ExpItem
    {
        /// <summary>
        /// Plain bool rather than a Param object, taken from IIO.EnableLoadFra at construction;
        /// LoadFromConfig, SaveToConfig and ResetValues leave it alone, so only the copy
        /// constructor carries it from one item to another.
        /// </summary>
        [ObservableProperty]
        private bool enabled;

        /// <summary>
        /// The toolkit generates a public IntegSeconds property whose setter raises PropertyChanged
        /// when the ParamF object is replaced; changing Value inside the existing object does not
        /// go through that setter.
        /// </summary>
        [ObservableProperty]
        private ParamF integSeconds;

        [ObservableProperty]
        private ParamI integCycles;

        [ObservableProperty]
        private ParamB useHFR;

        [ObservableProperty]
        private ParamF hFRIntegSeconds;

        [ObservableProperty]
        private ParamF hFRFrequency;

        [ObservableProperty]
        private ParamF hFRIntervalSeconds;

        [ObservableProperty]
        private ParamF hFRAmplPercent;

        [ObservableProperty]
        private ParamF hFRAmplMinI;

        [ObservableProperty]
        private ParamF hFRAmplMaxI;

        /// <summary>
        /// Holds an eFraRange boxed as Enum; the casts in LoadFromConfig and SaveToConfig, and
        /// Convert.ToInt32 in RunStart, all rely on that enum type being stored here.
        /// </summary>
        [ObservableProperty]
        private ParamC rangeV1;

        [ObservableProperty]
        private ParamC rangeV2;

        [ObservableProperty]
        private ParamB measureAmplitude;

        [ObservableProperty]
        private ParamB measureWhole;

        [ObservableProperty]
        private ParamB measureRef1;

        [ObservableProperty]
        private ParamB measureRef2;

        /// <summary>
        /// Constructor
        /// </summary>
        public ExpFRA_DVM(bool isvis = true) : base("FRA_Settings")
        {
            // Set before the parameters are built and never changed again in this class.
            Enabled = IIO.EnableLoadFra;
            ExpType = eExpType.FRA;

            // Limits read as a lower bound and an upper bound, each with its comparison: here the
            // value must be above 0 and at most 1000000. The default of 0.5 must match the value
            // in ResetValues.
            IntegSeconds = new ParamF(
                0.5,
                "Integration Seconds",
                "",
                "Integration Time (Seconds)",
                "",
                new ParamLimits<double>(0.0, ">", 1000000, "<=")
            );

            // IntegCycles is the cycle count sent to Set880HFR in RunStart; IntegSeconds itself is
            // only used for the description and the config file.
            IntegCycles = new ParamI(
                3,
                "Integration Cycles",
                "",
                "Minimum Integration Cycles",
                "",
                new ParamLimits<int>(0, ">", 1000000, "<=")
            );

            UseHFR = new ParamB(
                true,
                "HFR Enabled",
                "",
                "Use HFR",
                "Measure High Frequency Resistance");

            // Allowed range is 0.01 to 2 seconds, both ends inclusive; this is the integration
            // time passed to Set880HFR.
            HFRIntegSeconds = new ParamF(
                0.2,
                "HFR Integration Seconds",
                "",
                "Integration Time (Seconds)",
                "",
                new ParamLimits<double>(0.01, ">=", 2, "<=")
            );

            // The upper limit comes from the instrument's LoadZFreq.MaxVal and is read once, here;
            // a copy made with the copy constructor takes its limits from prev instead.
            HFRFrequency = new ParamF(
                1000.0,
                "HFR Frequency",
                "",
                "HFR Frequency (Hz)",
                "Frequency for HFR measurements",
                new ParamLimits<double>(10, ">=", (double)InstrInfo.GetInstance.LoadZFreq.MaxVal, "<=")
            );

            // Minimum of 2 seconds matters because RunStart sends 0 for this interval when HFR is
            // off, so 0 must stay outside the valid range.
            HFRIntervalSeconds = new ParamF(
                5.0,
                "HFR Interval",
                "",
                "Interval (Seconds)",
                "Interval between HFR measurements",
                new ParamLimits<double>(2, ">=", 10000, "<=")
            );
            HFRAmplPercent = new ParamF(
                10.0,
                "HFR AmplPercent",
                "",
                "AC RMS Amplitude (%)",
                "Amplitude of the HFR sine wave",
                new ParamLimits<double>(0.1, ">=", 20, "<=")
            );
            // Min and max amplitude share the same 0.001 to 100 A limits; the defaults put them at
            // the two ends of that range.
            HFRAmplMinI = new ParamF(
                0.001,
                "HFR AmplMinI",
                "",
                "Amplitude Minimum (Amps)",
                "Minimum amplitude of the HFR sine wave",
                new ParamLimits<double>(0.001, ">=", 100, "<=")
            );
            HFRAmplMaxI = new ParamF(
                100.0,
                "HFR AmplMaxI",
                "",
                "Amplitude Maximum (Amps)",
                "Maximum amplitude of the HFR sine wave",
                new ParamLimits<double>(0.001, ">=", 100, "<=")
            );

            // The label array and the Enum array are parallel: label i belongs to value i, so
            // reordering or adding an entry in one array needs the same change in the other.
            RangeV1 = new ParamC(
                eFraRange.Auto50mVMinimum,
                "Range V1", "", 
                "Range V1", 
                "Select the V1 (Cell Voltage) Input Range)",
                new string[] 
                { 
                    "Auto: 50 mV Minimum", 
                    "Auto: 500 mV Minimum", 
                    "Fixed: 50 mV", 
                    "Fixed: 500 mV", 
                    "Fixed: 5 V" 
                },
                new Enum[] 
                { 
                    eFraRange.Auto50mVMinimum, 
                    eFraRange.Auto500mVMinimum,
                    eFraRange.Fixed50mV, 
                    eFraRange.Fixed500mV, 
                    eFraRange.Fixed5V
                });

            // Same five choices as RangeV1 and the same order rules; only the names and the help
            // text differ.
            RangeV2 = new ParamC(
                eFraRange.Auto50mVMinimum,
                "Range V2", "", 
                "Range V2", 
                "Select the V2 (Cell Voltage) Input Range)",
                new string[] 
                { 
                    "Auto: 50 mV Minimum", 
                    "Auto: 500 mV Minimum", 
                    "Fixed: 50 mV", 
                    "Fixed: 500 mV", 
                    "Fixed: 5 V" 
                },
                new Enum[] 
                { 
                    eFraRange.Auto50mVMinimum, 
                    eFraRange.Auto500mVMinimum,
                    eFraRange.Fixed50mV, 
                    eFraRange.Fixed500mV, 
                    eFraRange.Fixed5V
                });

            // Unlike the other booleans, this has no help text, and RunStart does not send it to
            // the instrument.
            MeasureAmplitude   = new ParamB(false, "MeasureAmplitude", "", "Measure Amplitude", "");

            // Whole, Ref1 and Ref2 become the three 1/0 flags of Set880Mux in RunStart; only Whole
            // is on by default.
            MeasureWhole = new ParamB(
                true,
                "Use Whole", "", 
                "Measure Whole", 
                "Measure impedance using the whole cell leads");
            
            MeasureRef1 = new ParamB(
                false,
                "Use Ref1", "", 
                "Measure Ref1", 
                "Measure impedance using the Ref1 cell leads");
            
            MeasureRef2 = new ParamB(
                false,
                "Use Ref2", "", 
                "Measure Ref2", 
                "Measure impedance using the Ref2 cell leads");

            // Controls whether the base class's copy-to-background option is shown; both
            // constructors take it as a parameter rather than from the config file.
            IsCopyToBkgndVisible = isvis;
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="prev"></param>
        public ExpFRA_DVM(ExpFRA_DVM prev, bool isvis = true) :
            base(prev)
        {
            // ExpType is copied from prev rather than set to FRA, so a copy keeps whatever type
            // prev carried.
            ExpType = prev.ExpType;
            Enabled = prev.Enabled;
            // Each parameter gets a new object built from prev's, so the copy and the original
            // never share a Param instance and editing one does not touch the other through these
            // references.
            IntegSeconds = new ParamF(prev.IntegSeconds);
            IntegCycles = new ParamI(prev.IntegCycles);
            UseHFR = new ParamB(prev.UseHFR);
            HFRIntegSeconds = new ParamF(prev.HFRIntegSeconds);
            HFRFrequency = new ParamF(prev.HFRFrequency);
            HFRIntervalSeconds = new ParamF(prev.HFRIntervalSeconds);
            HFRAmplPercent = new ParamF(prev.HFRAmplPercent);
            HFRAmplMinI = new ParamF(prev.HFRAmplMinI);
            HFRAmplMaxI = new ParamF(prev.HFRAmplMaxI);
            RangeV1 = new ParamC(prev.RangeV1);
            RangeV2 = new ParamC(prev.RangeV2);
            MeasureAmplitude = new ParamB(prev.MeasureAmplitude);
            MeasureWhole = new ParamB(prev.MeasureWhole);
            MeasureRef1 = new ParamB(prev.MeasureRef1);
            MeasureRef2 = new ParamB(prev.MeasureRef2);
            IsCopyToBkgndVisible = isvis;
        }

        /// <summary>
        /// Load from the config file object the values for the data member.  
        /// </summary>
        /// <param name="aCfg"></param>
        /// <param name="aSection"></param>
        public override void LoadFromConfig(TORVAVOConfig aCfg, String aSection)
        {
            // The base class loads its own values first. Each Read below gets the parameter's
            // current value, the section and the parameter's NameSave key, and its result replaces
            // Value.
            base.LoadFromConfig(aCfg, aSection);
            IntegSeconds.Value = aCfg.Read(IntegSeconds.Value, aSection, IntegSeconds.NameSave);
            IntegCycles.Value = aCfg.Read(IntegCycles.Value, aSection, IntegCycles.NameSave);
            UseHFR.Value = aCfg.Read(UseHFR.Value, aSection, UseHFR.NameSave);
            HFRFrequency.Value = aCfg.Read(HFRFrequency.Value, aSection, HFRFrequency.NameSave);
            HFRIntervalSeconds.Value = aCfg.Read(HFRIntervalSeconds.Value, aSection, HFRIntervalSeconds.NameSave);
            HFRIntegSeconds.Value = aCfg.Read(HFRIntegSeconds.Value, aSection, HFRIntegSeconds.NameSave);
            HFRAmplPercent.Value = aCfg.Read(HFRAmplPercent.Value, aSection, HFRAmplPercent.NameSave);
            HFRAmplMinI.Value = aCfg.Read(HFRAmplMinI.Value, aSection, HFRAmplMinI.NameSave);
            HFRAmplMaxI.Value = aCfg.Read(HFRAmplMaxI.Value, aSection, HFRAmplMaxI.NameSave);
            // The generic Read works on eFraRange, so Value must be unboxed from Enum first; this
            // cast throws InvalidCastException if Value ever holds another enum type.
            RangeV1.Value = aCfg.Read<eFraRange>((eFraRange)RangeV1.Value, aSection, RangeV1.NameSave);
            RangeV2.Value = aCfg.Read<eFraRange>((eFraRange)RangeV2.Value, aSection, RangeV2.NameSave);
            MeasureAmplitude.Value = aCfg.Read(MeasureAmplitude.Value, aSection, MeasureAmplitude.NameSave);
            MeasureWhole.Value = aCfg.Read(MeasureWhole.Value, aSection, MeasureWhole.NameSave);
            MeasureRef1.Value = aCfg.Read(MeasureRef1.Value, aSection, MeasureRef1.NameSave);
            MeasureRef2.Value = aCfg.Read(MeasureRef2.Value, aSection, MeasureRef2.NameSave);
            // CopyBackground is not declared in this class, but it is loaded and saved here
            // alongside the FRA values.
            CopyBackground.Value = aCfg.Read(CopyBackground.Value, aSection, CopyBackground.NameSave);
        }

        /// <summary>
        /// Save to the config file object the values for the data member.
        /// </summary>
        /// <param name="aCfg"></param>
        /// <param name="aSection"></param>
        public override void SaveToConfig(TORVAVOConfig aCfg, String aSection)
        {
            // Keys come from each parameter's NameSave, so a rename there makes LoadFromConfig
            // miss values written under the old key.
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write(IntegSeconds.Value, aSection, IntegSeconds.NameSave);
            aCfg.Write(IntegCycles.Value, aSection, IntegCycles.NameSave);
            aCfg.Write(UseHFR.Value, aSection, UseHFR.NameSave);
            aCfg.Write(HFRFrequency.Value, aSection, HFRFrequency.NameSave);
            aCfg.Write(HFRIntervalSeconds.Value, aSection, HFRIntervalSeconds.NameSave);
            aCfg.Write(HFRIntegSeconds.Value, aSection, HFRIntegSeconds.NameSave);
            aCfg.Write(HFRAmplPercent.Value, aSection, HFRAmplPercent.NameSave);
            aCfg.Write(HFRAmplMinI.Value, aSection, HFRAmplMinI.NameSave);
            aCfg.Write(HFRAmplMaxI.Value, aSection, HFRAmplMaxI.NameSave);
            // Written as eFraRange so that it matches the Read<eFraRange> call in LoadFromConfig.
            aCfg.Write((eFraRange)RangeV1.Value, aSection, RangeV1.NameSave);
            aCfg.Write((eFraRange)RangeV2.Value, aSection, RangeV2.NameSave);
            aCfg.Write(MeasureAmplitude.Value, aSection, MeasureAmplitude.NameSave);
            aCfg.Write(MeasureWhole.Value, aSection, MeasureWhole.NameSave);
            aCfg.Write(MeasureRef1.Value, aSection, MeasureRef1.NameSave);
            aCfg.Write(MeasureRef2.Value, aSection, MeasureRef2.NameSave);
            aCfg.Write(CopyBackground.Value, aSection, CopyBackground.NameSave);
        }

        /// <summary>
        /// Resets the parameter values back to their initial state.
        /// </summary>
        [RelayCommand]
        private void ResetValues()
        {
            // The literals repeat the constructor defaults and must be kept in step with them.
            // Because Value changes inside the existing Param objects, each change is followed by
            // a manual OnPropertyChanged with the property name so that bound views refresh. The
            // [RelayCommand] attribute makes the toolkit expose this method as ResetValuesCommand.
            // Enabled and CopyBackground are not reset.
            IntegSeconds.Value = 0.5;
            OnPropertyChanged("IntegSeconds");
            IntegCycles.Value = 3;
            OnPropertyChanged("IntegCycles");
            UseHFR.Value = true;
            OnPropertyChanged("UseHFR");
            HFRFrequency.Value = 1000.0;
            OnPropertyChanged("HFRFrequency");
            HFRIntervalSeconds.Value = 5.0;
            OnPropertyChanged("HFRIntervalSeconds");
            HFRIntegSeconds.Value = 0.2;
            OnPropertyChanged("HFRIntegSeconds");
            HFRAmplPercent.Value = 10.0;
            OnPropertyChanged("HFRAmplPercent");
            HFRAmplMinI.Value = 0.001;
            OnPropertyChanged("HFRAmplMinI");
            HFRAmplMaxI.Value = 100.0;
            OnPropertyChanged("HFRAmplMaxI");
            // Assigning the enum boxes it as Enum, the same type the constructor uses for the
            // default.
            RangeV1.Value = eFraRange.Auto50mVMinimum;
            OnPropertyChanged("RangeV1");
            RangeV2.Value = eFraRange.Auto50mVMinimum;
            OnPropertyChanged("RangeV2");
            MeasureAmplitude.Value = false;
            OnPropertyChanged("MeasureAmplitude");
            MeasureWhole.Value = true;
            OnPropertyChanged("MeasureWhole");
            MeasureRef1.Value = false;
            OnPropertyChanged("MeasureRef1");
            MeasureRef2.Value = false;
            OnPropertyChanged("MeasureRef2");
        }

        /// <summary>
        /// Sends the HFR point and the impedance inputs to the load's analyser and moves on without
        /// a data file of its own; with HFR off the interval goes out as 0, which stops it.
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            // The arguments go out in this order: frequency, percent, minimum and maximum
            // amplitude, HFR integration seconds, cycles, the two ranges, and the interval.
            // Convert.ToInt32 sends each range's underlying enum number, not its list position, so
            // changing eFraRange's numeric values changes what the instrument receives. Example:
            // UseHFR false with HFRIntervalSeconds 5.0 sends an interval of 0.
            aRunState.torvavo890.Set880HFR(HFRFrequency.Value, HFRAmplPercent.Value, HFRAmplMinI.Value, HFRAmplMaxI.Value, HFRIntegSeconds.Value, IntegCycles.Value,
                Convert.ToInt32(RangeV1.Value), Convert.ToInt32(RangeV2.Value), UseHFR.Value ? HFRIntervalSeconds.Value : 0);
            // Booleans become integers in the order Whole, Ref1, Ref2; with the defaults this
            // sends 1, 0, 0.
            aRunState.torvavo890.Set880Mux(MeasureWhole.Value ? 1 : 0, MeasureRef1.Value ? 1 : 0, MeasureRef2.Value ? 1 : 0);
            // Control moves straight to the next step once both settings are sent; this method
            // does not wait for any measurement.
            return eGoto.NextStep;
        }

        /// <summary>
        /// a string that describes this props class
        /// </summary>
        public override string GetDescription
        {
            get
            {
                // Only IntegSeconds and UseHFR are added to the base description, each as ";
                // NameShort: Text", for example "…; Integration Seconds: 0.5" if those are the
                // short name and text.
                return base.GetDescription +
                    $"; {IntegSeconds.NameShort}: {IntegSeconds.Text}" +
                    $"; {UseHFR.NameShort}: {UseHFR.Text}";
            }
        }
    }
}
