/*
 * Dialog view model that draws one time-series chart per chosen measurement point, stacked with a
 * shared time axis. The constructor hands the used points to an order-select dialog.
 * GraphVsTimeSelect or AddPointPlots then rebuilds the chart list from its Selected collection.
 * Each chart gets the same mouse bindings, a hidden crosshair and a fixed layout, and its X axis
 * is linked to every other chart. PointChanged keeps the dialog's Available and Selected lists in
 * step with points being switched on or off. TimeUnitsChanged passes a new unit to every chart
 * and, through SpanLabel, resets the allowed span range.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MvvmDialogs;
using JalteMex.Param;
using ScottPlot;
using ScottPlot.Interactivity.UserActionResponses;
using ScottPlot.Plottables;
using ScottPlot.WPF;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace JalteMex.DialogLib.ViewModels;

public partial class GraphVsTime_DVM : BaseGraph
{
    /// <summary>
    /// Combo parameter whose first entry is the "Select Axes" placeholder, followed by the file
    /// label of each used point.
    /// </summary>
    [ObservableProperty]
    private ParamC_CB vsTime;
    /// <summary>
    /// Edit copy of the span value and its limits, built from XAxisSpan in the constructor;
    /// SpanApply writes it back once it has been checked.
    /// </summary>
    [ObservableProperty]
    private Param.ParamF _dummy;

    /// <summary>
    /// The getter has side effects: besides building the label it sets the span limits for the
    /// current unit, clamps the span into them and mirrors the result into Dummy.
    /// </summary>
    public string SpanLabel
    {
        get
        {
            string label=string.Empty;
            switch (timeUnits)
            {
                case eTimeUnits.Seconds:
                    label = "Sec";
                    // The limits are in the current unit, so seconds allow 100 to 1,000,000 while
                    // days allow 1 to 100.
                    XAxisSpan.MinVal = 100; XAxisSpan.MaxVal = 1000000;
                    break;
                case eTimeUnits.Minutes:
                    label = "Min";
                    XAxisSpan.MinVal = 1; XAxisSpan.MaxVal = 10000;
                    break;
                case eTimeUnits.Hours:
                    label= "Hour";
                    XAxisSpan.MinVal = 1; XAxisSpan.MaxVal = 1000;
                    break;
                case eTimeUnits.Days:
                    label = "Day";
                    XAxisSpan.MinVal = 1; XAxisSpan.MaxVal = 100;
                    break;
                default:
                    label = "Sec";
                    XAxisSpan.MinVal = 100; XAxisSpan.MaxVal = 1000000;
                    break;
            }
            // The clamp does not convert units, so a span of 3600 kept while switching from
            // seconds to days becomes 100, the day maximum.
            XAxisSpan.Value = Math.Clamp(XAxisSpan.Value, XAxisSpan.MinVal, XAxisSpan.MaxVal);
            Dummy.Value = XAxisSpan.Value; Dummy.MinVal = XAxisSpan.MinVal; Dummy.MaxVal = XAxisSpan.MaxVal;
            // Notifies bindings to XAxisSpan, because its limits and value may have been changed
            // here.
            OnPropertyChanged(nameof(XAxisSpan));
            return "Span (" + label + ")";
        }
    }

    /// <summary>
    /// Order-select dialog model that owns the Available and Selected point lists; every
    /// plot-building path reads its Selected order.
    /// </summary>
    private OrderSelect_DVM? tmSelVM;
    private readonly IDialogService dialogService;
    /// <summary>
    /// Buffer size that is passed unchanged into every GraphVsTime this class creates.
    /// </summary>
    private readonly int cMBufferSize;
    private readonly HistoryBuffer Buf;
    private eTimeUnits timeUnits;

    [RelayCommand] void SpanApply(object o)
    {
        // An empty or unparsable entry leaves NaN, which would pass through Math.Clamp, so it is
        // replaced by the minimum first.
        if (double.IsNaN(Dummy.Value)) { Dummy.Value = Dummy.MinVal; }
        Dummy.Value = Math.Clamp(Dummy.Value, Dummy.MinVal, Dummy.MaxVal); XAxisSpan.Value = Dummy.Value;
    }
    /// <summary>
    /// The combo lists are filled in parallel, so index k in names, dtList and xlist describes the
    /// same entry; index 0 is the placeholder bound to dtc.
    /// </summary>
    public GraphVsTime_DVM(Collection<Point> col, HistoryBuffer hb, IDialogService ds, int gbs, Enum dtc) : base(hb)
    {
        GraphType = E_GraphType.vsTime;
        List<string> names = []; List<Enum> dtList = []; List<bool> xlist = [];
        Dummy = new ParamF(XAxisSpan);
        dialogService = ds;
        cMBufferSize = gbs; Buf = hb;
        timeUnits = eTimeUnits.Seconds;

        names.Add("Select Axes"); dtList.Add(dtc); xlist.Add(false);
        // Only points with IsUsed set are offered, and the dialog model receives this same
        // filtered list.
        List<Point> l = [.. col.Where(x => x.IsUsed == true)];
        tmSelVM = new OrderSelect_DVM(l);

        foreach (var v in l){names.Add(v.FileLabel); dtList.Add(v.DataType); xlist.Add(false);}

        VsTime = new ParamC_CB(dtc, "Vs Time", "", "", "", names.ToArray(), dtList.ToArray(), xlist.ToArray());
    }

    [RelayCommand]
    private void GraphVsTimeSelect()
    {
        // Snapshots of both lists are taken before the dialog opens so that a cancel can restore
        // them, since the dialog edits the lists in place.
        List<Point> ol = [.. tmSelVM!.Available];
        List<Point> ox = [.. tmSelVM.Selected];
        if (dialogService.ShowDialog(this, tmSelVM) == true)
        {
            // Each old chart is detached from the view and has its slow-tick handler removed
            // before the list is cleared.
            foreach (var v in AllData)
            {
                AllPlots.Remove(v.WP);
                v.RemoveSlowTickHandler();
            }
            AllData.Clear();

            GraphVsTime? t = null;
            // Create plots for selected points
            for (int i = 0; i < tmSelVM.Selected.Count; i++)
            {
                var p = tmSelVM.Selected[i];
                // Each chart is built with the scale and data modes currently selected in the
                // three combos, so changing a combo later does not affect charts already created.
                t = new GraphVsTime(timeUnits, p.DataType, p.FileLabel, (E_GraphScaleMode)XScaleMode.SItem.Id, (E_GraphScaleMode)YScaleMode.SItem.Id, (E_GraphDataMode)BackVsExpCmb.SItem.Id, this, cMBufferSize, Buf);

                if (t.WP.Plot.Axes is not null)
                {
                    t.WP.Plot.Axes.Right.FrameLineStyle.Width = 0;
                    t.WP.Plot.Axes.Top.FrameLineStyle.Width = 0;
                }

                // Remove the last X-Axis from all plots except the last one
                if (i < tmSelVM.Selected.Count - 1)
                {
                    // Only the bottom chart shows the time label. The others get a smaller bottom
                    // padding, which keeps the stack compact.
                    t.WP.Plot.XLabel("");
                    // A fixed layout gives every chart the same 80-pixel left margin, so the data
                    // areas line up vertically under the shared X axis.
                    t.WP.Plot.Layout.Fixed(new PixelPadding(80, 20, 25, 20));
                }
                else
                {
                    t.WP.Plot.XLabel(TimeAxisLabel());
                    t.WP.Plot.Layout.Fixed(new PixelPadding(80, 20, 50, 0));
                }


                // Remove the click-drag panning mouse interaction
                t.WP.UserInputProcessor.IsEnabled = true;
                // Clearing the responses removes the default bindings before the three
                // replacements below are added, so the left button zooms instead of panning.
                t.WP.UserInputProcessor.UserActionResponses.Clear();

                MouseDragZoomRectangle mz = new(ScottPlot.Interactivity.StandardMouseButtons.Left); // Change the panning interaction for Zoom
                t.WP.UserInputProcessor.UserActionResponses.Add(mz);

                MouseDragPan mp = new(ScottPlot.Interactivity.StandardMouseButtons.Middle); // ... and use Middle Mouse button for panning
                t.WP.UserInputProcessor.UserActionResponses.Add(mp);

                SingleClickContextMenu cm = new(ScottPlot.Interactivity.StandardMouseButtons.Right); // ... and use Right Mouse button for the context menu
                t.WP.UserInputProcessor.UserActionResponses.Add(cm);

                // Releasing the left or middle button switches the graph into manual mode; see
                // T_MouseUp1.
                t.WP.MouseUp += T_MouseUp1;

                // Each chart carries exactly one hidden crosshair, and the mouse-move handler
                // relies on this when it calls First().
                t.WP.Plot.Add.Plottable(new Crosshair { IsVisible = false, MarkerShape = MarkerShape.FilledCircle, MarkerSize = 15, LineColor = Colors.Green });

                SetCustomContextMenu(t.WP);

                AllData.Add(t);
                AllPlots.Add(t.WP);

            }

            // Unlink all axes, then establish new axis links
            for (int i = 0; i < AllData.Count; i++)
            {
                // Existing links are dropped before re-linking so that repeated rebuilds do not
                // pile up links. Only the X axes are linked, and each chart keeps its own Y range.
                AllData[i].WP.Plot.Axes.UnlinkAll();
                for (int j = 0; j < AllData.Count; ++j)
                    if (i != j) AllData[i].WP.Plot.Axes.Link(AllData[j].WP, true, false);
            }
            for (int i = 0; i < AllPlots.Count; i++)
            {
                WpfPlot cp = AllPlots[i];
                var plt = (GraphVsTime)AllData[i];

                // The handler captures cp and plt for this index, so it follows the cursor on its
                // own chart only.
                cp.MouseMove += (s, e) =>
                {
                    // No tracking while the buttons that drive zoom and pan are held down.
                    if (e.MouseDevice.LeftButton == MouseButtonState.Pressed ||
                        e.MouseDevice.MiddleButton == MouseButtonState.Pressed)
                        return;

                    var mousePosition = e.GetPosition(cp);
                    // WPF reports positions in device-independent units, so they are scaled to
                    // pixels before being converted to plot coordinates; at a DisplayScale of 1.5,
                    // a position of 100 becomes pixel 150.
                    var mousePx = new Pixel(mousePosition.X * cp.DisplayScale, mousePosition.Y * cp.DisplayScale);
                    var mouseLocation = cp.Plot.GetCoordinates(mousePx);
                    // In Counted mode the cursor snaps to the pltXYd series, otherwise to pltXY.
                    // Tracking happens only in manual mode.
                    var plot2 = ((E_GraphDataMode)BackVsExpCmb.SItem.Id == E_GraphDataMode.Counted) ? plt.pltXYd : plt.pltXY;
                    if (!ManualMode || plot2 is null) return;

                    // Looks for the data point nearest in X within 15 pixels of the cursor.
                    var nearest = plot2.Data.GetNearestX(mouseLocation, cp.Plot.LastRender, 15);
                    var crosshair = cp.Plot.GetPlottables<Crosshair>().First();
                    
                    // update crossnair if necessary
                    if (nearest.IsReal)
                    {
                        // If the crosshair is already on this point, nothing is redrawn. Otherwise
                        // the crosshairs on every chart are hidden, so at most one is shown across
                        // the stack.
                        if (crosshair.Position == nearest.Coordinates) return;
                        foreach (var ap in AllData)
                            ap.WP.Plot.GetPlottables<Crosshair>().First().IsVisible = false;
                        crosshair.IsVisible = true;
                        crosshair.Position = nearest.Coordinates;
                        // The text is right-aligned in 10 characters with three decimals, so 12.5
                        // shows as "X:     12.500".
                        CursorX = $"X: {nearest.Coordinates.X,10:F3}";
                        CursorY = $"Y: {nearest.Coordinates.Y,10:F3}";
                        plt.WP.Refresh();
                    }

                    // hide the crosshair when no plottable points are nearby
                    else if (crosshair.IsVisible)
                    {
                        crosshair.IsVisible = false;
                        crosshair.Position = Coordinates.Origin;
                        // The dashes are padded to the same width of 10, so the readout does not
                        // shift when it is cleared.
                        CursorX = $"X: {"---",10}";
                        CursorY = $"Y: {"---",10}";
                        plt.WP.Refresh();
                    }
                };
            }
        }
        else
        {
            // On cancel the lists are replaced with the saved snapshots, which discards any moves
            // made in the dialog.
            tmSelVM.Available = new ObservableCollection<Point>(ol);
            tmSelVM.Selected = new ObservableCollection<Point>(ox);
        }

        TimeUnitsChanged(timeUnits);
        // The result is reset so that the next ShowDialog call starts from false.
        tmSelVM.DialogResult = false;
    }

    /// <summary>
    /// Moves the first Available point matching each data type into Selected, skipping any type
    /// with no match. It then builds charts for the whole Selected list without opening the dialog.
    /// </summary>
    public void AddPointPlots(List<Enum> dtl)
    {
        foreach (var v in dtl)
        {
            var p = tmSelVM!.Available.FirstOrDefault(x => x.DataType.Equals(v));
            if (p != null)
            {
                tmSelVM.Selected.Add(p);
                tmSelVM.Available.Remove(p);
            }
        }

        GraphVsTime? t = null;

        // Create plots for selected points
        for (int i = 0; i < tmSelVM!.Selected.Count; i++)
        {
            var p = tmSelVM.Selected[i];

            // The same per-chart setup as in GraphVsTimeSelect, except that the bindings are set
            // before the labels and the mouse-up handler is T_MouseUp.
            t = new GraphVsTime(timeUnits, p.DataType, p.FileLabel, (E_GraphScaleMode)XScaleMode.SItem.Id, (E_GraphScaleMode)YScaleMode.SItem.Id, (E_GraphDataMode)BackVsExpCmb.SItem.Id, this, cMBufferSize, Buf);
            var wp = t.WP;
var plt = wp.Plot;

plt.Axes.Right.FrameLineStyle.Width = 0;
plt.Axes.Top.FrameLineStyle.Width = 0;

// Remove click-drag panning mouse interaction, set new mouse interaction for zoom
wp.UserInputProcessor.IsEnabled = true;
wp.UserInputProcessor.UserActionResponses.Clear();

var mz = new MouseDragZoomRectangle(ScottPlot.Interactivity.StandardMouseButtons.Left);
wp.UserInputProcessor.UserActionResponses.Add(mz);

var mp = new MouseDragPan(ScottPlot.Interactivity.StandardMouseButtons.Middle);
wp.UserInputProcessor.UserActionResponses.Add(mp);

var cm = new SingleClickContextMenu(ScottPlot.Interactivity.StandardMouseButtons.Right);
t.WP.UserInputProcessor.UserActionResponses.Add(cm);

wp.MouseUp += T_MouseUp;

t.WP.Plot.Add.Plottable(new Crosshair { IsVisible = false, MarkerShape = MarkerShape.FilledCircle, MarkerSize = 15, LineColor = Colors.Green });

SetCustomContextMenu(t.WP);

// Remove the last X-Axis from all plots except the last one
if (i < tmSelVM.Selected.Count - 1)
{
    plt.XLabel("");
    plt.Layout.Fixed(new PixelPadding(80, 20, 25, 20));
}
else
{
    plt.XLabel(TimeAxisLabel());
    plt.Layout.Fixed(new PixelPadding(80, 20, 50, 0));
}

AllData.Add(t);
AllPlots.Add(wp);
        }

        // Unlink all axes, then establish new axis links
        for (int i = 0; i < AllData.Count; i++)
        {
            // Each chart is re-linked to all the others on X only, as in GraphVsTimeSelect.
            AllData[i].WP.Plot.Axes.UnlinkAll();
            for (int j = 0; j < AllData.Count; ++j)
                if (i != j) AllData[i].WP.Plot.Axes.Link(AllData[j].WP, true, false);
        }
           // Attaches the same crosshair-tracking handler that GraphVsTimeSelect uses.
           for (int i = 0; i < AllPlots.Count; i++)
        {
            WpfPlot cp = AllPlots[i];
            var plt = (GraphVsTime)AllData[i];

            cp.MouseMove += (s, e) =>
            {
                if (e.MouseDevice.LeftButton == MouseButtonState.Pressed ||
                    e.MouseDevice.MiddleButton == MouseButtonState.Pressed)
                    return;

                var mousePosition = e.GetPosition(cp);
                var mousePx = new Pixel(mousePosition.X * cp.DisplayScale, mousePosition.Y * cp.DisplayScale);
                var mouseLocation = cp.Plot.GetCoordinates(mousePx);
                var plot2 = ((E_GraphDataMode)BackVsExpCmb.SItem.Id == E_GraphDataMode.Counted) ? plt.pltXYd : plt.pltXY;
                if (!ManualMode || plot2 is null)return;

                var nearest = plot2.Data.GetNearestX(mouseLocation, cp.Plot.LastRender, 15);
                var crosshair = cp.Plot.GetPlottables<Crosshair>().First();

                // update crossnair if necessary
                if (nearest.IsReal)
                {
                    if (crosshair.Position == nearest.Coordinates) return;
                    foreach (var ap in AllData)
                        ap.WP.Plot.GetPlottables<Crosshair>().First().IsVisible = false;
                    crosshair.IsVisible = true;
                    crosshair.Position = nearest.Coordinates;
                    CursorX = $"X: {nearest.Coordinates.X,10:F3}";
                    CursorY = $"Y: {nearest.Coordinates.Y,10:F3}";
                    plt.WP.Refresh();
                }

                // hide the crosshair when no plottable points are nearby
                else if (crosshair.IsVisible)
                {
                    crosshair.IsVisible = false;
                    crosshair.Position = Coordinates.Origin;
                    CursorX = $"X: {"---",10}";
                    CursorY = $"Y: {"---",10}";
                    plt.WP.Refresh();
                }
            };
        }
    }

    /// <summary>
    /// Called when a point's IsUsed flag changes; does nothing until the dialog model exists.
    /// </summary>
    public override void PointChanged(Point p)
    {
        if (tmSelVM is null)
            return;

        ObservableCollection<Point> ox;
        ObservableCollection<Point> ol;

        ox = tmSelVM.Selected;
        ol = tmSelVM.Available;


        // A point that has just been enabled becomes available, but it gets no chart until the
        // user selects it.
        if (p.IsUsed == true)  //it is now checked for use; add to old collection
        {
            ol.Add(p); return;
        }
        // A disabled point that was only available needs no chart cleanup.
        if (ol.Remove(p) == true)
            return;

        // The point was selected, so its chart is found by data type. The break stops the loop
        // right after the removal, so no index is used after the list shrinks.
        for (int j = 0; j < AllData.Count; j++)
        {
            var GVT = AllData[j];
            // dataTypeY is an integer, so the enum is converted before the comparison.
            if (GVT.dataTypeY == Convert.ToInt32(p.DataType))
            {
                AllPlots.Remove(GVT.WP);
                GVT.RemoveSlowTickHandler();
                GVT.WP.Plot.Axes.UnlinkAll();
                AllData.Remove(GVT);
                break;
            }
        }
        ox.Remove(p);
    }

    public override void TimeUnitsChanged(eTimeUnits tu)
    {
        // An unchanged unit returns early, and so does an empty chart list. In the second case the
        // unit is still stored and is used by the next rebuild.
        if (timeUnits == tu) return;
        timeUnits = tu;

        if (AllData.Count == 0) return;

        ((GraphVsTime)AllData.Last()).WP.Plot.XLabel(TimeAxisLabel());

        foreach (var v in AllData)
        {
            var p = (GraphVsTime)v;
            p.TimeUnitsChanged(tu);
        }

        // Raising SpanLabel makes the bound view call its getter again, which resets the span
        // limits for the new unit.
        OnPropertyChanged(nameof(SpanLabel));
        // The data-mode selection command is executed again with the current combo once every
        // chart has the new unit.
        BackVsExpSelChangedCommand.Execute(BackVsExpCmb);
    }

    /// <summary>
    /// Any unit that is not minutes, hours or days falls back to the seconds label.
    /// </summary>
    string TimeAxisLabel()
    {
        return timeUnits switch
        {
            eTimeUnits.Minutes => "Time (Minutes)",
            eTimeUnits.Hours => "Time (Hours)",
            eTimeUnits.Days => "Time (Days)",
            _ => "Time (Seconds)",
        };
    }

    /// <summary>
    /// A release of the left (zoom) or middle (pan) button sets manual mode and runs the
    /// mode-change command; a right click leaves the mode alone.
    /// </summary>
    private void T_MouseUp1(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left || e.ChangedButton == MouseButton.Middle)
        {
            ManualMode = true;
            ((ICommand)ModeSelectedChangedCommand).Execute(null);
        }
    }
    /// <summary>
    /// Same behavior as T_MouseUp1, attached by AddPointPlots.
    /// </summary>
    private void T_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left || e.ChangedButton == MouseButton.Middle)
        {
            ManualMode = true;
            ModeSelectedChangedCommand.Execute(null);
        }
    }
}
