/*
 * Turns raw readings of a load channel into scaled, filtered and queued measurement points.
 * LoadState.SetPoint scales a six-value raw reading into InstPoint through
 * DataPointCalc.CopyFromRead2. It may then overwrite InstPoint with a pstat or PS point, or run it
 * through the FilterPoint moving averages into AvgPoint. MeasureState.SavePoint then decides, by
 * schedule or by change in E or I, whether to queue a copy, and GetPoint hands queued copies out
 * one at a time. LoadShared links these objects, so its lc and ls must be set before any point is
 * scaled, averaged or saved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using JalteMex;

namespace ExeServer
{
    /// <summary>
    /// Holds the objects of one load; the constructor only creates the alarm and gas objects,
    /// handing them this instance, while lc, ls and lcomms are left for other code to assign.
    /// </summary>
    public class LoadShared
    {
        long _GlobalTimeMS = 0;
        private readonly object TimeMLock = new object();
        /// <summary>
        /// Reads and writes of a 64-bit long are not guaranteed atomic on every platform, so both
        /// go through the same lock to keep the value whole across threads.
        /// </summary>
        public long GlobalTimeMS {
            get
            {
                lock (TimeMLock)
                {
                    return _GlobalTimeMS;
                }
            }
            set {
                lock (TimeMLock)
                {
                    _GlobalTimeMS = value;
                }
                            } }
       
        public AlarmsClass la;
        public GasClass lg;
        public LoadConfig? lc;
        public LoadState ls;
        public LoadComms lcomms;

        public LoadShared()
        {
            la = new AlarmsClass(this);
            lg = new GasClass(this);
        }
    }

    public class Read2Point
    {
        public int I;
        public int E;
        public int ERef1;
        public int ERef2;
        public int EComp;
        public int ERef1Comp;
        /// <summary>
        /// Takes the first six elements in a fixed order; a buffer shorter than six throws
        /// IndexOutOfRangeException.
        /// </summary>
        public Read2Point(int[] ibuffer)
        {
            I = ibuffer[0];
            E = ibuffer[1];
            ERef1 = ibuffer[2];
            ERef2 = ibuffer[3];
            EComp = ibuffer[4];
            ERef1Comp = ibuffer[5];
        }
    }
    /// <summary>
    /// Moving average over the last AvgCount values, kept with a running sum so each Add costs the
    /// same regardless of window length.
    /// </summary>
    public class FilterPoint
    {
        List<double> Values = new List<double>();
        double sum = 0;
        int AvgCount = 10;
        static readonly int MaxCount = 500;

        double currentValue;
        public double CurrentValue()
        {
        return currentValue;
        }
        /// <summary>
        /// Clamps the length to 1..MaxCount and, on a real change, refills the window with the last
        /// output so the average carries on from it; e.g. currentValue 2.0 and count 5 give five
        /// 2.0 entries and sum 10.
        /// </summary>
        public void SetAvgCount(int count)
        {
            if (count < 1) count = 1;
            if (count > MaxCount) count = MaxCount;
            // An unchanged length keeps the existing history instead of flattening it.
            if (count == AvgCount) return;
            AvgCount = count;
            Values.Clear();
            for (int i = 0; i < AvgCount; ++i) Values.Add(currentValue);
            sum = currentValue * AvgCount;
        }
        /// <summary>
        /// Until the window is full the sum is divided by the entries present, so the first Add
        /// returns its own value; with AvgCount 2, adding 1, 3, 5 returns 1, 2, then (9 - 1) / 2 =
        /// 4.
        /// </summary>
        public double Add(double aValue)
        {
            Values.Add(aValue);
            sum += aValue;
            if (Values.Count > AvgCount)
            {
                sum -= Values[0];
                Values.RemoveAt(0);
            }
            currentValue = sum / Values.Count;
            return currentValue;
        }
    }
    public class DataPoint
    {
        public long TimeMS;
        public double I;
        public double E;
        public double EComp;
        public double ERef1;
        public double ERef1Comp;
        public double ERef2;

        public double CellTemp;
        public double AnodeTemp;
        public double CathodeTemp;
        public double AuxTemp;
        public double AnodeFlow;
        public double CathodeFlow;
        public double AnodePressure;
        public double CathodePressure;

        public DataPoint() 
        {
            TimeMS = 0;
            I = 0;
            E = 0;
            ERef1 = 0;
            ERef2 = 0;
            EComp = 0;
            ERef1Comp = 0;
            CellTemp = 0;
            AnodeTemp = 0;
            CathodeTemp = 0;
            AuxTemp = 0;
            AnodeFlow = 0;
            CathodeFlow = 0;
            AnodePressure = 0;
            CathodePressure = 0;
        }
        public DataPoint(DataPoint aPoint)
        {
            TimeMS = aPoint.TimeMS;
            I = aPoint.I;
            E = aPoint.E;
            ERef1 = aPoint.ERef1;
            ERef2 = aPoint.ERef2;
            EComp = aPoint.EComp;
            ERef1Comp = aPoint.ERef1Comp;
            CellTemp = aPoint.CellTemp;
            AnodeTemp = aPoint.AnodeTemp;
            CathodeTemp = aPoint.CathodeTemp;
            AuxTemp = aPoint.AuxTemp;
            AnodeFlow = aPoint.AnodeFlow;
            CathodeFlow = aPoint.CathodeFlow;
            AnodePressure = aPoint.AnodePressure;
            CathodePressure = aPoint.CathodePressure;
        }
        /// <summary>
        /// Lets callers write var (i, e) = point to take current and voltage together.
        /// </summary>
        public void Deconstruct(out double i, out double e)
        {
            i = I;
            e = E;
        }
    }
    public class DataPointCalc : DataPoint
    {
        LoadShared lShared;
        public FilterPoint filterI = new FilterPoint();
        public FilterPoint filterE = new FilterPoint();
        /// <summary>
        /// While FRA status is in this list AvgPoint leaves I, E, ERef1 and ERef2 at their last
        /// averaged values; the IR list also covers the sweep states and freezes EComp and
        /// ERef1Comp.
        /// </summary>
        public static readonly E_FRAStatus[] E_FRASuppressAll = [
                E_FRAStatus.WaitForHFR,
                E_FRAStatus.WaitForEnd,
                E_FRAStatus.MeasureHFR
            ];
        public static readonly E_FRAStatus[] E_FRASuppressIR = [
                E_FRAStatus.WaitForHFR,
                E_FRAStatus.WaitForEnd,
                E_FRAStatus.MeasureHFR,
                E_FRAStatus.MeasureSweep,
                E_FRAStatus.WaitForSweep
            ];
        FilterPoint filterEComp = new FilterPoint();
        FilterPoint filterERef1 = new FilterPoint();
        FilterPoint filterERef2 = new FilterPoint();
        FilterPoint filterERef1Comp = new FilterPoint();

        internal DataPointCalc(LoadShared ldsh)
        {
            lShared = ldsh;
        }
        /// <summary>
        /// Steps TimeMS by 10 on every call and converts each count with Bit16toV times that
        /// channel's scale factor; the current factor is picked from IRanges by ls.IRange.
        /// Temperatures, flows and pressures are left unchanged.
        /// </summary>
        public void CopyFromRead2(Read2Point rp)
        {
            TimeMS += 10;
            I = rp.I * RomScaling.Bit16toV * lShared.lc.Scaling.IRanges[(int)lShared.ls.IRange];
            E = rp.E * RomScaling.Bit16toV * lShared.lc.Scaling.E;
            ERef1 = rp.ERef1 * RomScaling.Bit16toV * lShared.lc.Scaling.ERef;
            ERef2 = rp.ERef2 * RomScaling.Bit16toV * lShared.lc.Scaling.ERef;
            EComp = rp.EComp * RomScaling.Bit16toV * lShared.lc.Scaling.EComp;
            ERef1Comp = rp.ERef1Comp * RomScaling.Bit16toV * lShared.lc.Scaling.ERefComp;
        }
        public void CopyFromDataPoint(DataPoint dp)
        {
            TimeMS = dp.TimeMS;
            I = dp.I;
            E = dp.E;
            ERef1 = dp.ERef1;
            ERef2 = dp.ERef2;
            EComp = dp.EComp;
            ERef1Comp = dp.ERef1Comp;
            CellTemp = dp.CellTemp;
            AnodeTemp = dp.AnodeTemp;
            CathodeTemp = dp.CathodeTemp;
            AuxTemp = dp.AuxTemp;
            AnodeFlow = dp.AnodeFlow;
            CathodeFlow = dp.CathodeFlow;
            AnodePressure = dp.AnodePressure;
            CathodePressure = dp.CathodePressure;
        }
        /// <summary>
        /// The window is ten times the requested count, so a count of 3 gives 30 samples;
        /// FilterPoint clamps the result, so 0 becomes 1 and any count above 50 becomes 500.
        /// </summary>
        public void SetAvgCount(int count)
        {
            int avg = count * 10;
            filterI.SetAvgCount(avg);
            filterE.SetAvgCount(avg);
            filterEComp.SetAvgCount(avg);
            filterERef1.SetAvgCount(avg);
            filterERef1Comp.SetAvgCount(avg);
            filterERef2.SetAvgCount(avg);
        }
        public void AvgPoint(DataPoint dp)
        {
            // FRA status is read once, so both tests see the same state for this sample.
            bool suppressAll = E_FRASuppressAll.Contains(lShared.ls.FRAStatus);
            bool suppressIR = E_FRASuppressIR.Contains(lShared.ls.FRAStatus);
            if (!suppressAll)
            {
                I = filterI.Add(dp.I);
                E = filterE.Add(dp.E);
                ERef1 = filterERef1.Add(dp.ERef1);
                ERef2 = filterERef2.Add(dp.ERef2);
            }
            if (!suppressIR)
            {
                EComp = filterEComp.Add(dp.EComp);
                ERef1Comp = filterERef1Comp.Add(dp.ERef1Comp);
            }
            // Time and the slow process values are copied straight through without averaging.
            TimeMS = dp.TimeMS;
            CellTemp = dp.CellTemp;
            AnodeTemp = dp.AnodeTemp;
            CathodeTemp = dp.CathodeTemp;
            AuxTemp = dp.AuxTemp;
            AnodeFlow = dp.AnodeFlow;
            CathodeFlow = dp.CathodeFlow;
            AnodePressure = dp.AnodePressure;
            CathodePressure = dp.CathodePressure;
        }
    }

    public class MeasureState
    {
        public bool UseDeltaE;
        public bool UseDeltaI;

        /// <summary>
        /// Defaults until SetRate: a save at least every 1000 ms and no sooner than 100 ms after a
        /// save by change.
        /// </summary>
        public long MaxIntervalMS = 1000;
        public long MinIntervalMS = 100;

        public double DeltaE = 0.1;
        public double DeltaI = 0.1;
        //Fast measurement
        public long NextFastTimeMS;
        //Slow measurement
        public long NextSlowTimeMS;

        ConcurrentQueue<DataPoint> Points = new ConcurrentQueue<DataPoint>();
        DataPoint lPoint = new DataPoint();
        DataPoint PrevMainPoint;
        int IQueueIndex = 0;
        LoadShared lShared;
        public MeasureState(LoadShared lh)
        {
            lShared = lh;
            IQueueIndex = 0;
            PrevMainPoint = new DataPoint();
        }
        /// <summary>
        /// Seconds become whole milliseconds by truncation, e.g. 0.25 gives 250 and 0.0005 gives 0.
        /// </summary>
        public void SetRate(double maxT, double minT, double deltaE, double deltaI, bool useDeltaE, bool useDeltaI)
        {
            MaxIntervalMS = (long)(maxT * 1000);
            MinIntervalMS = (long)(minT * 1000);
            DeltaE = deltaE;
            DeltaI = deltaI;
            UseDeltaE = useDeltaE;
            UseDeltaI = useDeltaI;
        }

        /// <summary>
        /// With requestIndex above zero and a non-empty queue the oldest point is dequeued and
        /// remembered; otherwise the last handed-out point is returned again, which starts as a
        /// zeroed DataPoint.
        /// </summary>
        public DataPoint GetPoint(int requestIndex)
        {
            int iqueueLocal;
            lock (this)
            {
                int j = IQueueIndex;
                iqueueLocal = Points.Count;
            }
            DataPoint dp;
            if (requestIndex > 0 && iqueueLocal > 0 && Points.TryDequeue(out dp)) lPoint = dp;

            return lPoint;
        }
        /// <summary>
        /// Counts enqueued points and wraps from 1000 to 1, so readers can compare values but not
        /// take it as a queue length.
        /// </summary>
        public int GetFakeQueueIndex()
        {
            lock (this)
            {
                return IQueueIndex;
            }
        }
        /// <summary>
        /// Saves on the slow schedule when the time reaches NextSlowTimeMS, and on a change of E
        /// or I by more than its delta once the time reaches NextFastTimeMS; each save moves the
        /// fast and slow marks on by MinIntervalMS and MaxIntervalMS. Example: slow 1000, min 100,
        /// max 1000 gives fast 1100 and slow 2000.
        /// </summary>
        public void SavePoint(DataPoint dp)
        {
            bool save = false;
            // Both schedule tests use the time of the point passed on the previous call, while the
            // delta tests compare the new point with that previous one.
            if (PrevMainPoint.TimeMS >= NextSlowTimeMS)
            {
                save = true;
                NextFastTimeMS = NextSlowTimeMS + MinIntervalMS;
                NextSlowTimeMS = NextSlowTimeMS + MaxIntervalMS;
            }
            else if (PrevMainPoint.TimeMS >= NextFastTimeMS && ((UseDeltaE && Math.Abs(dp.E - PrevMainPoint.E) > DeltaE)
                || (UseDeltaI && Math.Abs(dp.I - PrevMainPoint.I) > DeltaI)))
            {
                save = true;
                // The slow mark is taken from the fast mark before the fast mark moves; e.g. fast
                // 1100, min 100, max 1000 give slow 2100 and fast 1200.
                NextSlowTimeMS = NextFastTimeMS + MaxIntervalMS;
                NextFastTimeMS = NextFastTimeMS + MinIntervalMS;
            }
            lock (this)
            {
                // Replaced on every call whether saved or not, so deltas are measured against the
                // last sample rather than the last saved point.
                PrevMainPoint = new DataPoint(dp);
            }
            if (save)
            {
                MainWindowViewModel.DbgMsgIf($"SavePoint: {PrevMainPoint.TimeMS} {PrevMainPoint.I} {PrevMainPoint.E}");
                // Only the save that finds exactly 100 waiting points logs this warning.
                if (Points.Count == 100) MainWindowViewModel.LogWarningMessage(lShared.lc.LogName + "PointQueue.Count == 100");
                // Above 1000 waiting points the oldest one is dropped before the new one is added,
                // which keeps the queue near that size when no reader drains it.
                if (Points.Count > 1000)
                {
                    DataPoint dt;
                    Points.TryDequeue(out dt);
                    MainWindowViewModel.LogErrorMessage(lShared.lc.LogName + "PointQueue.Count > 1000");
                }
                // A copy is queued because the caller goes on changing the point it passed in,
                // which is AvgPoint.
                DataPoint NewPoint = new DataPoint(dp);
                lock (this)
                {
                    Points.Enqueue(NewPoint);
                    IQueueIndex++;
                    // Wraps the counter back to 1 once it passes 1000.
                    if (IQueueIndex > 1000) IQueueIndex = 1;
                }
            }
        }
    }

    public class LoadState
    {
        public bool ChangeLoadMode;
        public bool ChangeTMP;
        public bool ChangeControlValue;
        public bool ChangeLoadIRComp;

        public bool ClearAlarms;

        public bool IsLoadOn;

        public E_ControlMode ControlMode;
        public double ControlValue;
        public double ControlValueEComp;
        public double ControlLoadE;

        public double LastMeasureI;

        public double LastSetI;

        /// <summary>
        /// Default of one for area and stack count.
        /// </summary>
        public double CellSurfaceArea = 1;
        public int CellStackNo = 1;
        public bool LoadIRLock;

        public bool IsAttenOn;

        public bool PrevIsGasOn;
        public bool IsGasOn;
        public bool IsPressureOn;

        public E_IRange IRange;
        public E_ZMux ZMuxType;
        public E_GDualPurge GDualPurgeA;
        public E_GDualPurge GDualPurgeC;
        public E_GDrainTank GDrainTank;
        public E_GDrainMode GDrainMode;

        public bool IsPstatRelayOn;
        public bool IsPSRelayOn;
        public bool IsPSBoostOn;

        /// <summary>
        /// Client settings that no 890 command in this program carries; they are kept here.
        /// </summary>
        public bool IsLoadLocked;
        public int Bandwidth;
        public int Bits890;
        public bool IsStandby;
        public double StandbyI;
        /// <summary>
        /// Starts as an empty array, so readers need no null check.
        /// </summary>
        public double[] ArbList = [];
        public int ArbRepeat;

        DataPointCalc _InstPoint;
        public DataPointCalc InstPoint
        {
            get
            {
                return _InstPoint;
            }
            private set
            {
                _InstPoint = value;
            }
        }
        DataPointCalc _AvgPoint;
        public DataPointCalc AvgPoint
        {
            get
            {
                return _AvgPoint;
            }
            private set
            {
                _AvgPoint = value;
            }
        }
        public int Aux893AnodeValue;
        public int Aux893CathodeValue;
        public int Aux893HumidifierValue;
        public int Aux893PSRelayValue;
        public int Aux894AnodeValue;
        public int Aux894CathodeValue;
        public bool IsSweepEnabled;

        public bool IsFRALocked;
        public bool IsPstatLocked;
        public E_FRAStatus FRAStatus;
        public E_ControlMode FRAControlMode;
        public MeasureState MeasureState;
        public int RunZAtten;
        LoadShared lShared;

        /// <summary>
        /// Default cell limits until the client sends others.
        /// </summary>
        public JalteMex.S890.IMessages.MsgSetCellLimits CellLimits = new()
        {
            MinE = 0,
            ShutDownE = 0,
            MaxI = 1000,
            ShutDownI = 1000,
            MaxP = 1000,
            ShutDownP = 1000
        };

        public double LastIRDuration = -1;
        public JalteMex.S890.IMessages.MsgSet890eCurrentRange CurrentRange = new()
        {
            RangeIModeE = 0,
            RangeIModeI = 0,
            RangeIModeP = 0,
        };
        /// <summary>
        /// InstPoint, AvgPoint and MeasureState all share the same LoadShared, so they use the same
        /// config and state.
        /// </summary>
        public LoadState(LoadShared lh)
        {
            lShared = lh;
            InstPoint = new DataPointCalc(lShared);
            AvgPoint = new DataPointCalc(lShared);
            MeasureState = new MeasureState(lShared);

            ClearAlarms = false;
        }
        public DataPoint GetPoint(int requestIndex)
        {
            return MeasureState.GetPoint(requestIndex);
        }
        /// <summary>
        /// The filters refill with their own last outputs, then AvgPoint's fields take the
        /// instantaneous values, so the reported average jumps to the current reading.
        /// </summary>
        public void SetMeasRate(JalteMex.S890.IMessages.MsgSetMeasRate msg)
        {
            MeasureState.SetRate(msg.MaxT, msg.MinT, msg.DeltaE, msg.DeltaI, msg.UseDeltaE, msg.UseDeltaI);
            AvgPoint.SetAvgCount(msg.AvgNo);
            AvgPoint.CopyFromDataPoint(InstPoint);
        }
        public void SetPoint(Read2Point dp, PstatPoint? pp, PSPoint? psp)
        {
            // The raw reading is always scaled first, and any of the branches below may overwrite
            // it.
            InstPoint.CopyFromRead2(dp);
            ChangeLoadIRComp = false;
            // A pstat point replaces time, current and voltage, uses E as EComp, zeroes the
            // references, and is copied to AvgPoint without filtering.
            if (pp != null)
            {
                InstPoint.TimeMS = pp.TimeMS;
                InstPoint.I = pp.I;
                InstPoint.E = pp.E;
                InstPoint.EComp = pp.E;
                InstPoint.ERef1 = 0;
                InstPoint.ERef1Comp = 0;
                InstPoint.ERef2 = 0;
                AvgPoint.CopyFromDataPoint(InstPoint);
            }
            else if (psp != null) 
            {
                // A PS point is handled like a pstat point but keeps the time advanced by
                // CopyFromRead2.
                InstPoint.I = psp.I;
                InstPoint.E = psp.E;
                InstPoint.EComp = psp.E;
                InstPoint.ERef1 = 0;
                InstPoint.ERef1Comp = 0;
                InstPoint.ERef2 = 0;
                AvgPoint.CopyFromDataPoint(InstPoint);
            }
            else if (!IsPstatLocked)
            {
                // Negative measured current is stored as zero.
                LastMeasureI = InstPoint.I;
                if (LastMeasureI < 0) LastMeasureI = 0; //to avoid decrease of pressure  
                // In current mode the set current is the control value while the load is on,
                // otherwise 0.
                if (ControlMode == E_ControlMode.Current) LastSetI = IsLoadOn ? ControlValue : 0;
                else if (ControlMode != E_ControlMode.Impedance)
                {
                    // In other modes except impedance, a raw current below 10 counts with the PS
                    // relay off is taken as zero; otherwise the set current follows the
                    // measurement and VoltageIR mode flags IR compensation.
                    if (!IsPSRelayOn && dp.I < 10) { InstPoint.I = 0; LastMeasureI = 0; LastSetI = 0; }
                    else { LastSetI = LastMeasureI; ChangeLoadIRComp = ControlMode == E_ControlMode.VoltageIR; }

                }
                // Only this branch filters; when the pstat is locked and no external point is
                // given, AvgPoint keeps its previous values.
                AvgPoint.AvgPoint(InstPoint);
            }
            // Every call offers AvgPoint to the save schedule, whichever branch ran.
            MeasureState.SavePoint(AvgPoint);
        }
    }
}
