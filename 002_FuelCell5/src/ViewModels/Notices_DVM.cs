/*
 * Modal dialog view model whose result starts false and turns true only when the Ok command runs,
 * ignoring its parameter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MvvmDialogs;

namespace FuelCell5.ViewModels
{
    public partial class Notices_DVM : ObservableObject, IModalDialogViewModel
    {
        [ObservableProperty]
        bool? dialogResult;
        [RelayCommand]
        private void Ok(object o) => DialogResult = true;
        public Notices_DVM() => DialogResult = false;
    }
}
