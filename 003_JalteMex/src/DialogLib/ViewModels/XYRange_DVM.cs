/*
 * Holds the axis labels and limits edited in a modal X/Y range dialog, with DialogResult marked
 * JsonIgnore so JSON output leaves it out.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MvvmDialogs;
using System.Text.Json.Serialization;

namespace JalteMex.DialogLib.ViewModels {
    public partial class XYRange_DVM : ObservableObject, IModalDialogViewModel {

        [ObservableProperty] string xLabel;
        [ObservableProperty] double xMin;
        [ObservableProperty] double xMax;
        [ObservableProperty] string yLabel;
        [ObservableProperty] double yMin;
        [ObservableProperty] double yMax;
        [ObservableProperty][property: JsonIgnore] bool? dialogResult = null;

        public XYRange_DVM(string xLbl, string yLbl) { 
            DialogResult = false;
            // A label of "Select" is shown as "Not set", and both axes start at 0 to 2.
            XLabel = xLbl == "Select" ? "Not set" : xLbl;
            XMin = 0;
            XMax = 2;
            YLabel = yLbl == "Select" ? "Not set" : yLbl;
            YMin = 0;
            YMax = 2;
        }

        [RelayCommand]
        private void Ok(object o) => DialogResult = true;
    }
}
