/*
 * Describes one auxiliary input by module, input, index, use, name, alarm and trigger modes, and a
 * min/max limit pair, with the name and limits observable.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FuelCell5.Models;

public partial class Aux892Class : ObservableObject
{
    public int Module;
    public int Input;
    public int Index;
    public eAux892Use Use;
    [ObservableProperty]
    private string name = "";
    public eAux892AlarmMode AlarmMode = eAux892AlarmMode.RemoveLoadFlowTemp;
    public eAux892TriggerMode TriggerMode = eAux892TriggerMode.LoadOn;
    [ObservableProperty]
    private double limitMin;
    [ObservableProperty]
    private double limitMax;

    /* -------------------------------------------------- */

    public Aux892Class()
    {
        // The wide ±1e9 default means a new input has in effect no limit.
        LimitMin = -1e9;
        LimitMax = 1e9;
    }

    /* -------------------------------------------------- */

    public Aux892Class(Aux892Class prev)
    {
        // Copies every field of prev. Name and the limits go through their generated properties,
        // so change notifications are raised.
        this.Module = prev.Module;
        this.Input = prev.Input;
        this.Index = prev.Index;
        this.Use = prev.Use;
        this.Name = prev.Name;
        this.AlarmMode = prev.AlarmMode;
        this.TriggerMode = prev.TriggerMode;
        this.LimitMin = prev.LimitMin;
        this.LimitMax = prev.LimitMax;
    }
}
