/*
 * Two experiment steps each take a list of auxiliary channels and keep a filtered sub-list of the
 * channels that matter. Only that sub-list's values are stored in a config section. Each step has
 * a main constructor built from a source list and a copy constructor that builds a new item from
 * every item of the previous step. When a run starts, the Aux 892 step hands its in-use channels
 * to the run state, and the PLC step writes each setpoint to the instrument. Both then go straight
 * to the next step.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using CommunityToolkit.Mvvm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Utils;

namespace FuelCell5.ViewModels
{
    #region Aux892 Limits
    public partial class ExpAux892Limits_DVM : ExpItem
    {
        public ObservableCollection<Aux892Class> LimitsList { get; set; }
        public ObservableCollection<Aux892Class> VisibleList { get; set; }

        //main use-case ctor
        public ExpAux892Limits_DVM(ObservableCollection<Aux892Class> alist, bool isvis = true)
            : base("Aux 892 Limits")
        {
            ExpType = eExpType.Aux892Limits;

            // The new collection holds the same item objects as alist, so edits made here also
            // reach the caller's items.
            LimitsList = new ObservableCollection<Aux892Class>(alist);
            // VisibleList shares its items with LimitsList and keeps only channels whose Use is
            // not Unused. Load, Save and RunStart work only on this list, so limits of unused
            // channels are never read, written or checked.
            VisibleList = new(LimitsList.Where(x => x.Use != eAux892Use.Unused).ToList());

            // Enabled starts true only when at least one channel is in use. The copy constructor
            // takes prev.Enabled instead.
            Enabled = VisibleList.Count > 0;

            IsCopyToBkgndVisible = isvis;
        }

        //event creation, background copy ctor
        public ExpAux892Limits_DVM(ExpAux892Limits_DVM prev, bool isvis = true)
            : base(prev)
        {
            ExpType = prev.ExpType;

            LimitsList = [];
            foreach (var item in prev.LimitsList)
                LimitsList.Add(new Aux892Class(item));

            // The filter is rebuilt over the new copies, so this step never edits the items of
            // prev.
            VisibleList = new(LimitsList.Where(x => x.Use != eAux892Use.Unused).ToList());

            Enabled = prev.Enabled;
            IsCopyToBkgndVisible = isvis;
        }

        [ObservableProperty]
        public partial bool Enabled {  get; set; }

        public override bool ExtraValidation(object? o = null)
        {
            // Validation happens only when a DataGrid is passed. Any other argument, or null,
            // passes.
            if (o is DataGrid dg && !Validator.IsValid(dg))
            {
                MsgUtils.WarnBox("The highlighted cell contains invalid data.", "Validation");
                return false;
            }

            return true;
        }

        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);

            // Keys carry the channel index, so channel 3 uses "LimitMin3" and "LimitMax3". The
            // same keys are written in SaveToConfig.
            foreach (var item in VisibleList)
            {
                item.LimitMin = aCfg.Read(item.LimitMin, aSection, $"LimitMin{item.Index}");
                item.LimitMax = aCfg.Read(item.LimitMax, aSection, $"LimitMax{item.Index}");
            }

            CopyBackground.Value = aCfg.Read(CopyBackground.Value, aSection, CopyBackground.NameSave);
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            foreach (var item in VisibleList)
            {
                aCfg.Write(item.LimitMin, aSection, $"LimitMin{item.Index}");
                aCfg.Write(item.LimitMax, aSection, $"LimitMax{item.Index}");
            }

            aCfg.Write(CopyBackground.Value, aSection, CopyBackground.NameSave);

            // The base settings are written last, while LoadFromConfig reads them first.
            base.SaveToConfig(aCfg, aSection);
        }

        /// <summary>
        /// The channels in use become the run's aux 892 list, read into each point and checked
        /// against their limits in ProcessStatus; the step moves on without a data file of its own.
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            // The spread copies the current members into a new list, so later changes to
            // VisibleList's membership don't change the run's list. The items themselves are still
            // shared.
            aRunState.Active892List = [.. VisibleList];
            return eGoto.NextStep;
        }
    }
    #endregion

    #region Aux PLC
    public partial class ExpAuxPLC_DVM : ExpItem
    {
        public ObservableCollection<AuxPLCClass> ReadList { get; set; }
        public ObservableCollection<AuxPLCClass> SetpointList { get; set; }

        //main use-case ctor
        public ExpAuxPLC_DVM(ObservableCollection<AuxPLCClass> alist, bool isvis = true)
            : base("Aux PLC Setpoints")
        {
            ExpType = eExpType.AuxPLC;

            ReadList = new ObservableCollection<AuxPLCClass>(alist);
            // A channel takes a setpoint only if its address is positive and its set mode is not
            // None. These are the same objects as in ReadList.
            SetpointList = new(ReadList.Where(x => x.Address > 0 && x.SetMode != ePLCSetMode.None).ToList());
            
            Enabled = SetpointList.Count > 0;

            IsCopyToBkgndVisible = isvis;
        }

        //event creation, background copy ctor
        public ExpAuxPLC_DVM(ExpAuxPLC_DVM prev, bool isvis = true)
            : base(prev)
        {
            ExpType = prev.ExpType;

            ReadList = [];
            SetpointList = [];
            foreach (var item in prev.ReadList)
            {
                // One copy goes into both lists when it qualifies, so ReadList and SetpointList
                // share items, as they do in the main constructor.
                var tmp = new AuxPLCClass(item);
                ReadList.Add(tmp);

                if (item.Address > 0 && item.SetMode != ePLCSetMode.None)
                    SetpointList.Add(tmp);
            }

            Enabled = prev.Enabled;
            IsCopyToBkgndVisible = isvis;
        }

        [ObservableProperty]
        public partial bool Enabled {  get; set; }

        [RelayCommand]
        void SpecialOk(object o)
        {
            if(o is ItemsControl ic)
            {                
                // A non-empty result from Validate on any item shows a warning and leaves
                // DialogResult unset, which keeps the dialog open. If o is not an ItemsControl,
                // the dialog is accepted with no check.
                foreach (AuxPLCClass item in ic.Items)
                    if (item.Setpoint.Validate(item.Setpoint.Text) != "")
                    {
                        MsgUtils.WarnBox("Out of range value", "Input validation");
                        return;
                    }
            }

            DialogResult = true;
        }

        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);

            foreach (var item in SetpointList)
                item.Setpoint.Value = aCfg.Read(item.Setpoint.Value, aSection, $"Setpoint{item.Index}");

            CopyBackground.Value = aCfg.Read(CopyBackground.Value, aSection, CopyBackground.NameSave);
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            foreach (var item in SetpointList)
                aCfg.Write(item.Setpoint.Value, aSection, $"Setpoint{item.Index}");

            aCfg.Write(CopyBackground.Value, aSection, CopyBackground.NameSave);

            base.SaveToConfig(aCfg, aSection);
        }

        /// <summary>
        /// Sends each settable channel's setpoint (channels are numbered from 1, as the instrument
        /// numbers its controls) and moves on without a data file of its own.
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            // Only SetpointList channels are written; channels in ReadList alone are skipped.
            foreach (var item in SetpointList)
                aRunState.torvavo890.SetAuxControl(item.Index, item.Setpoint.Value);
            return eGoto.NextStep;
        }
    }
    #endregion
}
