using System;

namespace JalteMex.Utils
{
    /// <summary> Class for various functions operating on floats </summary>
    public static class MathUtils
    {
        /// <summary> Rounds to an arbitrary number of decimal places </summary>
        public static double Round(double aVal, int aDecimals)
        {
            // E.g. aVal 2.345, aDecimals 2: 234.5 rounds to 234 under banker's rounding, giving
            // 2.34.
            double sfak = Math.Pow(10f, aDecimals);
            return Math.Round(aVal * sfak) / sfak;
        }

        public static double Round(double aVal, double aStep)
        {
            // Rounds to the nearest multiple of aStep, e.g. 7.3 with step 0.5 gives 7.5; a step of
            // zero yields NaN or infinity.
            return Math.Round(aVal / aStep) * aStep;
        }

        public static double SetSigFigs(double d, int digits)
        {
            // Zero must be caught here because Log10(0) is negative infinity.
            if (d == 0)
                return 0;

            // Scale is the power of ten just above |d|, e.g. d 1234.5 gives 10000, so d/scale is
            // 0.12345; with 3 digits that becomes 0.123, and the result is 1230.
            decimal scale = (decimal)Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
            return (double)(scale * Math.Round((decimal)d / scale, digits));
        }

        /// <summary> Square </summary>
        public static double Sqr(double aVal)
        {
            return aVal * aVal;
        }

        public static double RadtoDeg(double rad)
        {
            //Radianer till grader
            //180 grader = pi radianer
            return 180 / Math.PI * rad;
        }

        public static double DegtoRad(double deg)
        {
            //Grader till radianer
            return Math.PI / 180 * deg;
        }

        public static double CalcRH(double gastemp, double celltemp)
        {
            //same as IN 5 066:2004 Värmeväxlare - Ekvationer för att beräkna ånghalt - utförande
            //gastemp is of Entering gas
            //celltemp is of Measured gas
            if (gastemp < -40 || gastemp > 200 || celltemp > 200)
                return 0;
            // Ratio of the two saturation values as a percentage; gastemp equal to celltemp gives
            // 100.
            return 100 * Cw(gastemp) / Cw(celltemp);
        }

        private static double Cw(double Temp)
        {
            //same as IN 5 066:2004 Värmeväxlare - Ekvationer för att beräkna ånghalt - utförande
            double[] x = { 1167.05214527670, //sk = 1
                               -724213.167032060, //sk = 2
                               -17.0738469400920, //sk = 3
                               12020.8247024700, //sk = 4
                               -3232555.0322333, //sk = 5
                               14.9151086135300, //sk = 6
                               -4823.26573615910, //sk = 7
                               405113.405420570, //sk = 8
                               -0.23855557567849, //sk = 9
                               650.175348447980 }; //sk = 10

            // At 200 or above the formula is skipped and 1 is returned.
            if (Temp < 200)
            {
                double tk = Temp + 273.15,
                       betake = tk + x[8] / (tk - x[9]),
                       A = Sqr(betake),
                       B = A + x[0] * betake + x[1],
                       C = x[2] * A + x[3] * betake + x[4],
                       D = x[5] * A + x[6] * betake + x[7];
                return Math.Pow(2 * D / (-C + Math.Sqrt(Sqr(C) - 4 * B * D)), 4) / 0.101325;
            }
            return 1;
        }

        /// <summary>
        /// checks if the value equals any of the given choices
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <param name="choices"></param>
        /// <returns></returns>
        public static bool IsAny<T>(this T value, params T[] choices) where T : Enum
        {
            // Returns false for an empty choice list.
            return Array.Exists(choices, selection => Equals(value, selection));
        }

