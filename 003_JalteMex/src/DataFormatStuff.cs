/*
 * DataPoint carries one timestamped set of values, indexed by data-type constants, together with
 * on/off and control states; FraDataPoint holds a set of plain numeric fields with copy and clear
 * helpers. DataPoint can sum other points with AvgFrom and write their mean into a target with
 * AvgTo. CalcTime derives graph and file elapsed times from its millisecond timestamp. CalcString
 * turns a value into display text, and the format type picks the number of decimals by magnitude.
 */
using System;

namespace JalteMex
{
    public class DataPoint
    {
        /// <summary>
        /// Absolute timestamp in milliseconds from which CalcTime derives the elapsed-time slots.
        /// </summary>
        public long TimeMS = 0;
        public E_OnOff LoadMode = E_OnOff.Off;
        public E_OnOff FuelMode = E_OnOff.Off;
        public E_OnOff PressMode = E_OnOff.Off;
        public E_ControlMode ControlMode = E_ControlMode.None;
        public Enum? AlarmSources, AlarmDigitals;

        /// <summary>
        /// Values indexed by data-type constants such as EDATATYPE_GraphSecond; the length is fixed
        /// at construction.
        /// </summary>
        public double[] DataArray;

        /// <summary>
        /// Number of points summed into DataArray by AvgFrom; AvgTo divides by it.
        /// </summary>
        private int avgSum = 0;

        /// <summary>
        /// Zeroes the values and the sum count so the point can start a new average; other fields
        /// keep their values.
        /// </summary>
        public void DataArrayClear()
        {
            for (int i = 0; i < DataArray.Length; i++) DataArray[i] = 0;
            avgSum = 0;
        }

        public string StepName = "";

        public DataPoint(int dtCount)
        {
            if (dtCount <= 0) throw new ArgumentException("DataPoint constructor requires a positive dtCount value", nameof(dtCount));

            DataArray = new double[dtCount];
            DataArrayClear();
            TimeMS = 0;
            LoadMode = E_OnOff.Off;
            FuelMode = E_OnOff.Off;
            PressMode = E_OnOff.Off;
            StepName = "";
        }

        /// <summary>
        /// Deep copy: CopyFrom fills a new array of the source's length, so the two points do not
        /// share values.
        /// </summary>
        public DataPoint(DataPoint aDP)
        {
            DataArray = new double[aDP.DataArray.Length];
            CopyFrom(aDP);
        }

        /// <summary>
        /// Copies values into the existing array, so the source array must be at least as long as
        /// this one or Array.Copy throws; the alarm Enum references are shared.
        /// </summary>
        public void CopyFrom(DataPoint aDP)
        {
            TimeMS = aDP.TimeMS;
            LoadMode = aDP.LoadMode;
            FuelMode = aDP.FuelMode;
            PressMode = aDP.PressMode;
            ControlMode = aDP.ControlMode;
            AlarmSources = aDP.AlarmSources;
            AlarmDigitals = aDP.AlarmDigitals;
            StepName = aDP.StepName;
            Array.Copy(aDP.DataArray, DataArray, DataArray.Length);
            avgSum = aDP.avgSum;
        }

        /// <summary>
        /// Adds each value of aDP into this point, so aDP needs at least as many values; summing
        /// 2.0, 4.0 and 6.0 leaves 12.0 with a count of 3.
        /// </summary>
        public void AvgFrom(DataPoint aDP)
        {
            for (int i = 0; i < DataArray.Length; i++)
                DataArray[i] += aDP.DataArray[i];
            avgSum++;
        }

        /// <summary>
        /// Writes the mean of the summed values into aDP's array, so 12.0 over a count of 3 writes
        /// 4.0; when nothing was summed, aDP is left unchanged.
        /// </summary>
        public void AvgTo(ref DataPoint aDP)
        {
            if (avgSum > 0)
            {
                for (int i = 0; i < DataArray.Length; i++)
                    aDP.DataArray[i] = DataArray[i] / avgSum;
            }
        }

        /// <summary>
        /// TimeMS 90000 with a graph start of 0 gives 90 s, 1.5 minutes, 0.025 hours and about
        /// 0.00104 days; the file-second slot is measured from the separate file start.
        /// </summary>
        public void CalcTime(long aFileStartMS, long aGraphStartMS)
        {
            double d;

            d = (TimeMS - aGraphStartMS) / 1000.0;
            DataArray[Constants.EDATATYPE_GraphSecond] = d;
            DataArray[Constants.EDATATYPE_GraphMinute] = d / 60.0;
            DataArray[Constants.EDATATYPE_GraphHour] = d / (60.0 * 60);
            DataArray[Constants.EDATATYPE_GraphDay] = d / (60.0 * 60 * 24);

            DataArray[Constants.EDATATYPE_FileSecond] = (TimeMS - aFileStartMS) / 1000.0;
        }

