/*
 * Plots a time graph with two SignalXY series over the base class buffers: a blue line over
 * dataX/dataY and red dots over dataXd/dataYd. AddDataPoint and AddDataPointDot create each series
 * on first use and move its MaxRenderIndex to the newest buffer index. SlowTmr_tick moves the
 * LeftEdge/RightEdge window shared through gdvm and sets MinRenderIndex on every graph in
 * gdvm.AllData. In manual mode the window is refit around the red data, while in auto-scroll mode
 * it jumps to the frame that holds the newest red point. Changing the buffer source or the time
 * units resets the window and runs the tick at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using ScottPlot.Plottables;

namespace JalteMex.DialogLib.ViewModels;

public class GraphVsTime:BaseGraphData
{
    public SignalXY pltXY=null!;
    public SignalXY pltXYd = null!;
    private eTimeUnits _timeUnits;
    /// <summary>
    /// Minimum window width in x units, set per time unit by the switches below: 50 for seconds, 1
    /// for minutes, 0.01 for hours and 0.001 for days.
    /// </summary>
    private double _defaultSpaceForOneBar = 50;
    /// <summary>
    /// The x data-type code comes from the time units, and the initial x limits come from the
    /// window already held in gdvm.
    /// </summary>
    public GraphVsTime(eTimeUnits tu, Enum dataType, string dataLabel,E_GraphScaleMode scalex, E_GraphScaleMode scaley, E_GraphDataMode graphMode, GraphVsTime_DVM dvm, int cap, HistoryBuffer hb):base(TimeUnitsToDataType(tu), Convert.ToInt32(dataType), 198,scalex,scaley,dataLabel,graphMode, dvm, cap, hb)
    {
        _timeUnits = tu;

        //Set data limit span
        WP.Plot.Axes.SetLimitsX(gdvm.LeftEdge, gdvm.RightEdge);
        WP.Refresh();
    }

    /// <summary>
    /// Values not listed fall back to the seconds code, matching the default branches in
    /// AssignDataBufferSource and TimeUnitsChanged.
    /// </summary>
    private static int TimeUnitsToDataType(eTimeUnits tu)
    {
        switch (tu)
        {
            case eTimeUnits.Seconds:
                return 198;
            case eTimeUnits.Minutes:
                return 197;
            case eTimeUnits.Hours:
                return 196;
            case eTimeUnits.Days:
                return 195;
        }

        return 198;
    }

    protected override void SlowTmr_tick(object? sender, EventArgs e)
    {
        // The window math below indexes dataXd through pltXYd.MaxRenderIndex, so nothing runs
        // until a dot point and the red series exist.
        if (indexDot < 0) return;
        if (pltXYd == null) return;

        if (gdvm.GraphScrollMode == E_GraphScrollMode.Manual)
        {
            //check if we are about to capture more data...
            bool x = false;
            double spanX = gdvm.RightEdge-gdvm.LeftEdge;
            // Example: a window 20 wide with a minimum of 50 gives spanX 50, a margin of 5, and
            // forces a refit.
            if (spanX < _defaultSpaceForOneBar)
            {
                spanX = _defaultSpaceForOneBar;
                x = true;
            }
            double tenPercent = spanX / 10;


            // A refit is needed when the left edge is past the first dot, when the right edge is
            // behind the newest dot, or when more than a margin of empty space is left to the
            // right of it.
            if (gdvm.LeftEdge-tenPercent > dataXd[0]) x = true;
            if (gdvm.RightEdge < dataXd[pltXYd.MaxRenderIndex]) x = true;
            if (gdvm.RightEdge-tenPercent > dataXd[pltXYd.MaxRenderIndex]) x = true;

            if (x)
            {
                // Example: first dot at 3, newest at 120, margin 5: since 3-5 is negative the left
                // edge becomes 0, and the right edge becomes 125.
                gdvm.LeftEdge = dataXd[0];
                if(gdvm.LeftEdge - tenPercent < 0)
                    gdvm.LeftEdge = 0;
                gdvm.RightEdge = dataXd[pltXYd.MaxRenderIndex] + tenPercent;
                if (gdvm.RightEdge < _defaultSpaceForOneBar)
                    gdvm.RightEdge = _defaultSpaceForOneBar;

                if(gdvm.RightEdge <= gdvm.LeftEdge)
                    throw new Exception($"gdvm.RightEdge {gdvm.RightEdge} <=gdvm.LeftEdge {gdvm.LeftEdge}; spanX {spanX}");

                WP.Plot.Axes.SetLimits(gdvm.LeftEdge, gdvm.RightEdge);

                // After a refit every graph draws its full buffers; All with a predicate that is
                // always true only walks the sequence.
                foreach (var _ in gdvm.AllData)
                {
                    _.WP.Plot.GetPlottables<SignalXY>().All(x =>
                    {
                        x.MinRenderIndex = 0;
                        return true;
                    });//End of linq
                }
            }
        }
        else if (gdvm.GraphScrollMode == E_GraphScrollMode.AutoScroll)
        {
            bool x = false;
            // A reset snaps the view back to the first frame, from 0 to XAxisSpan.
            if (AutoScrollResetFlag)
            {
                AutoScrollResetFlag = false;
                gdvm.LeftEdge = 0;
                gdvm.RightEdge = gdvm.XAxisSpan!.Value;
                x = true;
            }

            // Any window whose width is not XAxisSpan, for example after a manual zoom, is
            // recomputed.
            if(gdvm.RightEdge - gdvm.LeftEdge != gdvm.XAxisSpan.Value) x = true;



            if (dataXd[pltXYd.MaxRenderIndex] > gdvm.RightEdge) x = true;


            if (x)
            {
                //Calc new left and right edge
                long calc = (long)(dataXd[pltXYd.MaxRenderIndex] / gdvm.XAxisSpan!.Value);
                //calc truncates, we need one less for a valid number of full plot frames
                if(calc>0) calc--;
                //move view up to the latest time 
                gdvm.LeftEdge = gdvm.XAxisSpan.Value * (calc);
                //set new time window
                if (gdvm.LeftEdge < 0) gdvm.LeftEdge = 0;
                gdvm.RightEdge = gdvm.LeftEdge+gdvm.XAxisSpan.Value;

                //scroll per adjustment
                double scroll = gdvm.XAxisSpan.Value/10;
                // In seconds a span below 100 gives a tenth below 10, so half the span is stepped
                // instead; a span of 1 steps by 0.5.
                if(_timeUnits == eTimeUnits.Seconds)
                    if (scroll < 10)
                        scroll = gdvm.XAxisSpan.Value / 2; //For smaller timespans like 1s

                while (dataXd[pltXYd.MaxRenderIndex] > gdvm.RightEdge)
                {
                    //while loop for case of first significant data plot beyond 1st time frame
                    gdvm.LeftEdge += scroll;
                    gdvm.RightEdge += scroll;
                }


                WP.Plot.Axes.SetLimits(gdvm.LeftEdge, gdvm.RightEdge);

                //We have to go back through the data after moving scroll and get the first indexes
                var di = Array.FindLastIndex(dataXd, pltXYd.MaxRenderIndex, p =>
                {
                    if (p <= gdvm.LeftEdge) return true;
                    else return false;
                });
                // di and ind are the last dot and line indexes at or left of LeftEdge, searched
                // backward from the newest rendered point; -1 means none and is clamped to 0
                // below.
                int ind = -1;
                if(index>0) 
                ind = Array.FindLastIndex(dataX, pltXY.MaxRenderIndex, p =>
                {
                    if (p <= gdvm.LeftEdge) return true;
                    else return false;
                });

                foreach (var _ in gdvm.AllData)
                {
                    _.WP.Plot.GetPlottables<SignalXY>().All(x =>
                    {
                        // Series are told apart by color, so blue lines on every graph get ind and
                        // red dots get di, both taken from this graph's buffers.
                        if (x.LineColor == Colors.Blue && index > 0)
                        {
                            x.MinRenderIndex = Math.Max(0, ind);
                        }
                        else if (x.LineColor == Colors.Red)
                        {
                            x.MinRenderIndex = Math.Max(0, di);
                        }
                        return true;
                    });//End of linq
                }

            }
        }


        //Scale Y for new data only when desired
        foreach (var _ in gdvm.AllData)
        {
            //For manual scroll mode the scaling is manipulated by the pan and zoom controls
            //while in autoscroll mode auto scale should be used
            if (gdvm.GraphScrollMode != E_GraphScrollMode.Manual)
                _.WP.Plot.Axes.AutoScaleY();
        }


        //Load new ram into view
        WP.Refresh();

    }

    /// <summary>
    /// The base call runs first so that the index used below already covers the new point.
    /// </summary>
    public override void AddDataPoint(double[] arr)
    {
        base.AddDataPoint(arr);

        
        if (pltXY == null)
        {
            //First time plot initialization
            pltXY = WP.Plot.Add.SignalXY(dataX, dataY);
            pltXY.MarkerSize = 0;
            pltXY.Color = Colors.Blue;
            pltXY.MinRenderIndex = 0;
        }
        
        // Keeps MinRenderIndex from exceeding MaxRenderIndex when index is below it.
        if(pltXY.MinRenderIndex>index) pltXY.MinRenderIndex = 0;
        pltXY.MaxRenderIndex = index;
    }

    public override void AddDataPointDot(double[] arr)
    {
        // Same pattern as AddDataPoint, for the red dot series on dataXd/dataYd and indexDot.
        base.AddDataPointDot(arr);
        
        if (pltXYd == null)
        {
            pltXYd = WP.Plot.Add.SignalXY(dataXd, dataYd);
            pltXYd.Color = Colors.Red;
            pltXYd.MarkerSize = 5;
            pltXYd.LineWidth = 0;
            pltXYd.MinRenderIndex = 0;
        }

        if(pltXYd.MinRenderIndex>indexDot) pltXYd.MinRenderIndex = 0;
        pltXYd.MaxRenderIndex = indexDot;
    }

    /// <summary>
    /// The old series are removed and rebuilt over the arrays now in place after the base call, and
    /// only for buffers that already hold a point.
    /// </summary>
    public override void AssignDataBufferSource(E_GraphDataMode mode)
    {
        base.AssignDataBufferSource(mode);


        if (pltXY != null)
        {
            WP.Plot.Remove(pltXY);
            pltXY = null!;
        }
        if (pltXYd != null)
        {
            WP.Plot.Remove(pltXYd);
            pltXYd = null!;
        }

        if (index >= 0)
        {
            pltXY = WP.Plot.Add.SignalXY(dataX, dataY);
            pltXY.MarkerSize = 0;
            pltXY.Color = Colors.Blue;
            pltXY.MinRenderIndex = 0;
            pltXY.MaxRenderIndex = index;
        }
        if (indexDot >= 0)
        {
            pltXYd = WP.Plot.Add.SignalXY(dataXd, dataYd);
            pltXYd.Color = Colors.Red;
            pltXYd.MarkerSize = 5;
            pltXYd.LineWidth = 0;
            pltXYd.MaxRenderIndex = indexDot;
        }

        // The minimum width follows dataTypeX with the same values as TimeUnitsChanged, and the
        // window then restarts at 0 with that width.
        switch (dataTypeX)
        {
            case 197:
                _defaultSpaceForOneBar = 1;
                break;
            case 196:
                _defaultSpaceForOneBar = 0.01;
                break;
            case 195:
                _defaultSpaceForOneBar = 0.001;
                break;
            default:
                _defaultSpaceForOneBar = 50;
                break;
        }
        gdvm.LeftEdge = 0;
        gdvm.RightEdge = _defaultSpaceForOneBar;
        // The tick ignores sender and args, so nulls are passed; it recomputes the window for the
        // new data at once.
        SlowTmr_tick(null, null);

    }

    /// <summary>
    /// Updates dataTypeX and the minimum width without rebuilding the series, then resets the
    /// window and reruns the tick.
    /// </summary>
    public void TimeUnitsChanged(eTimeUnits tu)
    {
        switch (tu)
        {
            case eTimeUnits.Minutes:
                dataTypeX = 197;
                _defaultSpaceForOneBar = 1;
                break;
            case eTimeUnits.Hours:
                dataTypeX = 196;
                _defaultSpaceForOneBar = 0.01;
                break;
            case eTimeUnits.Days:
                dataTypeX = 195;
                _defaultSpaceForOneBar = 0.001;
                break;
            default:
                dataTypeX = 198;
                _defaultSpaceForOneBar = 50;
                break;
        }
        gdvm.LeftEdge = 0;
        gdvm.RightEdge = _defaultSpaceForOneBar;
        SlowTmr_tick(null, null);
    }
}
