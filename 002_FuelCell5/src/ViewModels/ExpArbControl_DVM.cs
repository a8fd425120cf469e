using System.IO;
using CommunityToolkit.Mvvm.Input;
using MvvmDialogs.FrameworkDialogs.OpenFile;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;

namespace FuelCell5.ViewModels
{
    /// <summary>
    /// An arbitrary-control step: its steps come from an arbitrary control file (.fcc), one
    /// ArbItem per line.
    /// </summary>
    public partial class ExpArbControl_DVM : ExpItem
    {
        public ParamS SetupName { get; set; }

        /// <summary>The steps of the file as LoadArbList last read them.</summary>
        public List<ArbItem> ArbList { get; private set; } = [];

        public ExpArbControl_DVM() : base("Arbitrary Control")
        {
            ExpType = eExpType.ArbControl;
            SetupName = new ParamS("", "Arb File", "File", "Arbitrary Control File", "The arbitrary control file (.fcc) to run");
        }

        public ExpArbControl_DVM(ExpArbControl_DVM prev) : base(prev)
        {
            ExpType = prev.ExpType;
            SetupName = new ParamS(prev.SetupName);
            ArbList = [.. prev.ArbList];
        }

        /// <summary>
        /// Reads the file into ArbList. Returns false when the file can't be read or
        /// a line holds a control code that doesn't exist; aUsesImpedance tells whether a step
        /// measures or locks the impedance.
        /// </summary>
        public bool LoadArbList(string aFileName, out bool aUsesImpedance)
        {
            aUsesImpedance = false;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(aFileName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return false;
            }
            var items = lines.Where(l => l.Trim().Length > 0).Select(l => new ArbItem(l)).ToList();
            ArbList = items;
            aUsesImpedance = items.Any(i => i.Arb == eArb.MeasureZ || i.Arb == eArb.LockZ);
            return !items.Any(i => i.Arb == eArb.Comment && i.Comment.StartsWith("Unknown Control"));
        }

        /// <summary>Shows the file's lines in the .fcc viewer; the same button hides it again.</summary>
        [RelayCommand]
        void ViewFile()
        {
            LoadArbList(SetupName.Value, out _);
            IIO.Mwvm?.ViewFccCommand.Execute(ArbList.Select(a => a.GetDescription()).ToList());
        }

        [RelayCommand]
        void OpenFile()
        {
            OpenFileDialogSettings aSettings = new()
            {
                Title = "Select Arbitrary Control File",
                InitialDirectory = Path.GetDirectoryName(SetupName.Value) ?? IIO.SetupFileDir,
                Filter = "Arbitrary control files (*.fcc)|*.fcc|All files (*.*)|*.*",
                FileName = Path.GetFileName(SetupName.Value),
                DefaultExt = ".fcc"
            };
            if (IIO.Mwvm?.dialogService.ShowOpenFileDialog(this, aSettings) == true)
                SetupName.Value = aSettings.FileName;
        }

        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            SetupName.Value = aCfg.Read(SetupName.Value, aSection, SetupName.NameSave);
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write(SetupName.Value, aSection, SetupName.NameSave);
        }

        public override string GetDescription => base.GetDescription + "; " + Path.GetFileName(SetupName.Value);

