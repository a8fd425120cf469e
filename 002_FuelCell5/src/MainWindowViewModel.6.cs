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
        /// The toolkit generates a public FuelBtnState property from this field, which raises
        /// change notifications. A null value means no fuel state has been set yet.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FuelBtnState))]
        private eFuelOrLoadState? _fuelBtnState;
        [ObservableProperty]
        private string _anodeGasName;
        [ObservableProperty]
        private string _cathodeGasName;
        [ObservableProperty]
        private string _anodeFanSpeed;
        [ObservableProperty]
        private string _cathodeFanSpeed;
        /// <summary>
        /// Nullable like the fuel state, so the load button can show a state that is not yet known.
        /// </summary>
        [ObservableProperty]
        private eFuelOrLoadState? _loadBtnState;
        [ObservableProperty]
        private eFuelOrLoadState? _pressBtnState;
        /// <summary>
        /// An int rather than eFuelOrLoadState, so the temperature-control button is not limited to
        /// that enum's states.
        /// </summary>
        [ObservableProperty]
        private int _tempCtrlBtnState;
        [ObservableProperty]
        private eTimeUnits _timeUnits;
        [ObservableProperty]
        private int _runNumber;
        /// <summary>
        /// Holds a BaseDataFile_DVM object, not a string, even though the name ends in FileName.
        /// </summary>
        [ObservableProperty]
        private BaseDataFile_DVM _baseDataFileName;
        [ObservableProperty]
        private string _selectedDuration;
        [ObservableProperty]
        private string _allDuration;

        /// <summary>
        /// Each [RelayCommand] method becomes a generated command property with a Command suffix,
        /// such as SetupRecordingCommand. Views bind to that property, so renaming a method also
        /// renames the command.
        /// </summary>
        [RelayCommand]
        private void SetupRecording()
        {
        }

        [RelayCommand]
        private void BackRecordingState()
        {
        }

        [RelayCommand]
        private void BackPausedState()
        {
        }

        /// <summary>
        /// The object parameter receives the binding's CommandParameter. It is null when the
        /// binding supplies none.
        /// </summary>
        [RelayCommand]
        private void ControlModeChangedLD(object parmObj)
        {
        }

        [RelayCommand]
        private void ControlModeChangedPS(object parmObj)
        {
        }

        [RelayCommand]
        private void RangeIChanged(object parmObj)
        {
        }

        [RelayCommand]
        private void ControlValueChanged(object parmObj)
        {
        }

        [RelayCommand]
        private void ExpBackApply(object parmObj)
        {
        }

        [RelayCommand]
        private void SetupCell()
        {
        }

        [RelayCommand]
        private void SetupFuel()
        {
        }

        [RelayCommand]
        private void SetupFRA()
        {
        }

        [RelayCommand]
        private void SetupPstat()
        {
        }

        [RelayCommand]
        private void SetupPS()
        {
        }

        [RelayCommand]
        private void SetupPressure()
        {
        }

        [RelayCommand]
        private void SetupAux892Limits()
        {
        }

        [RelayCommand]
        private void SetupAuxPLC()
        {
        }

        [RelayCommand]
        private void PointListExpandCollapse()
        {
        }

        [RelayCommand]
        private void ValidateRunNumber()
        {
        }

        [RelayCommand]
        private void UserMeterSelect()
        {
        }

        [RelayCommand]
        private void CBUsedChanged(object parmObj)
        {
        }

        [RelayCommand]
        private void FuelStateChange()
        {
        }

        [RelayCommand]
        private void LoadStateChange()
        {
        }

        [RelayCommand]
        private void PressStateChange()
        {
        }

        [RelayCommand]
        private void TempCtrlStateChange()
        {
        }

        [RelayCommand]
        private void TimeUnitsChange()
        {
        }

        [RelayCommand]
        private void TempCtrlCheckedChange(object parmObj)
        {
        }

        [RelayCommand]
        private void WindowLoaded()
        {
        }

        [RelayCommand]
        private void NewSetup()
        {
        }

        [RelayCommand]
        private void OpenSetup()
        {
        }

        [RelayCommand]
        private void SaveSetup()
        {
        }
    }
}
