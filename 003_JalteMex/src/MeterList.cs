/*
 * A view-model that shows two fixed meters (a current one and a potential one) and a user-built
 * list of extra meters, all read from a shared dictionary of Points keyed by enum. The constructor
 * builds a selection list from the points marked IsUsed. AddMeter appends a point to the user
 * list, and UpdateValues copies the current StrVal and FileLabel of the chosen keys into the
 * bindable strings. Every key passed to UpdateValues or added through AddMeter must exist in the
 * dictionary, because the lookups use the indexer, which throws KeyNotFoundException.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex.Param;
using System.Collections.ObjectModel;

namespace JalteMex;

/// <summary>
/// An ObservableObject is an object that implements the INotifyPropertyChanged
/// and INotifyPropertyChanging interfaces. These are the standmark interfaces
/// used as the basis for notifying all data-bound WPF elements (using bindings)
/// that a view-model's property (data) has changed.
/// </summary>
public partial class MeterList : ObservableObject
{
    public partial class UserMeterItem : ObservableObject
    {
        /// <summary>
        /// Holds the Point's DataType, which UpdateValues uses as the key into _points.
        /// </summary>
        [ObservableProperty] public partial Enum Id { get; set; }
        [ObservableProperty] public partial string MeterLabel { get; set; }
        [ObservableProperty] public partial string MeterValue { get; set; }
    }

    [ObservableProperty] public partial string MeterCurrent { get; set; }
    [ObservableProperty] public partial string MeterCurrentLabel { get; set; }
    [ObservableProperty] public partial string MeterPotential { get; set; }
    [ObservableProperty] public partial string MeterPotentialLabel { get; set; }
    /// <summary>
    /// A plain auto-property, so only adding or removing items notifies bindings; assigning a new
    /// collection raises no change event.
    /// </summary>
    public ObservableCollection<UserMeterItem> AllUserMeters { get; set; } = new();
    [ObservableProperty] public partial ParamC_CB ItemList { get; set; }

    /// <summary>
    /// Stores the caller's dictionary reference, so StrVal changes made elsewhere show up on the
    /// next UpdateValues.
    /// </summary>
    private readonly Dictionary<Enum, Point> _points;
    public MeterList(Dictionary<Enum, Point> d, Enum dtc)
    {
        MeterCurrent = "";
        MeterPotential = "";
        _points = d;
        MeterCurrentLabel = "";
        MeterPotentialLabel = "";
        // The filter is lazy and runs in the foreach below, so entries follow the dictionary's
        // enumeration order.
        var OnlyUsedPoints = _points.Where(x => x.Value.IsUsed);
        var AssociatedPointsL = new List<string>();
        var AssociatedPointsE = new List<Enum>();
        var AssociatedPointsB = new List<bool>();
        // The three lists stay index-aligned, and entry 0 is a placeholder keyed by dtc. With two
        // used points, each array has length 3.
        AssociatedPointsL.Add("Select Meters");
        AssociatedPointsE.Add(dtc);
        AssociatedPointsB.Add(false);
        foreach (var item in OnlyUsedPoints)
        {
            AssociatedPointsL.Add(item.Value.FileLabel);
            AssociatedPointsE.Add(item.Value.DataType);
            AssociatedPointsB.Add(false);
        }
        ItemList = new ParamC_CB(dtc, "user meters", "",
                                        "", "",
                                        AssociatedPointsL.ToArray(),
                                        AssociatedPointsE.ToArray(),
                                        AssociatedPointsB.ToArray());
    }

    public void Clear()
    {
        AllUserMeters.Clear();
    }

    public void UpdateValues(Enum eI, Enum eE)
    {
        // Both eI and eE must be keys in _points, or the indexer throws.
        MeterCurrent = _points[eI].StrVal;
        MeterPotential = _points[eE].StrVal;
        MeterCurrentLabel = _points[eI].FileLabel;
        MeterPotentialLabel = _points[eE].FileLabel;
        foreach (var item in AllUserMeters)
        {
            // Every user meter is refreshed by looking up its own Id.
            item.MeterValue = _points[item.Id].StrVal;
        }
    }

    public void AddMeter(Point p)
    {
        UserMeterItem m = new UserMeterItem();
        // MeterValue stays unset until the next UpdateValues call.
        m.Id = p.DataType;
        m.MeterLabel = p.FileLabel;
        AllUserMeters.Add(m);
        return;
    }
}
