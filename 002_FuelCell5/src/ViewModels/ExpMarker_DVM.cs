/*
 * Represents an experiment step that stores a marker number chosen from eight options and saves it
 * to a config section after the base item's settings. At run start it does nothing, and after the
 * base save handling it always moves on.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;
using JalteMex.Param;
using System.Collections.Generic;
using FuelCell5.Models;

namespace FuelCell5.ViewModels {
    public partial class ExpMarker_DVM : ExpItem {
        public ExpMarker_DVM() : base("Marker") {
            ExpType = eExpType.Marker;
            // Labels and enum values are paired by position, so "Marker 1" maps to
            // eMarker.Marker1.
            MarkerNo = new ParamC(eMarker.Marker1, "Marker No", "", "Marker Number", "",
                new string[] { "Marker 1", "Marker 2", "Marker 3", "Marker 4", "Marker 5", "Marker 6", "Marker 7", "Marker 8" },
                new System.Enum[] { eMarker.Marker1, eMarker.Marker2, eMarker.Marker3, eMarker.Marker4, eMarker.Marker5, eMarker.Marker6, eMarker.Marker7, eMarker.Marker8 });
        }

        public ExpMarker_DVM(ExpMarker_DVM prev) : base(prev as ExpItem) {
            ExpType = prev.ExpType;
            // Builds a new ParamC from the previous one instead of sharing the same instance.
            MarkerNo = new ParamC(prev.MarkerNo);
        }

        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection) {
            base.LoadFromConfig(aCfg, aSection);
            // The value is cast through System.Enum back to eMarker, so a null or non-enum value
            // makes this cast throw.
            MarkerNo.Value = aCfg.Read<eMarker>((eMarker)(MarkerNo.Value as System.Enum), aSection, MarkerNo.NameSave);
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection) {
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write<eMarker>((eMarker)(MarkerNo.Value as System.Enum), aSection, MarkerNo.NameSave);
        }

        public override string GetDescription => $"{base.GetDescription}; {MarkerNo.Value}";

        /// <summary>
        /// The toolkit generates the public MarkerNo property, with change notification, from this
        /// field.
        /// </summary>
        [ObservableProperty] ParamC markerNo;

        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList) {
            return eGoto.NextStep;
        }

        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList) {
            // The base result is discarded, so this step always returns NextStep.
            base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
            return eGoto.NextStep;
        }
    }
}
