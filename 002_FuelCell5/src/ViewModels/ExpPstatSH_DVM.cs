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
        public ObservableCollection<ExpPstatSHSeg_DVM> Segments { get; set; } = [];

        [ObservableProperty]
        private ExpPstatSHSeg_DVM? selectedSegment;

        private readonly IDialogService dialogService;

        public ExpPstatSH_DVM(IDialogService ds) : base("PSTAT: Segments")
        {
            ExpType = eExpType.PstatSH;
            dialogService = ds;
        }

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
            if (dialogService.ShowDialog(this, seg) == true)
                Segments[Segments.IndexOf(SelectedSegment)] = seg;
        }

        [RelayCommand]
        void DeleteSegment()
        {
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
            Segments.Clear();
            for (int n = 1; ; n++)
            {
                var type = aCfg.Read(eSegmentType.None, aSection, $"SegType{n}");
                if (type == eSegmentType.None) break;
                double pol = aCfg.Read(0.0, aSection, $"PolVal{n}");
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
                var type = (eSegmentType)seg.SegmentType.Value;
                bool isE = type is eSegmentType.Pstatic or eSegmentType.PScan;
                aCfg.Write(type, aSection, $"SegType{n}");
                aCfg.Write(isE ? seg.PolE.Value : seg.PolI.Value, aSection, $"PolVal{n}");
                aCfg.Write(isE ? (int)(ePstatVoltagePolType)seg.PolEType.Value : (int)(eCurrentOrPowerPolType)seg.PolIType.Value, aSection, $"PolType{n}");
                aCfg.Write(seg.HoldTime.Value, aSection, $"HoldTime{n}");
                aCfg.Write(isE ? seg.ScanRateE.Value : seg.ScanRateI.Value, aSection, $"ScanRate{n}");
            }
            aCfg.Write(eSegmentType.None, aSection, $"SegType{n + 1}");
        }

        public override string GetDescription => base.GetDescription + "; " + string.Join(", ", Segments.Select(s => s.Description));
    }
}
