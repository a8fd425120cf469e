/*
 * Represents an end-of-experiment shutdown step with four independent on/off choices for fuel,
 * load, temperature and pressure, all off in a new step. The choices are saved and restored after
 * the base item's settings and are summarized in the step description. When the step runs, each
 * selected choice queues a forced Stop on the application dispatcher. The step then advances at
 * once, without waiting for those stops to finish.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

using JalteMex;
using JalteMex.Param;


namespace FuelCell5.ViewModels 
{
    public partial class ExpShutdown_DVM : ExpItem
    {
        [ObservableProperty]
        [NotNull]
        private ParamB stopFuel;
        [ObservableProperty]
        [NotNull]
        private ParamB stopLoad;
        [ObservableProperty]
        [NotNull]
        private ParamB stopTemperature;
        [ObservableProperty]
        [NotNull]
        private ParamB stopPressure;
        public ExpShutdown_DVM() : base("Shutdown") //New
        {
            ExpType = eExpType.Shutdown;
            StopFuel = new ParamB(false, "Shutdown Fuel", "Stop Fuel", "Stop Fuel (switch to purge gas)", "");
            StopLoad = new ParamB(false, "Shutdown Load", "Stop Load", "Stop Load", "");
            StopTemperature = new ParamB(false, "Shutdown Temperature", "Stop Temperature", "Stop Temperature", "");
            StopPressure = new ParamB(false, "Shutdown Pressure", "Stop Pressure", "Stop Pressure", "");
        }
        public ExpShutdown_DVM(ExpShutdown_DVM prev) : base(prev)    //Copy
        {
            // Copies the step type explicitly, then gives the copy new ParamB objects built from
            // the source's parameters instead of sharing the source's instances.
            ExpType = prev.ExpType;
            StopFuel = new ParamB(prev.StopFuel);
            StopLoad = new ParamB(prev.StopLoad);
            StopTemperature = new ParamB(prev.StopTemperature);
            StopPressure = new ParamB(prev.StopPressure);
        }

        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            // The base settings load first. Each flag is then read from the same section under its
            // NameSave key, the key SaveToConfig writes, so a save followed by a load round-trips
            // all four flags.
            base.LoadFromConfig(aCfg, aSection);
            StopFuel.Value = aCfg.Read(StopFuel.Value, aSection, StopFuel.NameSave);
            StopLoad.Value = aCfg.Read(StopLoad.Value, aSection, StopLoad.NameSave);
            StopTemperature.Value = aCfg.Read(StopTemperature.Value, aSection, StopTemperature.NameSave);
            StopPressure.Value = aCfg.Read(StopPressure.Value, aSection, StopPressure.NameSave);
        }
        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            // The order of writes matches the order of reads in LoadFromConfig.
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write(StopFuel.Value, aSection, StopFuel.NameSave);
            aCfg.Write(StopLoad.Value, aSection, StopLoad.NameSave);
            aCfg.Write(StopTemperature.Value, aSection, StopTemperature.NameSave);
            aCfg.Write(StopPressure.Value, aSection, StopPressure.NameSave);
        }

        /// <summary>
        /// Each flag prints as True or False after its NameShort, in fuel, load, temperature,
        /// pressure order.
        /// </summary>
        public override string GetDescription => $"{base.GetDescription}; {StopFuel.NameShort} {StopFuel.Value}; {StopLoad.NameShort} {StopLoad.Value}; {StopTemperature.NameShort} {StopTemperature.Value}; {StopPressure.NameShort} {StopPressure.Value}";

        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            // BeginInvoke only queues the call on the UI dispatcher, so the forced stops run later
            // on the UI thread. With every flag false nothing is queued and the step simply
            // advances.
            if (StopFuel.Value)
                Application.Current.Dispatcher.BeginInvoke(new Action<eFuelOrLoadState>(IIO.Mwvm.FuelStateForce), eFuelOrLoadState.Stop);
            if (StopLoad.Value)
                Application.Current.Dispatcher.BeginInvoke(new Action<eFuelOrLoadState>(IIO.Mwvm.LoadStateForce), eFuelOrLoadState.Stop);
            if (StopTemperature.Value)
                Application.Current.Dispatcher.BeginInvoke(new Action<eFuelOrLoadState>(IIO.Mwvm.TempStateForce), eFuelOrLoadState.Stop);
            if (StopPressure.Value)
                Application.Current.Dispatcher.BeginInvoke(new Action<eFuelOrLoadState>(IIO.Mwvm.PressStateForce), eFuelOrLoadState.Stop);
            return eGoto.NextStep;
        }

        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            // The base result is discarded, so this step always moves on after saving.
            base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
            return eGoto.NextStep;
        }
    }
}
