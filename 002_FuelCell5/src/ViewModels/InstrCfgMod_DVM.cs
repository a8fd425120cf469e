/*
 * View model for a modal dialog that holds two ParamS values and three yes/no/cancel flags, with
 * an OK command that reports a result only after one of the flags is set.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MvvmDialogs;
using JalteMex.Param;

namespace FuelCell5.ViewModels;

/// <summary> Defines the instrument config modual DVM for Mvvm</summary>
public partial class InstrCfgMod_DVM : ObservableObject, IModalDialogViewModel
{
    #region Init

    public InstrCfgMod_DVM()
    {
        DialogResult = false;
        // All three choices start unset, so OK does nothing until the user picks one.
        RBNo = RBCancel = RBYes = false;
    }//InstrCfgMod_DVM()


    #endregion Init
    #region Bind properties + OK command

    [ObservableProperty] private bool rBYes;
    [ObservableProperty] private bool rBNo;
    [ObservableProperty] private bool rBCancel;

    [ObservableProperty] private ParamS oldText;
    [ObservableProperty] private ParamS newText;

    /// <summary>
    /// JsonIgnore keeps the dialog result out of JSON serialization.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private bool? dialogResult;

    /// <summary> Gets the <c>OkCommand</c> value</summary>
    [RelayCommand]
    private void Ok(object? o)
    {
        // With no choice made, DialogResult keeps its earlier value, which is false from the
        // constructor.
        if (RBYes || RBNo || RBCancel) DialogResult = true;
    }//Ok()

    #endregion Bind properties + OK command
    #region Private Functions
    #endregion Private Functions
}//InstrCfgMod_DVM
