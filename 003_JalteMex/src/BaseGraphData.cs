/*
 * Keeps the X and Y values of one graph in fixed-size arrays of length capacity, each mirrored by
 * a list, as two series: a main one and a dot one. The constructor creates the WpfPlot, fills both
 * series from the history buffer through AssignDataBufferSource, and starts a one-second
 * dispatcher timer whose tick handler derived classes supply. Live samples then arrive through
 * AddDataPoint or AddDataPointDot. These clear everything when the graph-second time runs
 * backwards and drop the oldest tenth once a series is full. On a log axis each value is stored as
 * log10 of its magnitude, and the running minimum and maximum are tracked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;



namespace JalteMex
{
    public abstract class BaseGraphData
    {
        /// <summary>
        /// Plot-side buffers of length capacity; only slots 0..index (0..indexDot for the Xd/Yd
        /// pair) hold current points, and later slots may keep older values.
        /// </summary>
        public double[] dataX;
        public double[] dataXd;
        public double[] dataY;
        public double[] dataYd;

        /// <summary>
        /// The lists mirror the filled part of the arrays in order, so the oldest points can be
        /// dropped and the rest copied back to the start of the arrays.
        /// </summary>
        private List<double> listX = new List<double>();
        private List<double> listXd = new List<double>();
        private List<double> listY = new List<double>();
        private List<double> listYd = new List<double>();

        /// <summary>
        /// Index of the last written slot; -1 means the series is empty.
        /// </summary>
        public int index = -1;
        public int indexDot = -1;

        /// <summary>
        /// Graph-second time of the last added point in each series; a smaller incoming time
        /// triggers a full reset.
        /// </summary>
        private double lastTime = 0;
        private double lastTimeDot = 0;

        private readonly WpfPlot MyWP;
        public E_GraphDataMode graphDataMode;
        public int dataTypeX = 0;
        public int dataTypeY = 0;
        public int dataTypeT = 0;
        public E_GraphScaleMode dataScaleX = E_GraphScaleMode.Linear;
        public E_GraphScaleMode dataScaleY = E_GraphScaleMode.Linear;
        public HistoryBuffer historyBuffer = null;
        /// <summary>
        /// Running log10 range of the values seen on log axes; minValsNInit sets the minimum to
        /// Double.MaxValue and the maximum to Double.MinValue, so the first value sets both.
        /// </summary>
        protected double minXLogVal;
        protected double maxXLogVal;
        protected double minYLogVal;
        protected double maxYLogVal;
        public System.Windows.Threading.DispatcherTimer? slowTimer = null;
        public readonly BaseGraph gdvm;
        private readonly int capacity;
        public bool AutoScrollResetFlag = false;

        public WpfPlot WP
        {
            get { return MyWP; }
        }

        /// <summary>
        /// Value stored for a zero sample on a log axis, since log10 of 0 is undefined; it does not
        /// enter the tracked range.
        /// </summary>
        const double minLogVal = 1e-9;

        /// <summary>
        /// base constructor
        /// </summary>
        public BaseGraphData(int dtx, int dty, int dtt, E_GraphScaleMode scalex, E_GraphScaleMode scaley
                             , string dly, E_GraphDataMode gm, BaseGraph dvm, int cap, HistoryBuffer hb)
        {
            // The arrays, historyBuffer and the plot must all exist before AssignDataBufferSource
            // runs, because it reads the buffer, fills the arrays and refreshes the plot.
            capacity = cap;
            dataX = new double[capacity];
            dataXd = new double[capacity];
            dataY = new double[capacity];
            dataYd = new double[capacity];
            MyWP = new WpfPlot();
            dataTypeX = dtx;
            dataTypeY = dty;
            dataTypeT = dtt;
            dataScaleX = scalex;
            dataScaleY = scaley;
            historyBuffer = hb;
            minValsNInit();
            graphDataMode = gm;
            gdvm = dvm;

            AssignDataBufferSource(graphDataMode);

            // Each tick calls the abstract SlowTmr_tick, so every derived class decides what runs
            // once per second; RemoveSlowTickHandler undoes this hookup.
            slowTimer = new System.Windows.Threading.DispatcherTimer();
            slowTimer.Tick += SlowTmr_tick;
            slowTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000); // 1000ms
            slowTimer.Start();

            // A zero reference line that is left out of autoscaling, so it does not stretch the
            // axis limits.
            HorizontalLine hline = WP.Plot.Add.HorizontalLine(0, width: 1, color: Colors.DimGray);
            hline.EnableAutoscale = false;

            WP.Plot.Axes.AutoScale();
            // gdvm must be non-null here; a RightEdge of 0 is replaced by 100.
            if (gdvm.RightEdge == 0) gdvm.RightEdge = 100.0;
            WP.Plot.YLabel(dly);

        }


        /// <summary>
        /// Stops the timer and detaches the handler, so the timer no longer calls into this
        /// instance.
        /// </summary>
        public void RemoveSlowTickHandler()
        {
            slowTimer.Stop();
            slowTimer.Tick -= SlowTmr_tick;
        }

        // Virtual
        public virtual void ClearAllPoints()
        {
            // Empties both series and zeroes both last times, so the next point with any
            // non-negative time is accepted without another reset; the log range is left untouched
            // here.
            Array.Clear(dataX);
            Array.Clear(dataXd);
            Array.Clear(dataY);
            Array.Clear(dataYd);
            listX.Clear(); listXd.Clear(); listY.Clear(); listYd.Clear();
            index = -1;
            indexDot = -1;
            lastTime = 0;
            lastTimeDot = 0;
        }

        // Implemented in derived classes
        protected abstract void SlowTmr_tick(object? sender, EventArgs e);

        private void minValsNInit()
        {
            minXLogVal = Double.MaxValue;
            maxXLogVal = Double.MinValue;
            minYLogVal = Double.MaxValue;
            maxYLogVal = Double.MinValue;
        }

        /// <summary>
        /// Returns log10 of the magnitude, so 0.001 gives -3 and -100 gives 2, and widens the X
        /// range; zero returns minLogVal and leaves the range unchanged.
        /// </summary>
        private double XLogVal(double aVal)
        {
            double logVal;

            if (aVal == 0)
            {
                logVal = minLogVal;
            }
            else
            {
                logVal = Math.Log10(Math.Abs(aVal));

                if (logVal < minXLogVal)
                {
                    minXLogVal = logVal;
                }
                if (logVal > maxXLogVal) maxXLogVal = logVal;
            }

            return logVal;
        }

        /// <summary>
        /// Same rule as XLogVal, applied to the Y range.
        /// </summary>
        private double YLogVal(double aVal)
        {
            double logVal;

            if (aVal == 0)
            {
                logVal = minLogVal;
            }
            else
            {
                logVal = Math.Log10(Math.Abs(aVal));

                if (logVal < minYLogVal) minYLogVal = logVal;
                if (logVal > maxYLogVal) maxYLogVal = logVal;
            }

            return logVal;
        }

        public virtual void AddDataPoint(double[] arr)
        {
            // Time went backwards, for example a run restarting at 0 s. Rendering is paused until
            // any draw in progress ends, both series and the log range are cleared, and
            // AutoScrollResetFlag is raised.
            if (arr[Constants.EDATATYPE_GraphSecond] < lastTime)
            {
                WP.Plot.RenderManager.EnableRendering = false;
                while (WP.Plot.RenderManager.IsRendering) { }
                ClearAllPoints();
                minValsNInit();
                AutoScrollResetFlag = true;
                WP.Plot.RenderManager.EnableRendering = true;
            }

            // index now points to the slot for this sample; reaching capacity means the arrays are
            // full.
            index++;
            if (index >= capacity)
            {
                // Drops the oldest tenth and shifts the rest to the front: with capacity 1000, 100
                // are removed, 900 are copied back, and the new point lands in slot 900. Rendering
                // is paused so the plot does not draw while the arrays shift.
                int del = capacity / 10;
                listX.RemoveRange(0, del);
                listY.RemoveRange(0, del);
                WP.Plot.RenderManager.EnableRendering = false;
                while (WP.Plot.RenderManager.IsRendering) { }
                listX.ToArray().CopyTo(dataX, 0);
                listY.ToArray().CopyTo(dataY, 0);
                index = listX.Count;
                WP.Plot.RenderManager.EnableRendering = true;
            }

            // arr is indexed by data type, so it must be long enough to hold dataTypeX, dataTypeY
            // and the graph-second slot.
            double xVal = arr[dataTypeX];
            if (dataScaleX == E_GraphScaleMode.Log) xVal = XLogVal(xVal);
            double yVal = arr[dataTypeY];
            if (dataScaleY == E_GraphScaleMode.Log) yVal = YLogVal(yVal);
            lastTime = arr[Constants.EDATATYPE_GraphSecond];

            dataX[index] = xVal;
            dataY[index] = yVal;
            listX.Add(xVal);
            listY.Add(yVal);
        }

        /// <summary>
        /// Same steps as AddDataPoint, applied to the dot series with its own index and time; a
        /// backwards time here still clears both series through ClearAllPoints.
        /// </summary>
        public virtual void AddDataPointDot(double[] arr)
        {
            if (arr[Constants.EDATATYPE_GraphSecond] < lastTimeDot)
            {
                WP.Plot.RenderManager.EnableRendering = false;
                while (WP.Plot.RenderManager.IsRendering) { }
                ClearAllPoints();
                minValsNInit();
                AutoScrollResetFlag = true;
                WP.Plot.RenderManager.EnableRendering = true;
            }

            indexDot++;
            if (indexDot >= capacity)
            {
                int del = capacity / 10;
                listXd.RemoveRange(0, del);
                listYd.RemoveRange(0, del);
                WP.Plot.RenderManager.EnableRendering = false;
                while (WP.Plot.RenderManager.IsRendering) { }
                listXd.ToArray().CopyTo(dataXd, 0);
                listYd.ToArray().CopyTo(dataYd, 0);
                indexDot = listXd.Count;
                WP.Plot.RenderManager.EnableRendering = true;
            }

            double xVal = arr[dataTypeX];
            if (dataScaleX == E_GraphScaleMode.Log) xVal = XLogVal(xVal);
            double yVal = arr[dataTypeY];
            if (dataScaleY == E_GraphScaleMode.Log) yVal = YLogVal(yVal);
            lastTimeDot = arr[Constants.EDATATYPE_GraphSecond];

            dataXd[indexDot] = xVal;
            dataYd[indexDot] = yVal;
            listXd.Add(xVal);
            listYd.Add(yVal);
        }

        /// <summary>
        /// Rebuilds both series from the history buffer, keeping only the newest capacity points.
        /// ExpData mode reads the experiment histories, other modes the background ones; the dot
        /// series reads the matching dot history.
        /// </summary>
        public virtual void AssignDataBufferSource(E_GraphDataMode mode)
        {
            ClearAllPoints();
            minValsNInit();

            eHistoryBufferType hst = (mode == E_GraphDataMode.ExpData) ? eHistoryBufferType.Exp : eHistoryBufferType.Back;
            eHistoryBufferType hstd = (mode == E_GraphDataMode.ExpData) ? eHistoryBufferType.ExpDot : eHistoryBufferType.BackDot;

            double[] hxArr = historyBuffer.GetHistoricData(dataTypeX, hst);
            double[] hxArrd = historyBuffer.GetHistoricData(dataTypeX, hstd);
            double[] hyArr = historyBuffer.GetHistoricData(dataTypeY, hst);
            double[] hyArrd = historyBuffer.GetHistoricData(dataTypeY, hstd);
            double[] htArr = historyBuffer.GetHistoricData(dataTypeT, hst);
            // An empty history leaves the last time at 0.
            lastTime = htArr.LastOrDefault(0.0);
            double[] htArrd = historyBuffer.GetHistoricData(dataTypeT, hstd);
            lastTimeDot = htArrd.LastOrDefault(0.0);

            // Each history array is trimmed on its own to its newest capacity values; with 1500
            // stored and capacity 1000, the first 500 are skipped.
            int startIndex = 0;
            if (hxArr.Length >= capacity) startIndex = hxArr.Length - capacity;
            int startIndexd = 0;
            if (hxArrd.Length >= capacity) startIndexd = hxArrd.Length - capacity;
            int startIndexY = 0;
            if (hyArr.Length >= capacity) startIndexY = hyArr.Length - capacity;
            int startIndexYd = 0;
            if (hyArrd.Length >= capacity) startIndexYd = hyArrd.Length - capacity;

            // Log axes convert values here, which also rebuilds the log range cleared above.
            listX = hxArr.Skip(startIndex).ToList();
            for (int i = 0; i < listX.Count; i++)
                if (dataScaleX == E_GraphScaleMode.Log) listX[i] = XLogVal(listX[i]);
            listX.ToArray().CopyTo(dataX, 0);

            listXd = hxArrd.Skip(startIndexd).ToList();
            for (int i = 0; i < listXd.Count; i++)
                if (dataScaleX == E_GraphScaleMode.Log) listXd[i] = XLogVal(listXd[i]);
            listXd.ToArray().CopyTo(dataXd, 0);

            listY = hyArr.Skip(startIndexY).ToList();
            for (int i = 0; i < listY.Count; i++)
                if (dataScaleY == E_GraphScaleMode.Log) listY[i] = YLogVal(listY[i]);
            listY.ToArray().CopyTo(dataY, 0);

            listYd = hyArrd.Skip(startIndexYd).ToList();
            for (int i = 0; i < listYd.Count; i++)
                if (dataScaleY == E_GraphScaleMode.Log) listYd[i] = YLogVal(listYd[i]);
            listYd.ToArray().CopyTo(dataYd, 0);

            // A history without points leaves the index at -1, the empty state that AddDataPoint
            // steps up from.
            index = listX.Count - 1;
            indexDot = listXd.Count - 1;
            WP.Refresh();
        }
    }
}
