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
    }
}
