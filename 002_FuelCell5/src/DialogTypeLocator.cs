using System.ComponentModel;
using MvvmDialogs;

namespace FuelCell5
{
    /// <summary>
    /// Finds a dialog's view by name: the view model X_DVM of a ...ViewModels namespace is shown by
    /// the view X_D of the ...Views namespace beside it, in the view model's assembly (FuelCell5's
    /// ViewModels and Views, JalteMex's DialogLib.ViewModels and DialogLib.Views).
    /// </summary>
    public class DialogTypeLocator : IDialogTypeLocator
    {
        public Type Locate(INotifyPropertyChanged viewModel)
        {
            Type vmType = viewModel.GetType();
            string name = vmType.FullName!.Replace(".ViewModels.", ".Views.");
            // X_DVM -> X_D
            name = name.Substring(0, name.Length - "VM".Length);
            return vmType.Assembly.GetType(name, true)!;
        }
    }
}