        // Run state: the next line to run, what the running line waits for, the limits the Term
        // lines set, and the copies of the background settings the lines change.
        int runLine;
        bool runTakePoint;
        long runPauseEndMS;
        TermItem runTerm = new();
        ExpLoadZFreq_DVM? runZ;
        ExpFuel_DVM? runFuel;
        List<int> runRpList = [];

        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            base.RunStart(aStatus, aPoint, ref aRunState, aRpList);
            RunPstatOn(aStatus, aRunState, false);
            RunPSOn(aStatus, aRunState, false);
            runLine = 0;
            runTakePoint = false;
            runPauseEndMS = long.MaxValue;
            runTerm = new();
            runZ = null;
            runFuel = null;
            runRpList = aRpList;
            return RunLines(aStatus, aPoint, ref aRunState);
        }

        /// <summary>
        /// Runs the file's lines in order from runLine, each marked in the .fcc viewer, until one
        /// waits (Take Point, Pause, Measure Impedance); after the last line the step ends.
        /// </summary>
        eGoto RunLines(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
        {
            while (runLine < ArbList.Count)
            {
                IIO.Mwvm?.ChgSelectedTestButtonCommand.Execute(runLine);
                if (RunLine(ArbList[runLine++], aStatus, aPoint, ref aRunState)) return eGoto.Continue;
            }
            return eGoto.NextStep;
        }

        /// <summary>
        /// Does what the line's code names, through the call the program makes for that setting
        /// elsewhere, and returns true when the line waits. A value the line leaves out keeps the
        /// setting's present value. Codes that nothing in the program carries out are skipped.
        /// </summary>
        bool RunLine(ArbItem aItem, DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
        {
            double[] v = aItem.ValArray ?? [];
            double V(int i, double aKeep = 0) => i < v.Length ? v[i] : aKeep;
            eGoto G() => v.Length > 2 ? (eGoto)(int)v[2] : eGoto.NextStep;
            AcquireRunState rs = aRunState;
            if (aItem.Arb is >= eArb.SetTemps and <= eArb.SetWetDry or eArb.SetAMG) runFuel ??= new ExpFuel_DVM(rs.ExpFuel, false);
            ExpFuel_DVM f = runFuel!;
            switch (aItem.Arb)
            {
                case eArb.Pause: runPauseEndMS = aPoint.TimeMS + (long)(V(1) * 1000); return true;
                case eArb.TakePoint: runTakePoint = true; return true;
                case eArb.SetCC: SetLoad(rs, E_ControlMode.Current, ref rs.I, V(1)); break;
                case eArb.SetCCcm2: SetLoad(rs, E_ControlMode.Current, ref rs.I, V(1) * rs.SurfaceArea / 1000); break;
                case eArb.SetCV: SetLoad(rs, E_ControlMode.Potential, ref rs.E, V(1)); break;
                case eArb.SetCVavg: SetLoad(rs, E_ControlMode.Potential, ref rs.E, V(1) * rs.StackNumber); break;
                case eArb.SetCP: SetLoad(rs, E_ControlMode.Power, ref rs.P, V(1)); break;
                case eArb.SetCPcm2: SetLoad(rs, E_ControlMode.Power, ref rs.P, V(1) * rs.SurfaceArea * rs.StackNumber / 1000); break;
                case eArb.SetCViR: SetLoad(rs, E_ControlMode.PotentialIR, ref rs.EiR, V(1)); break;
                case eArb.SetCViRavg: SetLoad(rs, E_ControlMode.PotentialIR, ref rs.EiR, V(1) * rs.StackNumber); break;
                case eArb.SetLoadE: SetLoad(rs, E_ControlMode.LoadE, ref rs.LoadE, V(1)); break;
                case eArb.SetRangeI:
                    // As the load steps set their range.
                    if ((eRangeI)(int)V(1) == eRangeI.BackGround) rs.RangeI = rs.RangeIBackground;
                    if ((int)V(1) >= -2) rs.RangeI = (eRangeI)(int)V(1);
                    rs.torvavo890.Set890eCurrentRange((int)rs.RangeI, (int)rs.RangeI, (int)rs.RangeI);
                    break;
                // The fuel settings change a copy of the background Fuel and send through its helpers.
                case eArb.SetTemps:
                    rs.TempCellOn = V(1, rs.TempCellOn);
                    f.AnodeMisc.Temp.Value = V(2, f.AnodeMisc.Temp.Value);
                    f.CathodeMisc.Temp.Value = V(3, f.CathodeMisc.Temp.Value);
                    rs.TempAuxOn = V(4, rs.TempAuxOn);
                    RunMisc(f, aStatus, aPoint, ref aRunState);
                    break;
                case eArb.SetFlows:
                    f.AnodeGas.Min.Value = V(1, f.AnodeGas.Min.Value);
                    f.CathodeGas.Min.Value = V(2, f.CathodeGas.Min.Value);
                    f.AnodeGas.RunStart(aStatus, aPoint, ref aRunState, runRpList);
                    f.CathodeGas.RunStart(aStatus, aPoint, ref aRunState, runRpList);
                    break;
                case eArb.SetMixAnode: SetMix(f.AnodeMix, V, aStatus, aPoint, ref aRunState); break;
                case eArb.SetMixCathode: SetMix(f.CathodeMix, V, aStatus, aPoint, ref aRunState); break;
                case eArb.SetBurp:
                    f.AnodeMisc.BurpInterval.Value = V(1, f.AnodeMisc.BurpInterval.Value);
                    f.AnodeMisc.BurpDuration.Value = V(2, f.AnodeMisc.BurpDuration.Value);
                    f.CathodeMisc.BurpInterval.Value = V(3, f.CathodeMisc.BurpInterval.Value);
                    f.CathodeMisc.BurpDuration.Value = V(4, f.CathodeMisc.BurpDuration.Value);
                    RunMisc(f, aStatus, aPoint, ref aRunState);
                    break;
                case eArb.SetWetDry:
                    f.AnodeMisc.IsWet.Value = V(1, f.AnodeMisc.IsWet.Value ? 1 : 0) != 0;
                    f.CathodeMisc.IsWet.Value = V(2, f.CathodeMisc.IsWet.Value ? 1 : 0) != 0;
                    RunMisc(f, aStatus, aPoint, ref aRunState);
                    break;
                case eArb.SetAMG:
                    f.AnodeAMG.Channel.Value = (eAMGType)(int)V(1, Convert.ToInt32(f.AnodeAMG.Channel.Value));
                    f.CathodeAMG.Channel.Value = (eAMGType)(int)V(2, Convert.ToInt32(f.CathodeAMG.Channel.Value));
                    f.AnodeAMG.RunStart(aStatus, aPoint, ref aRunState, runRpList);
                    f.CathodeAMG.RunStart(aStatus, aPoint, ref aRunState, runRpList);
                    break;
                case eArb.SetPressure:
                    // A copy of the background Pressure with the line's pressures, sent by its RunStart.
                    ExpPress_DVM press = new(rs.ExpPress, false);
                    press.AnodePressure.Value = V(1, press.AnodePressure.Value);
                    press.CathodePressure.Value = V(2, press.CathodePressure.Value);
                    press.RunStart(aStatus, aPoint, ref aRunState, runRpList);
                    break;
                // The Apply codes switch as the main window's buttons do (AcquireClass.ProcessModes);
                // one value for Apply/Stop Temp switches all four channels.
                case eArb.ApplyTemp:
                    rs.TempCellMode = V(1) != 0; rs.TempAnodeMode = V(2, V(1)) != 0; rs.TempCathodeMode = V(3, V(1)) != 0; rs.TempAuxMode = V(4, V(1)) != 0;
                    rs.torvavo890.SetTemperatureMode(rs.TempCellMode ? 1 : 0, rs.TempAnodeMode ? 1 : 0, rs.TempCathodeMode ? 1 : 0, rs.TempAuxMode ? 1 : 0,
                        rs.TempFCellMode ? 1 : 0, rs.TempFAnodeMode ? 1 : 0, rs.TempFCathodeMode ? 1 : 0, rs.TempFAuxMode ? 1 : 0);
                    break;
                case eArb.ApplyFlow: rs.torvavo890.SetGasMode((int)V(1)); break;
                case eArb.ApplyLoad: rs.torvavo890.SetLoadMode((int)V(1)); break;
                case eArb.ApplyPressure: rs.torvavo890.SetGasPressureMode((int)V(1)); break;
                // The outputs and locks the load carries: the 890's digital bits, an aux PLC
                // control (number, setpoint), the impedance lock, a humidifier's drain/fill (tank, mode).
                case eArb.SetDigitalOut: rs.torvavo890.Set890Bits((int)V(1)); break;
                case eArb.SetAuxPLC: rs.torvavo890.SetAuxControl((int)V(1), V(2)); break;
                case eArb.LockZ: rs.torvavo890.SetLoadIRLock((int)V(1)); break;
                case eArb.SetDrainFill: rs.torvavo890.SetDrainFill((int)V(1), (int)V(2)); break;
                // The forced exception tests: one on this (the acquisition) thread, one on the server's.
                case eArb.ArbControlForcedAcquireException: throw new Exception(ArbDict.Name(aItem.Arb));
                case eArb.ArbControlForcedComException: rs.torvavo890.SimulateUnhandledException(); break;
                case eArb.MeasureZ:
                    // The load impedance sweep (ExpLoadZFreq_DVM) over the line's frequencies, each
                    // given as Freq, AmplMinI, AmplMaxI, AmplPercentI; its RunSave reads the points.
                    if (!IIO.EnableLoadFra) break;
                    aItem.ZList = [];
                    for (int i = 1; i + 3 < v.Length; i += 4)
                        aItem.ZList.Add(new ArbItemZ { Freq = v[i], AmplMinI = v[i + 1], AmplMaxI = v[i + 2], AmplPercentI = v[i + 3] });
                    rs.torvavo890.Set880SweepClear();
                    foreach (ArbItemZ z in aItem.ZList)
                        rs.torvavo890.Set880SweepAdd(z.Freq, z.AmplPercentI, z.AmplMinI, z.AmplMaxI, rs.ExpFRA.IntegSeconds.Value, rs.ExpFRA.IntegCycles.Value,
                            (int)(eFraRange)rs.ExpFRA.RangeV1.Value, (int)(eFraRange)rs.ExpFRA.RangeV2.Value);
                    runZ = new ExpLoadZFreq_DVM();
                    runZ.RunSweepStart(rs);
                    return true;
                // A Term line sets a limit; crossing it ends the step with the line's goto (value 2,
                // next step when left out), as TermHelper's limits do.
                case eArb.TermIMin: runTerm.ILimitMin = V(1); runTerm.ILimitMinType = G(); break;
                case eArb.TermIMax: runTerm.ILimitMax = V(1); runTerm.ILimitMaxType = G(); break;
                case eArb.TermVMin: runTerm.VLimitMin = V(1); runTerm.VLimitMinType = G(); break;
                case eArb.TermVMax: runTerm.VLimitMax = V(1); runTerm.VLimitMaxType = G(); break;
                case eArb.TermPMin: runTerm.PLimitMin = V(1); runTerm.PLimitMinType = G(); break;
                case eArb.TermPMax: runTerm.PLimitMax = V(1); runTerm.PLimitMaxType = G(); break;
                case eArb.TermViRMin: runTerm.ViRLimitMin = V(1); runTerm.ViRLimitMinType = G(); break;
                case eArb.TermViRMax: runTerm.ViRLimitMax = V(1); runTerm.ViRLimitMaxType = G(); break;
                case eArb.TermTempCellMin: runTerm.TempCellLimitMin = V(1); runTerm.TempCellLimitMinType = G(); break;
                case eArb.TermTempCellMax: runTerm.TempCellLimitMax = V(1); runTerm.TempCellLimitMaxType = G(); break;
                case eArb.TermTempAnodeMin: runTerm.TempAnodeLimitMin = V(1); runTerm.TempAnodeLimitMinType = G(); break;
                case eArb.TermTempAnodeMax: runTerm.TempAnodeLimitMax = V(1); runTerm.TempAnodeLimitMaxType = G(); break;
                case eArb.TermTempCathodeMin: runTerm.TempCathodeLimitMin = V(1); runTerm.TempCathodeLimitMinType = G(); break;
                case eArb.TermTempCathodeMax: runTerm.TempCathodeLimitMax = V(1); runTerm.TempCathodeLimitMaxType = G(); break;
                case eArb.Comment: break;
                default: FC5Utils.LogMessage($"ArbControl: {aItem.Arb} skipped"); break;
            }
            return false;
        }

        /// <summary>Sends a load set point as the load steps do: its value, then the control mode with it.</summary>
        static void SetLoad(AcquireRunState aRunState, E_ControlMode aMode, ref double aValue, double aNew)
        {
            aValue = aNew;
            aRunState.ControlMode = aMode;
            aRunState.torvavo890.SetLoadControl((int)aMode, aNew);
        }

        void RunMisc(ExpFuel_DVM aFuel, DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
        {
            aFuel.AnodeMisc.RunStart(aStatus, aPoint, ref aRunState, runRpList);
            aFuel.CathodeMisc.RunStart(aStatus, aPoint, ref aRunState, runRpList);
        }

        void SetMix(FuelMixHelper aMix, Func<int, double, double> V, DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
        {
            aMix.PPM1.Value = V(1, aMix.PPM1.Value);
            aMix.PPM2.Value = V(2, aMix.PPM2.Value);
            aMix.PPM3.Value = V(3, aMix.PPM3.Value);
            aMix.PPM4.Value = V(4, aMix.PPM4.Value);
            aMix.PPM5.Value = V(5, aMix.PPM5.Value);
            aMix.RunStart(aStatus, aPoint, ref aRunState, runRpList);
        }

        /// <summary>The goto of the first limit the point crosses, or Continue.</summary>
        eGoto RunTermTest(DataPoint aPoint)
        {
            double[] d = aPoint.DataArray;
            TermItem t = runTerm;
            eGoto gt = eGoto.Continue;
            void Test(E_DataType aType, double aMin, eGoto aMinType, double aMax, eGoto aMaxType)
            {
                if (gt == eGoto.Continue && aMin != -1 && d[(int)aType] < aMin) gt = aMinType;
                if (gt == eGoto.Continue && aMax != -1 && d[(int)aType] > aMax) gt = aMaxType;
            }
            Test(E_DataType.I, t.ILimitMin, t.ILimitMinType, t.ILimitMax, t.ILimitMaxType);
            Test(E_DataType.E, t.VLimitMin, t.VLimitMinType, t.VLimitMax, t.VLimitMaxType);
            Test(E_DataType.P, t.PLimitMin, t.PLimitMinType, t.PLimitMax, t.PLimitMaxType);
            Test(E_DataType.EComp, t.ViRLimitMin, t.ViRLimitMinType, t.ViRLimitMax, t.ViRLimitMaxType);
            Test(E_DataType.TempCell, t.TempCellLimitMin, t.TempCellLimitMinType, t.TempCellLimitMax, t.TempCellLimitMaxType);
            Test(E_DataType.TempAnode, t.TempAnodeLimitMin, t.TempAnodeLimitMinType, t.TempAnodeLimitMax, t.TempAnodeLimitMaxType);
            Test(E_DataType.TempCathode, t.TempCathodeLimitMin, t.TempCathodeLimitMinType, t.TempCathodeLimitMax, t.TempCathodeLimitMaxType);
            return gt;
        }

        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto gt = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
            if (runZ != null)
            {
                // The sweep's own RunSave saves its points; the next line runs once it ends.
                if (runZ.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList) == eGoto.Continue)
                {
                    runPointNo += aSaveList.Count;
                    return gt;
                }
                runZ.RunStop(aStatus, aPoint, ref aRunState);
                runZ = null;
                gt = RunLines(aStatus, aPoint, ref aRunState);
            }
            for (int ind = 0; ind < aDataList.Count && gt == eGoto.Continue; ind++)
            {
                var element = aDataList[ind];
                gt = RunTermTest(element);
                if (gt != eGoto.Continue || runTakePoint) aSaveList.Add(element);
                if (gt != eGoto.Continue) break;
                if (runTakePoint) runTakePoint = false;
                else if (element.TimeMS >= runPauseEndMS) runPauseEndMS = long.MaxValue;
                else continue;
                gt = RunLines(aStatus, element, ref aRunState);
            }
            runPointNo += aSaveList.Count;
            return gt;
        }

        public override bool RunStop(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
        {
            runZ?.RunStop(aStatus, aPoint, ref aRunState);
            runZ = null;
            return base.RunStop(aStatus, aPoint, ref aRunState);
        }
    }
}
