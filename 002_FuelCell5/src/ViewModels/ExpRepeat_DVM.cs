/*
 * Models a repeat-loop step that holds an iteration count, stores that count alongside the base
 * item's settings, and scales the summed duration estimate of its nested items by it. Starting the
 * step does no work and just advances to the next step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using JalteMex;
using JalteMex.Param;


namespace FuelCell5.ViewModels
{
    public partial class ExpRepeat_DVM : ExpItem
    {
        [ObservableProperty]
        [NotNull]
        private ParamI repeatNo;
        public ExpRepeat_DVM(int iterations = 2) : base("Repeat Loop") //New
        {
            ExpType = eExpType.RepeatBegin;
            AllowDrop = true;
            // Starts at the given count, which is 2 by default. The trailing arguments pair the
            // numbers 2 and 1000000 with the ">=" and "<=" operators.
            RepeatNo = new ParamI(iterations, "Repeat Number", "Repeat", "No. of times to repeat", "Number of times to repeat the loop", 2, ">=", 1000000, "<=");
        }
        public ExpRepeat_DVM(ExpRepeat_DVM prev) : base(prev)   //Copy
        {
            RepeatNo = new ParamI(prev.RepeatNo);
        }

        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            // The base settings load first, and the count is then read from the same section under
            // the NameSave key that SaveToConfig writes, so a save followed by a load round-trips
            // the count.
            RepeatNo.Value = aCfg.Read(RepeatNo.Value, aSection, RepeatNo.NameSave);
        }
        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write(RepeatNo.Value, aSection, RepeatNo.NameSave);
        }

        public override string GetDescription => $"{base.GetDescription}; iterations: {RepeatNo.Value}";

        /// <summary>
        /// Each nested item gets the same aPrevE and expFRA. Example: nested estimates of 30 s and
        /// 60 s with RepeatNo 3 give (30 + 60) × 3 = 270 s, and a loop with no nested items gives
        /// 0.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            long sum = 0;
            foreach (ExpItem item in expItems)
                sum += item.DurationEstimateS(aPrevE, expFRA);
            return (sum * RepeatNo.Value);
        }

        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            return eGoto.NextStep;
        }
    }
}
