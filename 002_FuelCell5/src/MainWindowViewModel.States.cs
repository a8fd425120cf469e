/*
 * Holds the window's bindable state for the fuel, load, pressure and temperature buttons, gas
 * names, fan speeds, run number, data file and durations, as fields from which the MVVM toolkit
 * generates properties that raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalteMex;

using FuelCell5.Models;
using FuelCell5.ViewModels;

namespace FuelCell5
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Setting FuelBtnState also raises a change notification for IsFuelOn, so bindings on
        /// IsFuelOn refresh whenever the fuel button state changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsFuelOn))]
        private eFuelOrLoadState? _fuelBtnState;
        [ObservableProperty]
        private string _anodeGasName;
        [ObservableProperty]
        private string _cathodeGasName;
        [ObservableProperty]
        private string _anodeFanSpeed;
        [ObservableProperty]
        private string _cathodeFanSpeed;
        [ObservableProperty]
        private eFuelOrLoadState? _loadBtnState;
        [ObservableProperty]
        private eFuelOrLoadState? _pressBtnState;
        [ObservableProperty]
        private int _tempCtrlBtnState;
        [ObservableProperty]
        private int _runNumber;
        [ObservableProperty]
        private BaseDataFile_DVM _baseDataFileName;
        [ObservableProperty]
        private string _selectedDuration;
        [ObservableProperty]
        private string _allDuration;
    }
}
