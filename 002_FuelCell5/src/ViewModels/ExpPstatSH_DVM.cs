/*
 * Stores a potentiostat step as an ordered list of segments and turns that list into one
 * potentiostat run. The Add, Edit and Delete commands change the list through a dialog and use
 * SelectedSegment to find their position. LoadFromConfig and SaveToConfig keep the list under
 * numbered keys, and each save ends with a None entry so the next load stops there. When the step
 * runs, RunStart turns the segments, in list order, into the potentiostat's 885 list and starts
 * it. After that, RunSave keeps reading buffered points until the potentiostat reports the list
 * finished, and RunStop ends the potentiostat step.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MvvmDialogs;
using FuelCell5.Models;
using JalteMex;

namespace FuelCell5.ViewModels
{
    /// <summary>
    /// A potentiostat step built from segments (set, scan, hold, open circuit), each edited in
    /// its own ExpPstatSHSeg_DVM dialog.
    /// </summary>
    public partial class ExpPstatSH_DVM : ExpItem
    {
        /// <summary>
        /// List order is run order, since RunStart and SaveToConfig both walk the list from first
        /// to last.
        /// </summary>
        public ObservableCollection<ExpPstatSHSeg_DVM> Segments { get; set; } = [];

        /// <summary>
        /// The generated SelectedSegment gives the insert position for Add and the target for Edit
        /// and Delete. When it is null, Edit and Delete do nothing and Add appends.
        /// </summary>
        [ObservableProperty]
        private ExpPstatSHSeg_DVM? selectedSegment;

        private readonly IDialogService dialogService;

        public ExpPstatSH_DVM(IDialogService ds) : base("PSTAT: Segments")
        {
            ExpType = eExpType.PstatSH;
            dialogService = ds;
        }

        /// <summary>
        /// A copy gets a new list with a new segment built from each of prev's, but it keeps the
        /// same dialog service.
        /// </summary>
        public ExpPstatSH_DVM(ExpPstatSH_DVM prev) : base(prev)
        {
            ExpType = prev.ExpType;
            dialogService = prev.dialogService;
            foreach (var seg in prev.Segments)
                Segments.Add(new ExpPstatSHSeg_DVM(seg));
        }

        [RelayCommand]
        void AddSegment()
        {
            // A new segment reaches the list only when the dialog returns true, so Cancel adds
            // nothing. On OK it goes just after the selection: with three segments and index 1
            // selected, it is inserted at index 2.
            var seg = new ExpPstatSHSeg_DVM();
            if (dialogService.ShowDialog(this, seg) == true)
                Segments.Insert(SelectedSegment is null ? Segments.Count : Segments.IndexOf(SelectedSegment) + 1, seg);
        }

        [RelayCommand]
        void EditSegment()
        {
            if (SelectedSegment is null) return;
            // The dialog edits a copy, so Cancel leaves the segment as it was.
            var seg = new ExpPstatSHSeg_DVM(SelectedSegment);
            // On OK the edited copy replaces the original at the same index, and
            // ObservableCollection reports this as a Replace change.
            if (dialogService.ShowDialog(this, seg) == true)
                Segments[Segments.IndexOf(SelectedSegment)] = seg;
        }

        [RelayCommand]
        void DeleteSegment()
        {
            // The segment is removed at once, with no dialog.
            if (SelectedSegment is not null) Segments.Remove(SelectedSegment);
        }

        /// <summary>
        /// Segment n (from 1) is stored under SegTypen, PolValn, PolTypen, HoldTimen and ScanRaten,
        /// the keys ExpUtils.ConvertFC3 gives the old files; the list ends at the first SegType
        /// that is missing or None.
        /// </summary>
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            // The list is cleared first, so loading a second time replaces the segments rather
            // than adding to them.
            Segments.Clear();
            // The loop has no upper bound and depends on the None entry that SaveToConfig writes
            // after the last segment.
            for (int n = 1; ; n++)
            {
                var type = aCfg.Read(eSegmentType.None, aSection, $"SegType{n}");
                if (type == eSegmentType.None) break;
                double pol = aCfg.Read(0.0, aSection, $"PolVal{n}");
                // The polarisation type is stored as a plain int and is cast to the voltage or the
                // current enum, depending on the segment type.
                int polType = aCfg.Read(0, aSection, $"PolType{n}");
                double rate = aCfg.Read(5.0, aSection, $"ScanRate{n}");
                Segments.Add(type switch
                {
                    eSegmentType.Pstatic => new ExpPstatSHSeg_DVM((ePstatVoltagePolType)polType, pol),
                    eSegmentType.PScan => new ExpPstatSHSeg_DVM((ePstatVoltagePolType)polType, pol, rate),
                    eSegmentType.Gstatic => new ExpPstatSHSeg_DVM((eCurrentOrPowerPolType)polType, pol),
                    eSegmentType.GScan => new ExpPstatSHSeg_DVM((eCurrentOrPowerPolType)polType, pol, rate),
                    eSegmentType.Hold => new ExpPstatSHSeg_DVM(aCfg.Read(50.0, aSection, $"HoldTime{n}")),
                    _ => new ExpPstatSHSeg_DVM(),
                });
            }
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            int n = 0;
            foreach (var seg in Segments)
            {
                n++;
                // isE picks the voltage fields for Pstatic and PScan; every other type, Hold and
                // OC included, takes the current fields.
                var type = (eSegmentType)seg.SegmentType.Value;
                bool isE = type is eSegmentType.Pstatic or eSegmentType.PScan;
                // Each of the five keys is written for every segment, even where the type does not
                // use it. LoadFromConfig reads only the keys that the type needs.
                aCfg.Write(type, aSection, $"SegType{n}");
                aCfg.Write(isE ? seg.PolE.Value : seg.PolI.Value, aSection, $"PolVal{n}");
                aCfg.Write(isE ? (int)(ePstatVoltagePolType)seg.PolEType.Value : (int)(eCurrentOrPowerPolType)seg.PolIType.Value, aSection, $"PolType{n}");
                aCfg.Write(seg.HoldTime.Value, aSection, $"HoldTime{n}");
                aCfg.Write(isE ? seg.ScanRateE.Value : seg.ScanRateI.Value, aSection, $"ScanRate{n}");
            }
            // With two segments this writes SegType3 = None. A load then stops there, even if an
            // earlier, longer save left SegType4 and later keys in the section.
            aCfg.Write(eSegmentType.None, aSection, $"SegType{n + 1}");
        }

        /// <summary>
        /// Gives the base description, then "; ", then the segment descriptions joined by ", ".
        /// </summary>
        public override string GetDescription => base.GetDescription + "; " + string.Join(", ", Segments.Select(s => s.Description));

        /// <summary>
        /// Queues each segment as its 885 step, then starts the potentiostat. A set segment is a
        /// static step of no duration and a scan runs from the previous level to its target; a hold
        /// is a static step at the previous level (0 vs. previous), or at open circuit after an open
        /// circuit or as the first segment. The step has no data rate of its own, so points come at
        /// the background's slow rate.
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            eGoto res = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);
            // The 885 list is cleared before anything is added, so no entries from an earlier step
            // stay queued.
            aRunState.torvavo890.Set885Clear();
            // Every segment uses the same point interval, taken from the background's slow rate.
            double interval = aRunState.ExpBack.RateSlow.Value;
            // Only hold times are added here. Set and scan segments add nothing, so a list without
            // holds passes 0 to RunPstatSim.
            double durationS = 0;
            // held records the control a later hold should keep. A scan sets it to the static kind
            // of the same quantity: PScan gives Pstatic and GScan gives Gstatic.
            var held = eSegmentType.OC;
            foreach (var seg in Segments)
            {
                switch ((eSegmentType)seg.SegmentType.Value)
                {
                    case eSegmentType.OC:
                        aRunState.torvavo890.Set885AddOC(0, interval, 0, 0, 0, 0, 0, 0, 0);
                        held = eSegmentType.OC;
                        break;
                    case eSegmentType.Pstatic:
                        aRunState.torvavo890.Set885AddPStatic(seg.PolE.Value, (int)(ePstatVoltagePolType)seg.PolEType.Value, 0, interval, 0, 0, 0, 0, 0, 0, 0);
                        held = eSegmentType.Pstatic;
                        break;
                    case eSegmentType.Gstatic:
                        aRunState.torvavo890.Set885AddGStatic(seg.PolI.Value, (int)(eCurrentOrPowerPolType)seg.PolIType.Value, 0, interval, 0, 0, 0, 0, 0, 0, 0);
                        held = eSegmentType.Gstatic;
                        break;
                    case eSegmentType.PScan:
                        // The Prev start type makes the sweep start from the level left by the
                        // previous segment. The segment's own type and value give the target, and
                        // it runs linearly at ScanRateE with points at a fixed interval.
                        aRunState.torvavo890.Set885AddPCycle(0, seg.PolE.Value, 0, 0, (int)ePstatVoltagePolType.Prev, (int)(ePstatVoltagePolType)seg.PolEType.Value, 0, 0,
                            0, 1, (int)ePstatScanType.Linear, seg.ScanRateE.Value, 0, (int)ePstatDataRate.Fixed, interval, 0, 0, 0, 0);
                        held = eSegmentType.Pstatic;
                        break;
                    case eSegmentType.GScan:
                        aRunState.torvavo890.Set885AddGCycle(0, seg.PolI.Value, 0, 0, (int)eCurrentOrPowerPolType.Prev, (int)(eCurrentOrPowerPolType)seg.PolIType.Value, 0, 0,
                            0, 1, (int)ePstatScanType.Linear, seg.ScanRateI.Value, 0, (int)ePstatDataRate.Fixed, interval, 0, 0, 0, 0);
                        held = eSegmentType.Gstatic;
                        break;
                    case eSegmentType.Hold:
                        durationS += seg.HoldTime.Value;
                        // For example, a sequence of Gstatic, Hold 30 and OC, Hold 10 queues a 30
                        // s galvanostatic hold at the previous current, then a 10 s open circuit,
                        // and durationS becomes 40.
                        if (held == eSegmentType.Pstatic)
                            aRunState.torvavo890.Set885AddPStatic(0, (int)ePstatVoltagePolType.Prev, seg.HoldTime.Value, interval, 0, 0, 0, 0, 0, 0, 0);
                        else if (held == eSegmentType.Gstatic)
                            aRunState.torvavo890.Set885AddGStatic(0, (int)eCurrentOrPowerPolType.Prev, seg.HoldTime.Value, interval, 0, 0, 0, 0, 0, 0, 0);
                        else
                            aRunState.torvavo890.Set885AddOC(seg.HoldTime.Value, interval, 0, 0, 0, 0, 0, 0, 0);
                        break;
                }
            }

            aRunState.I = 0;
            aRunState.ControlMode = E_ControlMode.None;
            RunPSOn(aStatus, aRunState, false);
            RunPstatOn(aStatus, aRunState, true);
            // The simulation is given the summed hold duration, the slow-rate interval and the
            // step's start time.
            RunPstatSim(durationS, interval, runStartMS);
            return res;
        }

        public override bool RunStop(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
        {
            // The potentiostat step is stopped before the base class runs its own stop.
            RunPstatStopStep(aRunState);
            return base.RunStop(aStatus, aPoint, ref aRunState);
        }

        /// <summary>
        /// Saves every point the potentiostat has buffered while its data is valid, and ends the
        /// step when the potentiostat reports its list finished.
        /// </summary>
        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto res = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
            // The data list is emptied, because this step's points come from the potentiostat
            // buffer instead.
            aDataList.Clear();
            PstatPoint ptPoint;
            do
            {
                // Each pass builds a new PstatPoint from the run state. It is saved only while
                // RunPstatDataValid holds and a point is available, and the loop ends when
                // PointsAvialable reaches 0.
                ptPoint = new PstatPoint(aRunState);
                if (RunPstatDataValid && ptPoint.PointsAvialable > 0)
                    aSaveList.Add(ptPoint.PstatPointToDataPoint(aPoint));
            } while (ptPoint.PointsAvialable > 0);
            // Finish is checked only after the buffer has been read, so the last points are saved
            // before the step moves to the next one.
            if (RunPstatFinished) res = eGoto.NextStep;
            // The count of the whole save list is added, which includes any points the base call
            // put there.
            runPointNo += aSaveList.Count;
            return res;
        }
    }
}
