/*
 * An experiment step that pulls its child steps from a setup file and can write them back to one.
 * It also keeps a data prefix. ExtraValidation reloads the children from the file when the file
 * exists, and SaveFile and SaveFileAs write the current children to it. The duration estimate is
 * the sum over those children, and RunStart only advances. ExpInsertEnd_DVM is a marker step
 * carrying only its type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using MvvmDialogs.FrameworkDialogs.OpenFile;
using MvvmDialogs.FrameworkDialogs.SaveFile;
using MvvmDialogs;
using JalteMex;
using JalteMex.Param;
using System.Collections.ObjectModel;
using System.IO;

namespace FuelCell5.ViewModels
{
    public partial class ExpInsert_DVM : ExpItem
    {
        [ObservableProperty]
        private ParamS setupFile;

        [ObservableProperty]
        private ParamS prefix;

        private readonly IDialogService dialogService;
        /// <summary>
        /// The dialog service is kept for the save and open commands. The setup file path starts
        /// empty, so SaveFile will go to the dialog until a path exists.
        /// </summary>
        public ExpInsert_DVM(IDialogService ds) : base("Insert Block")
        {
            ExpType = eExpType.InsertBegin;
            AllowDrop = true;
            SetupFile = new ParamS("", "Setup File", "", "Setup File", "");
            Prefix = new ParamS("", "Data Prefix", "Tag", "Data Tag", "");
            dialogService = ds;
        }

        /// <summary>
        /// Both parameters are built anew from the previous item's, while the dialog service object
        /// is shared with it.
        /// </summary>
        public ExpInsert_DVM(ExpInsert_DVM prev) : base(prev)
        {
            ExpType = prev.ExpType;
            SetupFile = new ParamS(prev.SetupFile);
            Prefix = new ParamS(prev.Prefix);
            dialogService = prev.dialogService;
        }

        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            // Base state is loaded first, then both values are read from the same section under
            // their NameSave keys.
            base.LoadFromConfig(aCfg, aSection);
            SetupFile.Value = aCfg.Read(SetupFile.Value, aSection, SetupFile.NameSave);
            Prefix.Value = aCfg.Read(Prefix.Value, aSection, Prefix.NameSave);
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write(SetupFile.Value, aSection, SetupFile.NameSave);
            aCfg.Write(Prefix.Value, aSection, Prefix.NameSave);
        }
        /// <summary>
        /// With an empty prefix the text is just the base description, "; " and the file name, for
        /// example "...; run.fc5" for a path ending in run.fc5.
        /// </summary>
        public override string GetDescription{
            get {
                string aDataTag = Prefix.Value.Length > 0 ? 
                    $" {Prefix.NameShort}: {Prefix.Value} " : "";
                return base.GetDescription + "; " + Path.GetFileName(SetupFile.Value) + aDataTag; 
            }
        }
        /// <summary>
        /// The block adds no time of its own. Each child gets the same aPrevE and expFRA, and an
        /// empty block estimates 0.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            long aRunTime = 0;
            foreach(ExpItem anItem in expItems) aRunTime += anItem.DurationEstimateS(aPrevE, expFRA);
            return aRunTime;
        }

        [RelayCommand]
        public void SaveFileAs()
        {
            // The initial directory falls back to IIO.SetupFileDir only when GetDirectoryName
            // returns null.
            SaveFileDialogSettings aSettings = new()
            {
                Title = "Select Setup File",
                InitialDirectory = Path.GetDirectoryName(SetupFile.Value) ?? IIO.SetupFileDir!,
                Filter = "FC files (*.fc3,*.fc5)|*.fc3;*.fc5|All files (*.*)|*.*",
                FileName = Path.GetFileName(SetupFile.Value),
                DefaultExt = ".fc5"
            };
            bool? success = dialogService.ShowSaveFileDialog(this, aSettings);
            // Only an explicit true stores the path and writes the file. A null or false result
            // changes nothing.
            if (success == true)
            {
                SetupFile.Value = aSettings.FileName;
                // The children are copied into a fresh collection before writing.
                ObservableCollection<ExpItem> aList = new();
                foreach (ExpItem anItem in expItems)aList.Add(anItem);
                ExpUtils.WriteFCExpOnly(SetupFile.Value, aList!);
            }
        }

        [RelayCommand]
        public void SaveFile()
        {
            // If the file does not exist yet, the user is asked for a path instead.
            if(File.Exists(SetupFile.Value))
            {
                ObservableCollection<ExpItem> aList = new();
                foreach (ExpItem anItem in expItems) aList.Add(anItem);
                ExpUtils.WriteFCExpOnly(SetupFile.Value, aList!);
            }
            else SaveFileAs();
        }

        [RelayCommand]
        public void OpenFile()
        {
            OpenFileDialogSettings aSettings = new()
            {
                Title = "Select Setup File",
                InitialDirectory = Path.GetDirectoryName(SetupFile.Value) ?? IIO.SetupFileDir!,
                Filter = "FC files (*.fc3,*.fc5)|*.fc3;*.fc5|All files (*.*)|*.*",
                FileName = Path.GetFileName(SetupFile.Value),
                DefaultExt = ".fc5"
            };
            bool? success = dialogService.ShowOpenFileDialog(this, aSettings);

            // Only the path changes here. The children are read from the file later, in
            // ExtraValidation.
            if (success == true)
                SetupFile.Value = aSettings.FileName;

        }

        public override bool ExtraValidation(object? o = null)
        {
            // When the file is missing, the current children stay and validation still succeeds.
            // The method returns true in every case.
            if (File.Exists(SetupFile.Value))
            {
                ObservableCollection<ExpItem> aList = new();
                ExpUtils.ReadFCExpOnly(SetupFile.Value, aList!);

                expItems.Clear();
                foreach (ExpItem anItem in aList)
                {
                    // Each loaded child is reattached to this block before it joins expItems.
                    anItem.parent = this;
                    expItems.Add(anItem);
                }
            }
            return true;
        }

        public override eGoto RunStart(DataStatus aStatus, JalteMex.DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            // Starting the block does no work and moves straight to the next step.
            return eGoto.NextStep;
        }
    }

    public class ExpInsertEnd_DVM : ExpItem
    {
        public ExpInsertEnd_DVM() : base("Insert Block End") { ExpType = eExpType.InsertEnd; }
        public ExpInsertEnd_DVM(ExpInsertEnd_DVM prev) : base(prev) { ExpType = prev.ExpType; }
    }

}