        /// <summary>
        /// Picks the digits from the magnitude of aD, and the current culture supplies the decimal
        /// separator. Under fmtI_3, 15.2 gives 15.200 and 150.5 gives 150.50; under fmtE, 12345
        /// gives 1.23e+4.
        /// </summary>
        public static string CalcString(double aD, E_DataFormat aFormatType)
        {
            double echeck = Math.Abs(aD);
            switch (aFormatType)
            {
                case E_DataFormat.fmtI_1:
                    return $"{aD:F1}";
                case E_DataFormat.fmtI_2:
                    if (echeck < 200) return $"{aD:F2}";
                    else return $"{aD:F1}";
                case E_DataFormat.fmtI_3:
                    if (echeck < 20) return $"{aD:F3}";
                    else if (echeck < 200) return $"{aD:F2}";
                    else return string.Format($"{aD:F1}");
                case E_DataFormat.fmtI_4:
                    if (echeck < 2) return $"{aD:F4}";
                    else if (echeck < 20) return $"{aD:F3}";
                    else if (echeck < 200) return $"{aD:F2}";
                    else return $"{aD:F1}";
                case E_DataFormat.fmtE:
                    if (echeck < 10) return $"{aD:F3}";
                    else if (echeck < 100) return $"{aD:F2}";
                    else if (echeck < 1000) return $"{aD:F1}";
                    else if (echeck < 10000) return $"{aD:F0}";
                    else return string.Format("{0:0.00e+0}", aD);
                case E_DataFormat.fmtE_NA:
                    // An exact zero counts as no value here and shows dashes.
                    if (echeck == 0) return "----";
                    if (echeck < 10) return $"{aD:F3}";
                    else if (echeck < 100) return $"{aD:F2}";
                    else if (echeck < 1000) return $"{aD:F1}";
                    else if (echeck < 10000) return $"{aD:F0}";
                    else return string.Format("{0:0.00e+0}", aD);
                case E_DataFormat.fmtStoic_NA:
                    // Here zero prints as 0, and values of 1000 or more show dashes.
                    if (echeck == 0) return "0";
                    if (echeck < 10) return $"{aD:F3}";
                    else if (echeck < 100) return $"{aD:F2}";
                    else if (echeck < 1000) return $"{aD:F1}";
                    else return "----";

                case E_DataFormat.fmtFlow_l:
                case E_DataFormat.fmtFlow_cc:
                    if (echeck == 0) return "0";
                    if (echeck < 1) return $"{aD:F4}";
                    else if (echeck < 10) return $"{aD:F3}";
                    else if (echeck < 100) return $"{aD:F2}";
                    else if (echeck < 1000) return $"{aD:F1}";
                    else if (echeck < 10000) return $"{aD:F0}";
                    else return string.Format("{0:0.00e+0}", aD);

                case E_DataFormat.fmtMeter:
                    if (echeck == 0) return "0";
                    if (echeck < 1) return $"{aD:F4}";
                    else if (echeck < 10) return $"{aD:F3}";
                    else if (echeck < 100) return $"{aD:F2}";
                    else if (echeck < 1000) return $"{aD:F1}";
                    else if (echeck < 10000) return $"{aD:F0}";
                    else return string.Format("{0:0.00e+0}", aD);

                // The cast drops the fraction toward zero, so 3.9 gives 3 and -2.7 gives -2.
                case E_DataFormat.fmtInt:
                    return ((int)aD).ToString();
                case E_DataFormat.fmtInt_NA:
                    // Zero and negative values show dashes.
                    int n = (int)aD;
                    if (n > 0) return ((int)aD).ToString();
                    return "----";

                case E_DataFormat.fmtWetDry:
                    if (aD == 0) return "0: Dry";
                    else return "1: Wet";

                case E_DataFormat.fmtOffOn:
                    if (aD == 0) return "0: Off";
                    else return "1: On";

                case E_DataFormat.fmtDateTime:
                    // Pads to five integer digits with four decimals, so 12.5 gives 00012.5000.
                    return string.Format($"{aD:00000.0000}");

                case E_DataFormat.fmtGeneral:
                default:
                    // Both ends switch to exponent form: 0.00005 gives 5.00E-05 and 12345 gives
                    // 1.2345E+04.
                    if (echeck == 0) return "0";
                    if (echeck < 0.0001) return string.Format("{0:0.00E+00}", aD);
                    else if (echeck < 0.01) return string.Format($"{aD:F6}");
                    else if (echeck < 0.1) return string.Format($"{aD:F5}");
                    else if (echeck < 1) return string.Format($"{aD:F4}");
                    else if (echeck < 10) return string.Format($"{aD:F3}");
                    else if (echeck < 100) return string.Format($"{aD:F2}");
                    else if (echeck < 1000) return string.Format($"{aD:F1}");
                    else if (echeck < 10000) return string.Format($"{aD:F0}");
                    else return string.Format("{0:0.0###E+00}", aD);
            }
        }

        /// <summary>
        /// aDataType indexes DataArray, so it must be within the array length.
        /// </summary>
        public string CalcString(int aDataType, E_DataFormat aFormatType)
        {
            return CalcString(DataArray[aDataType], aFormatType);
        }


    }

    public class FraDataPoint
    {
        public double Freq;
        public double Ampl;
        public double Pol;
        public double TimeS;
        public double Za, Zb;
        public double ZRef1a, ZRef1b;
        public double ZRef2a, ZRef2b;
        public double Mag;
        public double Angle;
        public int Error;
        public int Range;

        public FraDataPoint() { }

        /// <summary>
        /// Copies every field except TimeS, which keeps its default of 0.
        /// </summary>
        public FraDataPoint(FraDataPoint prev)
        {
            Freq = prev.Freq;
            Ampl = prev.Ampl;
            Pol = prev.Pol;
            Za = prev.Za;
            Zb = prev.Zb;
            ZRef1a = prev.ZRef1a; ZRef1b = prev.ZRef1b;
            ZRef2a = prev.ZRef2a; ZRef2b = prev.ZRef2b;
            Mag = prev.Mag;
            Angle = prev.Angle;
            Error = prev.Error;
            Range = prev.Range;
        }

        /// <summary>
        /// Zeroes every field except TimeS.
        /// </summary>
        public void Clear()
        {
            Freq = 0;
            Ampl = 0;
            Pol = 0;
            Za = 0;
            Zb = 0;
            ZRef1a = 0; ZRef1b = 0;
            ZRef2a = 0; ZRef2b = 0;
            Mag = 0;
            Angle = 0;
            Error = 0;
            Range = 0;
        }
    }
}
