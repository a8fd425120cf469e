/*
 * View models for the About dialog and the base-data-file dialog, built on CommunityToolkit.Mvvm
 * generated properties and commands and shown through MvvmDialogs. About_DVM turns the '|'- and
 * ':'-delimited software and hardware info strings from the instrument options into a list of
 * name/description Version rows. It can also open a notices dialog through the main window's
 * dialog service. BaseDataFile_DVM seeds its use flag, folder and name from the options and
 * previews the file names a run would produce. A copy made with its second constructor can later
 * be passed to IsModified to detect edits. Both dialogs are accepted by their Ok command setting
 * DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

using MvvmDialogs;
using MvvmDialogs.FrameworkDialogs.OpenFile;
using MvvmDialogs.FrameworkDialogs.FolderBrowser;

using FuelCell5.Models;


namespace FuelCell5.ViewModels
{
    public partial class Version : ObservableObject
    { 
        public Version(string name, string description)
        {
            Name = name;
            Description = description;

        }
        [ObservableProperty]
        private string name;
        [ObservableProperty]
        private string description;

    }
    //VM for dialog gui
    public partial class About_DVM : ObservableObject, IModalDialogViewModel
    {
        /// <summary>
        /// The options are fetched once when the view model is created and are used by both the
        /// constructor and ShowNotices.
        /// </summary>
        private InstrInfoOptions opts = InstrInfo.GetOptions;
        public About_DVM()
        {
            versionList = new List<Version>();

            // Each string is a '|'-separated list of name:value entries, so "Firmware:2.1|Board:B"
            // yields the rows (Firmware, 2.1) and (Board, B); every entry needs a ':', and any
            // text after a second ':' is not shown.
            string[] softwareInfo = opts.SoftwareInfo.Split('|');
            string[] hardwareInfo = opts.HardwareInfo.Split('|');

            foreach (string info in softwareInfo)
            { var hwvals = info.Split(':');
                versionList.Add(new Version( hwvals[0],  hwvals[1]));
            }
            foreach (string info in hardwareInfo)
            {
                var hwvals = info.Split(':');
                versionList.Add(new Version(hwvals[0], hwvals[1]));
            }


        }
        [ObservableProperty]
        private List<Version> versionList;

        [ObservableProperty]
        private bool? dialogResult;


        [RelayCommand]
        void ShowNotices(object o)
        {
            Notices_DVM notices = new Notices_DVM();

            // If there is no main window view model or no dialog service, the command returns
            // without showing anything.
            var dlgSvc = opts.Mwvm?.dialogService;
            if (dlgSvc == null) return;
            dlgSvc?.ShowDialog(this, notices);


        }

        [RelayCommand]
        void Ok(object o)
        {
            DialogResult = true;
        }
    }
    //VM for dialog gui
    public partial class BaseDataFile_DVM : ObservableObject, IModalDialogViewModel
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LabelForMainWin))]
        private bool useBase;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Sample1))]
        [NotifyPropertyChangedFor(nameof(Sample2))]
        private string path;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Sample1))]
        [NotifyPropertyChangedFor(nameof(Sample2))]
        [NotifyPropertyChangedFor(nameof(LabelForMainWin))]
        private string name;


        /// <summary>
        /// JsonIgnore goes onto the generated DialogResult property, so the dialog outcome is left
        /// out when this object is serialized with System.Text.Json.
        /// </summary>
        [ObservableProperty]
        [property: JsonIgnore]
        private bool? dialogResult;

        /// <summary>
        /// These preview the first run's file names; for example, Path "Data" and Name "Cell7" give
        /// "Data\Cell7\Cell7_Run01_OCPPretreat.fcd". The NotifyPropertyChangedFor attributes on
        /// path and name keep the previews refreshed.
        /// </summary>
        public string Sample1 { get { return Path + "\\" + Name + "\\" + Name + "_Run01_OCPPretreat.fcd"; } }
        public string Sample2 { get { return Path + "\\" + Name + "\\" + Name + "_Run01_PolTest.fcd"; } }
        public string LabelForMainWin 
        { get
            {
                if (!this.UseBase) return "Data: Use Step File Names";
                return "Base Data: " + Name;
            }
        }


        private readonly IDialogService dialogSvc;
        public BaseDataFile_DVM(IDialogService ds)
        {
            DialogResult = false;
            dialogSvc = ds;
            var opts = InstrInfo.GetOptions;
            UseBase = opts.BaseDataFileUse;
            // The stored base file is split into a folder and a name, and the current directory is
            // used when GetDirectoryName returns null.
            Path = System.IO.Path.GetDirectoryName(opts.BaseDataFile) ?? System.IO.Directory.GetCurrentDirectory();
            Name = System.IO.Path.GetFileName(opts.BaseDataFile);
        }
        /// <summary>
        /// This makes a snapshot copy for IsModified comparisons, sharing the same dialog service
        /// and starting with DialogResult false.
        /// </summary>
        public BaseDataFile_DVM(BaseDataFile_DVM prev)
        {
            DialogResult = false;
            UseBase = prev.UseBase;
            Path = prev.Path;
            Name = prev.Name;
            dialogSvc = prev.dialogSvc;

        }
        /// <summary>
        /// Returns true when any of the three edited values differs; the string comparisons are
        /// ordinal and case-sensitive, and DialogResult is not compared.
        /// </summary>
        public bool IsModified(BaseDataFile_DVM prev)
        {
            if (this.UseBase != prev.UseBase) return true;
            if (this.Path != prev.Path) return true;
            if (this.Name != prev.Name) return true;
            return false;
        }


        [RelayCommand]
        private void BrowseFolder()
        {
            FolderBrowserDialogSettings settings = new()
            {
                Description = "Pick the base folder",
                ShowNewFolderButton = true,
                SelectedPath = this.Path
            };

            // Only an explicit true result updates Path, so a cancelled or null result leaves the
            // folder unchanged.
            bool? success = dialogSvc.ShowFolderBrowserDialog(this, settings);
            if (success == true)
            {
                // The chosen folder becomes the base path.
                Path = settings.SelectedPath;
            }
        }

        [RelayCommand]
        void Ok(object o)
        {
            DialogResult = true;
        }
    }
}
