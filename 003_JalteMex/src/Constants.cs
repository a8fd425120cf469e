/*
 * Holds shared constants and enums for graph and data display. The constants are numeric codes for
 * graph data at day, hour, minute and second resolution, and for second-resolution file data. The
 * enums choose the data source, axis scaling, scrolling behaviour, graph kind, history buffer,
 * time unit and value format.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace JalteMex
{
    public static class Constants
    {
        public const int EDATATYPE_GraphDay = 195;
        public const int EDATATYPE_GraphHour = 196;
        public const int EDATATYPE_GraphMinute = 197;
        public const int EDATATYPE_GraphSecond = 198;
        public const int EDATATYPE_FileSecond = 199;
    }

    public enum E_GraphDataMode
    {
        BackData,
        ExpData,
        /// <summary>
        /// The saved (dot) points; the graph cursor then follows the dot series.
        /// </summary>
        Counted,
        /// <summary>
        /// Dot is an alias with the same underlying value as Counted, so the two names compare
        /// equal.
        /// </summary>
        Dot = Counted,
    }

    public enum E_GraphScaleMode
    {
        Linear,
        Log
    }


    public enum E_GraphScrollMode
    {
        AutoScale,
        AutoScroll,
        Manual,
        Fixed,
    }

    public enum E_GraphType
    {
        vsTime,
        XvsY,
    }

    public enum eHistoryBufferType
    {
        Back,
        BackDot,
        Exp,
        ExpDot,
    }

    public enum eTimeUnits
    {
        Seconds,
        Minutes,
        Hours,
        Days
    }

    public enum E_OnOff { Off, On }



    public enum E_DataFormat
    {
        fmtGeneral = 0,
        fmtMeter = 1,
        fmtFlow_l = 2,
        fmtFlow_cc = 3,
        /// <summary>
        /// The fmtI_ members start at 1000, well away from the small codes, so E_DataFormat values
        /// do not form one contiguous range.
        /// </summary>
        fmtI_1 = 1000,
        fmtI_2 = 1001,
        fmtI_3 = 1002,
        fmtI_4 = 1003,
        fmtE = 7,
        fmtInt = 8,
        fmtWetDry = 9,
        fmtOffOn = 10,
        fmtE_NA = 11,
        fmtStoic_NA=12,
        fmtInt_NA=13,
        fmtDateTime = 24
    }
}