        /// <summary>
        /// condition if bit 'aPos' in int 'aBinary' is set
        /// aBinary as binary pattern, 0x0100)
        /// aPos as binary position of the bit, 0 = 00001, 1 = 00010, 2 = 00100, ...
        /// </summary>
        /// <param name="aBinary"></param>
        /// <param name="aPos"></param>
        /// <returns></returns>
        public static bool IsBitSet(uint aBinary, int aPos)
        {
            // Shift binds tighter than &, so this tests bit aPos, e.g. 0b0100 with aPos 2 gives
            // true.
            return (aBinary >> aPos & 1) != 0;
        }

        /// <summary>
        /// condition if bit 'aPos' in Enum 'aBinary' is set
        /// aBinary as binary MaskE
        /// aPos as binary MaskE
        /// </summary>
        /// <param name="aBinary"></param>
        /// <param name="aPos"></param>
        /// <returns></returns>
        public static bool IsBitSet<T>(T aBinary, T aPos) where T : Enum
        {
            uint binary = Convert.ToUInt32(aBinary);
            int pos = Convert.ToInt32(aPos);
            return IsBitSet(binary, pos);
        }

        /// <summary>
        /// condition if bit 'aPos' in int 'aBinary' is set
        /// aBinary as decimal pattern eg 15)
        /// aPos as decimal MaskUI eg 1, 2, 4, 8, 16, 32, 64 or 128
        /// </summary>
        /// <param name="aBinary"></param>
        /// <param name="aPos"></param>
        /// <returns></returns>
        public static bool IsDecimalSet(uint aBinary, int aPos)
        {
            // aPos is a mask, not a position: 15 with aPos 4 is true, 16 with aPos 4 is false.
            return (aBinary & aPos) != 0;
        }

        /// <summary>
        /// condition if bit 'aPos' in Enum 'aBinary' is set
        /// aBinary as decimal MaskE eg 15
        /// aPos as decimal MaskE eg UInt32 1, 2, 4, 8, 16, 32, 64 or 128
        /// </summary>
        /// <param name="aBinary"></param>
        /// <param name="aPos"></param>
        /// <returns></returns>
        public static bool IsDecimalSet<T>(T aBinary, T aPos) where T : Enum
        {
            uint binary = Convert.ToUInt32(aBinary);
            int pos = Convert.ToInt32(aPos);
            return IsDecimalSet(binary, pos);
        }

        public static double[] VarToDouble(object vIn)
        {
            // Fixed size of 101: slot 0 is always 0 and at most 100 values are copied, the rest
            // stay 0.
            double[] vOut = new double[101];
            Array? arr = (Array)vIn; //arr from 1!!!

            if (arr == null)
                return vOut;

            // Reads from index 1 up to the length, so the source array must be 1-based; each
            // element must be a boxed double or the cast throws.
            for (int i = 1; i <= arr.GetLength(0) && i < vOut.Length; i++)
                vOut[i] = (double)arr.GetValue(i);

            return vOut;
        }

        /// <summary>
        /// checks if a value lays in the range [min, max]
        /// </summary>
        /// <param name="value"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns>true if (value >= min and value <= max)</returns>
        public static bool IsBetween(double value, double min, double max)
        {
            return value >= min && value <= max;
        }

        public static long UtcNowMS()
        {
            // 10000 ticks are one millisecond, so this gives milliseconds since 0001-01-01 UTC.
            return (DateTime.UtcNow.Ticks / 10000);
        }

        public static int RoundAway(double aVal)
        {
            // Halves go away from zero, e.g. 2.5 gives 3 and -2.5 gives -3, unlike the default
            // rounding used in Round.
            return (int)Math.Round(aVal, MidpointRounding.AwayFromZero);
        }

        public static string SecToHMS(double sec)
        {
            TimeSpan t = TimeSpan.FromSeconds(Math.Abs(sec));
            string ts = "";
            if(sec<0)
            {
                ts = "-";
            }

            // Days are folded into hours, e.g. -90061 seconds gives "-25:01:01".
            ts = ts + $"{t.Days * 24 + t.Hours:D}:{t.Minutes:D2}:{t.Seconds:D2}";
            return string.Format(ts);
        }
    }
}
