/*
 * Modal dialog view model that starts with a false result, sets it true through Ok, and exposes
 * the main window view model.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using MvvmDialogs;

namespace FuelCell5.ViewModels
{
    public partial class Reminder_DVM : ObservableObject, IModalDialogViewModel
    {
        [ObservableProperty][property: JsonIgnore] bool? dialogResult;
        [ObservableProperty]
        MainWindowViewModel mwvm;
        [RelayCommand]
        private void Ok(object o) => DialogResult = true;
        public Reminder_DVM()
        {
            DialogResult = false;
            // Takes the main window view model from InstrInfo's options.
            Mwvm = InstrInfo.GetInstance.InstrInfoOptions.Mwvm;
        }
    }
}
