/*
 * Holds bindable state for four temperature channels (anode, cathode, cell and auxiliary), each
 * with a plain and an F-prefixed variant that has its own checked flag, enable flag and display
 * string. The constructor clears every checked flag, copies the enable flags from the instrument
 * options, blanks all eight strings and builds the cell and aux labels from the options' short
 * names. Each [ObservableProperty] field gets a generated public property whose setter raises
 * change notifications for bound views.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FuelCell5.Models
{
    public partial class TempCtrl : ObservableObject
    {

        public TempCtrl()
        {
            // Assigning the backing fields directly skips the generated setters, so these starting
            // values raise no change notifications.
            this.isAnodeTempChecked = false;
            this.isAnodeFTempChecked = false;
            this.isCathodeTempChecked = false;
            this.isCathodeFTempChecked = false;
            this.isCellTempChecked = false;
            this.isCellFTempChecked = false;
            this.isAuxTempChecked = false;
            this.isAuxFTempChecked = false;

            // The options are read once here, so the enable flags hold copies of their values at
            // construction.
            InstrInfoOptions options = InstrInfo.GetOptions;
            this.enableAuxDisplay = options.EnableAuxTempDisplay;
            this.enableAnodeTemp = options.EnableAnodeTemp;
            this.enableFAnodeTemp = options.EnableFAnodeTemp;
            this.enableCathodeTemp = options.EnableCathodeTemp;
            this.enableFCathodeTemp = options.EnableFCathodeTemp;
            this.enableCellTemp = options.EnableCellTemp;
            this.enableFCellTemp = options.EnableFCellTemp;
            this.enableAuxTemp = options.EnableAuxTemp;
            this.enableFAuxTemp = options.EnableFAuxTemp;
            // The chained assignment runs right to left through the generated setters and leaves
            // all eight strings empty rather than null.
            this.FAuxTempStr = this.AuxTempStr = this.FCellTempStr = this.CellTempStr = this.FCathodeTempStr = this.CathodeTempStr = this.FAnodeTempStr = this.AnodeTempStr = "";
            // A short name such as "Cell" yields the label "Cell:".
            this.CellTempStrLbl = options.CellTempNameShort + ":";
            this.AuxTempStrLbl = options.AuxTempNameShort + ":";
        }

        [ObservableProperty]
        private bool isAnodeTempChecked;

        [ObservableProperty]
        private bool isAnodeFTempChecked;

        [ObservableProperty]
        private bool isCathodeTempChecked;

        [ObservableProperty]
        private bool isCathodeFTempChecked;

        [ObservableProperty]
        private bool isCellTempChecked;

        [ObservableProperty]
        private bool isCellFTempChecked;

        [ObservableProperty]
        private bool isAuxTempChecked;

        [ObservableProperty]
        private bool isAuxFTempChecked;
        
        /// <summary>
        /// Comes from EnableAuxTempDisplay, which is a separate option from EnableAuxTemp and
        /// EnableFAuxTemp.
        /// </summary>
        [ObservableProperty]
        private bool enableAuxDisplay;

        [ObservableProperty]
        private bool enableAnodeTemp;

        [ObservableProperty]
        private bool enableFAnodeTemp;

        [ObservableProperty]
        private bool enableCathodeTemp;

        [ObservableProperty]
        private bool enableFCathodeTemp;

        [ObservableProperty]
        private bool enableCellTemp;

        [ObservableProperty]
        private bool enableFCellTemp;

        [ObservableProperty]
        private bool enableAuxTemp;

        [ObservableProperty]
        private bool enableFAuxTemp;

        [ObservableProperty]
        private string anodeTempStr;

        [ObservableProperty]
        private string cathodeTempStr;

        [ObservableProperty]
        private string cellTempStr;

        [ObservableProperty]
        private string auxTempStr;

        [ObservableProperty]
        private string cellTempStrLbl;

        [ObservableProperty]
        private string auxTempStrLbl;

    
        /// <summary>
        /// The generated property names keep the F, for example FAnodeTempStr, which the
        /// constructor sets to empty.
        /// </summary>
        [ObservableProperty]
        private string fAnodeTempStr;

        [ObservableProperty]
        private string fCathodeTempStr;

        [ObservableProperty]
        private string fCellTempStr;

        [ObservableProperty]
        private string fAuxTempStr;
    }
}
