/*
 * Holds a snapshot of the software's state: the load, control, fuel, pressure and temperature
 * modes, the alarm settings, the potentiostat state and range, and experiment progress counters.
 * The class is marked Serializable. Every field is a value type or a string, so CopyFrom yields a
 * copy that later changes to the source do not affect.
 */
using JalteMex;
using FuelCell5.ViewModels;
using System;
using System.Windows;
using System.Windows.Threading;
using JalteMex.S890;

namespace FuelCell5.Models
{
    /// <summary>
    /// The software state
    /// </summary>
    [Serializable]
    public class DataStatus
    {
        /// <summary>
        /// Starts false and is only carried along by CopyFrom here.
        /// </summary>
        public bool IsInitialized = false;
        // load mode
        public E_OnOff LoadMode;
        //control
        public E_ControlMode ControlMode;
        //Fuel and air
        public E_OnOff FuelMode;
        public E_OnOff PressMode;
        public E_OnOff TempMode;
        //alarms
        public E_AlarmSources AlarmSources;
        public E_AlarmDigitals AlarmDigitals;
        public E_AlarmActions AlarmActions;
        public int AlarmAux892Channel = 0;
        public string AlarmAux892Name = "";
        //bits & pieces
        public double ControlValue;
        public double ControlLoadE;
        public int DI;
        public bool IsBackgroundMode = true;
        public ePstatState PstatState = ePstatState.Undefined;
        public ePstatAlarms PstatAlarms;
        public ePstatRangeI PstatIRange;
        /// <summary>
        /// Placeholder text shown until a real status is set.
        /// </summary>
        public string StatusMessage = "---";
        public int StatusPoints = 0;
        public long StatusTimeS = 0;

        public long StatusTotalDurationS = 0;
        public long StatusRemainingDurationS = 0;
        public int ExpBackPoints = 0;
        public long ExpBackTimeS = 0;
        /// <summary>
        /// Both start at -1 rather than 0 until a value is assigned.
        /// </summary>
        public int ExperimentsFlatIndex = -1;
        public int PstatStepNo = -1;
        public int OlePointNo = 0;
        public ePstatScanState PstatScanState = ePstatScanState.NotScanning;

        /// <summary>
        /// Copies every field one by one, overwriting this instance. A field added to the class
        /// must also be added here, or copies will keep its old value.
        /// </summary>
        public void CopyFrom(DataStatus aDS)
        {
            IsInitialized = aDS.IsInitialized;
            LoadMode = aDS.LoadMode;
            ControlMode = aDS.ControlMode;
            FuelMode = aDS.FuelMode;
            TempMode = aDS.TempMode;
            PressMode = aDS.PressMode;
            AlarmSources = aDS.AlarmSources;
            AlarmDigitals = aDS.AlarmDigitals;
            AlarmActions = aDS.AlarmActions;
            AlarmAux892Channel = aDS.AlarmAux892Channel;
            AlarmAux892Name = aDS.AlarmAux892Name;
            ControlValue = aDS.ControlValue;
            ControlLoadE = aDS.ControlLoadE;
            DI = aDS.DI;
            IsBackgroundMode = aDS.IsBackgroundMode;
            ExperimentsFlatIndex = aDS.ExperimentsFlatIndex;
            StatusMessage = aDS.StatusMessage;
            StatusPoints = aDS.StatusPoints;
            StatusTimeS = aDS.StatusTimeS;
            StatusTotalDurationS = aDS.StatusTotalDurationS;
            StatusRemainingDurationS = aDS.StatusRemainingDurationS;
            ExpBackPoints = aDS.ExpBackPoints;
            ExpBackTimeS = aDS.ExpBackTimeS;
            ExperimentsFlatIndex = aDS.ExperimentsFlatIndex;
            PstatState = aDS.PstatState;
            PstatAlarms = aDS.PstatAlarms;
            PstatIRange = aDS.PstatIRange;
            PstatStepNo = aDS.PstatStepNo;
            PstatScanState = aDS.PstatScanState;
            OlePointNo = aDS.OlePointNo;
        }
    }
}
