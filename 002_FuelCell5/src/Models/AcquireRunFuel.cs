/*
 * Holds the gas settings for one side of a run. AcquireRunState keeps one instance for Anode and
 * one for Cathode, and each starts from the defaults set here.
 */
namespace FuelCell5.Models
{
    public class AcquireRunFuel
    {
        public double      Min;
        public double      LoadMin;
        public double      LoadMult;
        public double      Ramp;
        public double      PumpMin;
        public double      PumpLoadMin;
        public double      PumpLoadMult;
        public double      Press;
        public double      PureFraction;
        public int         BitsFor894;
        public double      TempOn;
        public double      TempFOn;
        /// <summary>
        /// Wet, StoichMult, Correction, Multigas and TempMax are given explicit defaults; every
        /// other field starts at its type default of zero.
        /// </summary>
        public bool        Wet = true;
        public double      StoichMult = 1;
        public double      Correction = 1;
        public eAMGType    Multigas=eAMGType.AMG1;
        public double      BurpInterval;
        public double      BurpDuration;
        public double      TempMax = 998;


}   // AcquireRunFuel
}   // Namespace
