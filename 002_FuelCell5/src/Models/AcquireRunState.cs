/*
 * Gathers the mutable state of one acquisition run in public fields: the load handle, a field for
 * each experiment settings object, the latest readings, temperature setpoints, modes and limits,
 * per-side fuel settings, and live FRA points. The data files, lists, fuel objects and FRA points
 * are created with the object, so they are never null at the start. The load and experiment fields
 * start null.
 */
using System.Collections.Generic;
using FuelCell5.ViewModels;
using JalteMex;

namespace FuelCell5.Models
{
    public class AcquireRunState
    {
        public Load890 torvavo890;
        /// <summary>
        /// Stays false until a load is found, so torvavo890 may be null while this is false.
        /// </summary>
        public bool    torvavo890Available = false;

        public int     torvavo890Id = 0;

        public ExpBack_DVM ExpBack;
        public ExpCell_DVM ExpCell;
        public ExpFuel_DVM ExpFuel;
        public ExpFRA_DVM ExpFRA;
        public ExpPstatLimits_DVM   ExpPstatLimits;
        public ExpPSLimits_DVM      ExpPSLimits;
        public ExpAux892Limits_DVM  ExpAux892Limits;
        public ExpAuxPLC_DVM        ExpAuxPLC;
        public ExpPress_DVM ExpPress;

        public E_ControlMode ControlMode = E_ControlMode.None;
        public double SurfaceArea = 1.0; // experiment surface area
        /// <summary>
        /// Defaults to 1, and SurfaceArea defaults to 1.0, so a state built without setup values
        /// describes a single cell of unit area.
        /// </summary>
        public int    StackNumber = 1; // number of cells in stack
        public int    AlarmBeep = 1;
        public double OCP; // open circuit potential
        public double E;
        public double EiR;
        public double I;
        public double P;
        public double LoadE;
        public double RepeatNo;
        public bool   PSOn;
        public eRangeI RangeI;
        public eRangeI RangeIBackground;
        public DataFile DataFileExp = new DataFile();
        public DataFile DataFileBack = new DataFile();
        public List<Point> PointsUsed = new List<Point>();
        public double TempCellOn;
        public double TempCellOffset = 0;
        public double TempCellOffsetMax = 0;
        public double TempCellOffsetUse = 0;
        public double TempAuxOn;
        public double TempFCellOn;
        public double TempFAuxOn;
        public bool   TempAlarmLocked;
        public double TempCellOff;
        public double TempAnodeOff;
        public double TempCathodeOff;
        public double TempAuxOff;
        public double TempFCellOff;
        public double TempFAnodeOff;
        public double TempFCathodeOff;
        public double TempFAuxOff;
        /// <summary>
        /// The three maximum limits start at 998, the same default as AcquireRunFuel.TempMax.
        /// </summary>
        public double TempMaxCell = 998;
        public double TempMaxAux = 998;
        public double TempMaxDP = 998;
        public bool TempCellMode;
        public bool TempAnodeMode;
        public bool TempCathodeMode;
        public bool TempAuxMode;
        public bool TempFCellMode;
        public bool TempFAnodeMode;
        public bool TempFCathodeMode;
        public bool TempFAuxMode;
        public bool FRAOverloadV1, FRAOverloadV2;
        /// <summary>
        /// Anode and Cathode are separate AcquireRunFuel objects, so changing one side's settings
        /// does not touch the other.
        /// </summary>
        public AcquireRunFuel Anode = new AcquireRunFuel();
        public AcquireRunFuel Cathode = new AcquireRunFuel();
        public List<Aux892Class> Active892List = new List<Aux892Class>();
        /// <summary>
        /// Both start as new FraDataPoint objects rather than null, so readers can access them
        /// before any point is stored.
        /// </summary>
        public FraDataPoint FraLive  = new FraDataPoint();
        public FraDataPoint HfrLive  = new FraDataPoint();
        public bool PstatOn;
        public double ClampMin = 0.0;
        public double ClampFuel = 0.0;
        public  string StepName = "";
    }   // AcquireRunState
}   // Namespace
