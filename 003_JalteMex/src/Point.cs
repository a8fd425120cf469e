using CommunityToolkit.Mvvm.ComponentModel;

namespace JalteMex;

/// <summary>
/// An ObservableObject is an object that implements the INotifyPropertyChanged
/// and INotifyPropertyChanging interfaces. These are the standmark interfaces
/// used as the basis for notifying all data-bound WPF elements (using bindings)
/// that a view-model's property (data) has changed.
/// </summary>
public partial class Point : ObservableObject
{
    public string Group { get; set; }
    [ObservableProperty] public partial string Label { get; set; }
    [ObservableProperty] public partial string StrVal { get; set; }
    /// <summary>
    /// DataType is the key used by MeterList to look this point up in the point dictionary.
    /// </summary>
    public Enum DataType { get; set; }
    public E_DataFormat DataFormat { get; set; }
    public string FileLabel { get; set; }
    [ObservableProperty] public partial bool IsUsed { get; set; }
    [ObservableProperty] public partial bool IsPointListExpanded { get; set; }

    /// <summary>
    /// Full constructor: the point starts unused and collapsed unless used is passed as true.
    /// </summary>
    public Point(string lbl, string filelbl, string val, string grp, Enum dt, E_DataFormat fmt, bool used = false)
    {
        this.Label = lbl;
        this.FileLabel = filelbl;
        this.StrVal = val;
        this.Group = grp;
        this.DataType = dt;
        this.DataFormat = fmt;
        IsUsed = used;
        IsPointListExpanded = false;
    }

    /// <summary>
    /// Note the different parameter order, group first; StrVal starts empty, and IsUsed and
    /// IsPointListExpanded keep their default false.
    /// </summary>
    public Point(string grp, string lbl, string filelbl, Enum dt, E_DataFormat fmt)
    {
        this.Label = lbl;
        this.FileLabel = filelbl;
        this.StrVal = "";
        this.Group = grp;
        this.DataType = dt;
        this.DataFormat = fmt;
    }
}
