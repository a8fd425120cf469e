/*
 * View model for a modal dialog that edits X and Y axis labels and ranges. The constructor sets
 * the labels from its arguments and both ranges to 0 through 2. Ok sets the result to true.
 * JsonIgnore on the result keeps it out of JSON serialization, while the labels and limits stay
 * serializable.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using MvvmDialogs;

namespace FuelCell5.ViewModels
{
    public partial class XYRange_DVM : ObservableObject, IModalDialogViewModel
    {
        [ObservableProperty]
        string xLabel;
        [ObservableProperty]
        double xMin;
        [ObservableProperty]
        double xMax;
        [ObservableProperty]
        string yLabel;
        [ObservableProperty]
        double yMin;
        [ObservableProperty]
        double yMax;
        [ObservableProperty][property: JsonIgnore] bool? dialogResult;
        [RelayCommand]
        private void Ok(object o) => DialogResult = true;
        public XYRange_DVM(string xLbl, string yLbl)
        {
            // The value is discarded, so only the act of evaluating the getter matters here.
            _ = InstrInfo.GetOptions;

            DialogResult = false;
            // A placeholder "Select" label shows as "Not set"; any other label, such as "Voltage",
            // is kept.
            XLabel = xLbl == "Select" ? "Not set" : xLbl;
            // Both axes start at 0 to 2, whatever labels were given.
            XMin = 0;
            XMax = 2;
            YLabel = yLbl == "Select" ? "Not set" : yLbl;
            YMin = 0;
            YMax = 2;
        }
    }
}
