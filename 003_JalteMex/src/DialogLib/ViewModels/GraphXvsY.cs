/*
 * Draws one data channel against another as a scatter chart on a ScottPlot WPF control, with the
 * dialog view model that builds that chart from the user's axis choices. The view model offers
 * "Select", three time units and every used Point as options for each axis. Once both axes have a
 * real choice, it drops earlier graphs, builds a new GraphXvsY, wires mouse zoom, pan, context
 * menu and a nearest-point crosshair, and exposes the control as SinglePlot. GraphXvsY draws two
 * series over buffers filled by its base class, extends their drawn range as points arrive, and
 * sets axis limits on the slow timer according to the scroll mode.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.VisualBasic;
using MvvmDialogs;
using JalteMex.Param;
using JalteMex.DialogLib.Views;
using ScottPlot;
using ScottPlot.TickGenerators;
using ScottPlot.WPF;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.Intrinsics;
using System.Windows.Media.TextFormatting;
using ScottPlot.Plottables;
using ScottPlot.DataSources;
using System.Windows.Controls;

namespace JalteMex.DialogLib.ViewModels
{
    public class GraphXvsY : BaseGraphData
    {
        /// <summary>
        /// The X and Y range fields are used only in Fixed scroll mode and default to 0 to 2 on
        /// each axis; the view model overwrites them from the range dialog.
        /// </summary>
        public double XRangeMin = 0;
        public double XRangeMax = 2; //X-axis range limits
        public double YRangeMin = 0;
        public double YRangeMax = 2; //Y-axis range limits
        /// <summary>
        /// Both series stay null until their first point or a buffer swap, and the mouse-move
        /// handler checks for null before using one.
        /// </summary>
        public Scatter pltXY;
        public Scatter pltXYd;

        /// <summary>
        /// Axis enums are passed to the base as integers. Only the X label is set here; the Y label
        /// text goes to the base constructor.
        /// </summary>
        public GraphXvsY(Enum dtx, E_GraphScaleMode scalex, string dtxl, Enum dty, E_GraphScaleMode scaley, string dtyl, E_GraphDataMode gm, GraphXvsY_DVM dvm, int cap, HistoryBuffer hb) :
            base(Convert.ToInt32(dtx), Convert.ToInt32(dty), 198, scalex, scaley, dtyl, gm, dvm, cap, hb)
        {
            WP.Plot.XLabel(dtxl);

            // In log mode the values are plotted as exponents, so ticks fall only on whole numbers
            // and each label shows ten to that power; a tick at 2 is labelled 100.
            if (dataScaleX == E_GraphScaleMode.Log) //Log x axis
            {
                LogMinorTickGenerator tickGenMinorX = new LogMinorTickGenerator();
                NumericAutomatic tickGenX = new NumericAutomatic()
                {
                    MinorTickGenerator = tickGenMinorX,
                    IntegerTicksOnly = true,
                    LabelFormatter = y => $"{(Math.Pow(10, y))}"
                };
                WP.Plot.Axes.Bottom.TickGenerator = tickGenX;
                WP.Plot.Grid.MajorLineColor = Colors.Black.WithOpacity(.15);
                WP.Plot.Grid.MinorLineColor = Colors.Black.WithOpacity(.05);
                WP.Plot.Grid.MinorLineWidth = 1;
            }

            if (dataScaleY == E_GraphScaleMode.Log) //Log y axis
            {
                LogMinorTickGenerator tickGenMinorY = new LogMinorTickGenerator();
                NumericAutomatic tickGenY = new NumericAutomatic()
                {
                    MinorTickGenerator = tickGenMinorY,
                    IntegerTicksOnly = true,
                    LabelFormatter = y => $"{(Math.Pow(10, y))}"
                };
                WP.Plot.Axes.Left.TickGenerator = tickGenY;
                WP.Plot.Grid.MajorLineColor = Colors.Black.WithOpacity(.15);
                WP.Plot.Grid.MinorLineColor = Colors.Black.WithOpacity(.05);
                WP.Plot.Grid.MinorLineWidth = 1;
            }

            // Leaves a 10% margin on each side so edge points are not clipped.
            WP.Plot.Axes.Margins(0.1, 0.1);

            WP.Refresh();
        }

        public override void AddDataPoint(double[] arr)
        {
            base.AddDataPoint(arr);
            // The series is created once over the shared buffers; later calls only raise
            // MaxRenderIndex, so slots 0 through index are drawn and unfilled slots are skipped.
            if (pltXY == null)
            {
                pltXY = WP.Plot.Add.Scatter(dataX, dataY);
                pltXY.MarkerSize = 5;
                pltXY.Color = Colors.Blue;
                pltXY.MinRenderIndex = 0;
            }
            pltXY.MaxRenderIndex = index;
        }

        public override void AddDataPointDot(double[] arr)
        {
            base.AddDataPointDot(arr);
            if (pltXYd == null)
            {
                pltXYd = WP.Plot.Add.Scatter(dataXd, dataYd);
                pltXYd.Color = Colors.Red;
                pltXYd.LineWidth = 0f;
                pltXYd.MarkerSize = 5;
                pltXYd.MinRenderIndex = 0;
            }
            pltXYd.MaxRenderIndex = indexDot;
        }

        /// <summary>
        /// The base call can swap in other buffers, which leaves the existing series bound to the
        /// old arrays. Both series are therefore removed and rebuilt only if their buffer already
        /// holds data, and a rescale is forced at once instead of waiting for the timer.
        /// </summary>
        public override void AssignDataBufferSource(E_GraphDataMode mode) //mode 0 = Dot, 1 = All
        {
            base.AssignDataBufferSource(mode);
            if (pltXY != null)
            {
                WP.Plot.Remove(pltXY);
                pltXY = null;
            }
            if (pltXYd != null)
            {
                WP.Plot.Remove(pltXYd);
                pltXYd = null;
            }
            if (index >= 0)
            {
                pltXY = WP.Plot.Add.Scatter(dataX, dataY);
                pltXY.MarkerSize = 5;
                pltXY.Color = Colors.Blue;
                pltXY.MinRenderIndex = 0;
                pltXY.MaxRenderIndex = index;
            }
            if (indexDot >= 0)
            {
                pltXYd = WP.Plot.Add.Scatter(dataXd, dataYd);
                pltXYd.Color = Colors.Red;
                pltXYd.LineWidth = 0f;
                pltXYd.MarkerSize = 5;
                pltXYd.MinRenderIndex = 0;
                pltXYd.MaxRenderIndex = indexDot;
            }
            SlowTmr_tick(null, null);
        }
        protected override void SlowTmr_tick(object sender, EventArgs e)
        {
            // No rescaling happens until at least one dot point exists.
            if (indexDot < 0) return;
            // A scroll mode still at its default value is treated as auto-scroll.
            if (gdvm.GraphScrollMode == E_GraphScrollMode.AutoScroll || gdvm.GraphScrollMode == default(E_GraphScrollMode)) //Auto-Scroll
            {
                if ((E_GraphScaleMode)gdvm.XScaleMode.Value == E_GraphScaleMode.Log)
                {
                    // The limits widen to whole decades: exponents 0.3 and 2.7 give 0 to 3, i.e. 1
                    // to 1000. If both are 2, the range becomes 2 to 3 so the axis never has zero
                    // width.
                    double xmin = Math.Floor(minXLogVal);
                    double xmax = Math.Ceiling(maxXLogVal);
                    if (xmin > xmax) { xmin = 0; xmax = 1; }  //Failsafe: if min > max, something is off, so set axis to standard 0 to 1.
                    if (xmin == xmax) xmax = xmin + 1;
                    WP.Plot.Axes.SetLimitsX(xmin, xmax);
                }
                else WP.Plot.Axes.AutoScaleX();

                if ((E_GraphScaleMode)gdvm.YScaleMode.Value == E_GraphScaleMode.Log)
                {
                    double ymin = Math.Floor(minYLogVal);
                    double ymax = Math.Ceiling(maxYLogVal);
                    if (ymin > ymax) { ymin = 0; ymax = 1; }  //Failsafe: if min > max, something is off, so set axis to standard 0 to 1.
                    if (ymin == ymax) ymax = ymin + 1;
                    WP.Plot.Axes.SetLimitsY(ymin, ymax);
                }
                else WP.Plot.Axes.AutoScaleY();

            }
            else if (gdvm.GraphScrollMode == E_GraphScrollMode.Fixed) //Fixed: axes use the user-set X and Y ranges.
            {
                // In any scroll mode other than auto and Fixed, the limits are left as the user
                // zoomed or panned them and only a refresh happens.
                WP.Plot.Axes.SetLimitsX(XRangeMin, XRangeMax);
                WP.Plot.Axes.SetLimitsY(YRangeMin, YRangeMax);
            }

            WP.Refresh();
        }
    }

    public partial class GraphXvsY_DVM : BaseGraph
    {
        /// <summary>
        /// gbs is the buffer capacity passed to each new graph.
        /// </summary>
        readonly IDialogService ds;
        readonly int gbs;
        readonly HistoryBuffer hb;

        [ObservableProperty]
        ParamC xList;
        [ObservableProperty]
        ParamC yList;
        [ObservableProperty]
        WpfPlot singlePlot;

        public XYRange_DVM RangeMinMax;

        /// <summary>
        /// Labels and enum ids are built as parallel lists, so position n in one matches position n
        /// in the other. Position 0 is the "Select" placeholder, with dtc as its id.
        /// </summary>
        public GraphXvsY_DVM(Collection<Point> col, HistoryBuffer hb, IDialogService ds, int gbs, Enum dtc, Enum dtgs, Enum dtgm, Enum dtgh) : base(hb)
        {
            this.ds = ds;
            this.gbs = gbs;
            this.hb = hb;
            GraphType = E_GraphType.XvsY;
            // Only points marked as used become axis options.
            IEnumerable<Point> act = col.Where(c => c.IsUsed);
            List<string> li = new List<string>();
            List<Enum> enums = new List<Enum>();

            li.Add("Select");
            enums.Add(dtc);

            li.Add("Time (seconds)");
            li.Add("Time (minutes)");
            li.Add("Time (hours)");
            enums.Add(dtgs);
            enums.Add(dtgm);
            enums.Add(dtgh);

            foreach (Point p in act)
            {
                li.Add(p.FileLabel);
                enums.Add(p.DataType);
            }
            // Both axis lists start from the same labels and ids.
            XList = new ParamC(dtc, "XAxis", "", "", "", li.ToArray(), enums.ToArray());
            YList = new ParamC(dtc, "YAxis", "", "", "", li.ToArray(), enums.ToArray());
            RangeMinMax = new XYRange_DVM("Not set", "Not set");
        }

        [RelayCommand]
        private void XorYSelChng(object o)
        {
            ParamC x = XList;
            ParamC y = YList;
            if (x == null || y == null) return;
            if (x.SItem.Val == "Select" || y.SItem.Val == "Select") return;

            foreach (BaseGraphData bgd in AllData) bgd.RemoveSlowTickHandler();
            AllData.Clear();

            GraphXvsY g = new GraphXvsY(x.SItem.Id, (E_GraphScaleMode)XScaleMode.SItem.Id, x.SItem.Val, y.SItem.Id, (E_GraphScaleMode)YScaleMode.SItem.Id, y.SItem.Val, (E_GraphDataMode)BackVsExpCmb.SItem.Id, this, gbs, hb);
            // The new graph takes the last confirmed fixed range, so a rebuild keeps the user's
            // limits.
            g.XRangeMin = RangeMinMax.XMin;
            g.XRangeMax = RangeMinMax.XMax;
            g.YRangeMin = RangeMinMax.YMin;
            g.YRangeMax = RangeMinMax.YMax;

            g.WP.UserInputProcessor.IsEnabled = true;
            // The default mouse actions are cleared. Left drag then draws a zoom rectangle, middle
            // drag pans, and a right click opens the context menu.
            g.WP.UserInputProcessor.UserActionResponses.Clear();
            var mouseDrag = new ScottPlot.Interactivity.UserActionResponses.MouseDragZoomRectangle(ScottPlot.Interactivity.StandardMouseButtons.Left);
            g.WP.UserInputProcessor.UserActionResponses.Add(mouseDrag);
            var mousePan = new ScottPlot.Interactivity.UserActionResponses.MouseDragPan(ScottPlot.Interactivity.StandardMouseButtons.Middle);
            g.WP.UserInputProcessor.UserActionResponses.Add(mousePan);

            var mouseDown = new ScottPlot.Interactivity.UserActionResponses.SingleClickContextMenu(ScottPlot.Interactivity.StandardMouseButtons.Right);
            g.WP.UserInputProcessor.UserActionResponses.Add(mouseDown);

            // A single hidden crosshair is added here and later found with First() to mark the
            // point nearest the cursor.
            g.WP.Plot.Add.Plottable(new ScottPlot.Plottables.Crosshair()
            {
                IsVisible = false,
                MarkerShape = ScottPlot.MarkerShape.OpenCircle,
                MarkerSize = 15,
                LineColor = Colors.Green
            });

            // Finishing a zoom or pan switches to manual mode, so the timer no longer overrides
            // the user's view.
            g.WP.MouseUp += (s, e) =>
            {
                if (e.ChangedButton == System.Windows.Input.MouseButton.Left || e.ChangedButton == System.Windows.Input.MouseButton.Middle)
                {
                    ManualMode = true;
                    ModeSelectedChangedCommand.Execute(null);
                }
            };
            SetCustomContextMenu(g.WP);

            g.WP.MouseMove += (s, e) =>
            {
                // The crosshair does not move while a zoom or pan drag is in progress.
                if (e.MouseDevice.LeftButton == System.Windows.Input.MouseButtonState.Pressed || e.MouseDevice.MiddleButton == System.Windows.Input.MouseButtonState.Pressed) return;

                System.Windows.Point p = e.GetPosition(g.WP);
                // WPF mouse positions are in device-independent units. Multiplying by DisplayScale
                // gives the pixels the plot uses, e.g. 100 at 150% scaling becomes 150.
                Pixel pixel = new Pixel(p.X * g.WP.DisplayScale, p.Y * g.WP.DisplayScale);
                Coordinates mouseLocation = g.WP.Plot.GetCoordinates(pixel);

                // The crosshair follows whichever series matches the data mode shown in the combo
                // box.
                Scatter which = ((E_GraphDataMode)BackVsExpCmb.SItem.Id == E_GraphDataMode.Dot) ? g.pltXYd : g.pltXY;

                if (ManualMode && which != null)
                {
                    // The nearest point is searched by X within 15 pixels of the cursor, using the
                    // last render's layout.
                    ScottPlot.DataPoint point = which.Data.GetNearestX(mouseLocation, g.WP.Plot.LastRender, 15);
                    Crosshair cr = g.WP.Plot.GetPlottables<Crosshair>().First();

                    if (point.IsReal)
                    {
                        // If the crosshair is already on that point, the refresh is skipped, which
                        // saves redraws on every small mouse move.
                        if (cr.Position == point.Coordinates) return;
                        cr.IsVisible = true;
                        cr.Position = point.Coordinates;

                        CursorX = $"X: {point.Coordinates.X,10:F3}";
                        CursorY = $"Y: {point.Coordinates.Y,10:F3}";
                        g.WP.Refresh();
                    }
                    else
                    {
                        // The crosshair is hidden and the readout reset only once, not on every
                        // move away from the data.
                        if (cr.IsVisible == true)
                        {
                            cr.IsVisible = false;
                            cr.Position = Coordinates.Origin;

                            CursorX = $"X: {"---",10}";
                            CursorY = $"Y: {"---",10}";

                            g.WP.Refresh();
                        }
                    }
                }
            };

            AllData.Add(g);
            SinglePlot = g.WP;
        }

        /// <summary>
        /// Shows the range dialog with the current axis names. If it is confirmed, the new limits
        /// go to every graph, and DialogResult is reset so an old acceptance is not read on the
        /// next open.
        /// </summary>
        [RelayCommand]
        private void XYRange()
        {
            if (ds == null) return;
            RangeMinMax.XLabel = XList.SItem.Val;
            RangeMinMax.YLabel = YList.SItem.Val;
            ds.ShowDialog(this, RangeMinMax);
            if (RangeMinMax.DialogResult == true)
            {
                foreach (GraphXvsY g in AllData.Cast<GraphXvsY>())
                {
                    g.XRangeMin = RangeMinMax.XMin;
                    g.XRangeMax = RangeMinMax.XMax;
                    g.YRangeMin = RangeMinMax.YMin;
                    g.YRangeMax = RangeMinMax.YMax;
                }
                RangeMinMax.DialogResult = false;
            }
        }

        [RelayCommand]
        private void LogLinChng(object o)
        {
            if (o is not ParamC) return;
            XorYSelChng(null);
        }

        public override void PointChanged(Point p)
        {
            // A newly used point gets one item object that is added to both axis lists.
            if (p.IsUsed)
            {
                ParamC.Item i = new ParamC.Item();
                i.Id = p.DataType;
                i.Val = p.FileLabel;
                XList.Items.Add(i);
                YList.Items.Add(i);
            }
            else //Not used
            {
                Enum xe = XList.SItem.Id;
                Enum ye = YList.SItem.Id;

                bool selected = xe == p.DataType || ye == p.DataType;
                // If a removed point is the selection on either axis, both lists go back to
                // "Select" before the item is removed, so no list keeps a selection that is no
                // longer in its items.
                if (selected)
                {
                    XList.SItem = XList.Items[0];
                    YList.SItem = YList.Items[0];
                }

                XList.Items.Remove(XList.Items.Where(i => i.Id == p.DataType).First());
                YList.Items.Remove(YList.Items.Where(i => i.Id == p.DataType).First());

                // Clearing the plot and its labels leaves an empty chart, not one drawn from a
                // channel that is no longer listed.
                if (selected && SinglePlot != null)
                {
                    SinglePlot.Plot.Clear();
                    SinglePlot.Plot.YLabel("");
                    SinglePlot.Plot.XLabel("");
                }
            }
        }
    }
}
