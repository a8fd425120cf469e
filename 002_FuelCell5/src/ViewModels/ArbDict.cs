
/*
 * Maps eArb values to fixed display labels through a static lookup table. The static constructor
 * fills the table once, before the first use of Name, and Name only reads it; the class keeps no
 * per-instance state.
 */
using System.Collections.Generic;

namespace FuelCell5.ViewModels {
    public class ArbDict
    {
        /// <summary>
        /// Written only in the static constructor and only read afterwards, so the set of labels
        /// stays fixed for the life of the process.
        /// </summary>
        private static Dictionary<eArb, string> arbNames;
        /// <summary>
        /// Returns the label stored for the key. A value with no entry, such as an integer cast to
        /// eArb that is not listed below, makes the indexer throw KeyNotFoundException rather than
        /// return null. Example: Name(eArb.SetCViR) returns "Set CV iR Corrected".
        /// </summary>
        public static string Name(eArb aArb) => ArbDict.arbNames[aArb];

        /// <summary>
        /// Runs once, before any static member is first used. Each key may be added only once:
        /// Dictionary.Add throws ArgumentException on a duplicate, which would surface as
        /// TypeInitializationException and make every later call to Name fail.
        /// </summary>
        static ArbDict()
        {
            ArbDict.arbNames = new Dictionary<eArb, string>();
            // Labels are free text and may differ from member names: SetCCcm2 shows as "Set CC
            // Density" and SetCVavg as "Set CV Average", so eArb.ToString() would give different
            // text.
            ArbDict.arbNames.Add(eArb.Pause, "Pause");
            ArbDict.arbNames.Add(eArb.TakePoint, "Take Point");
            ArbDict.arbNames.Add(eArb.SetCC, "Set CC");
            ArbDict.arbNames.Add(eArb.SetCV, "Set CV");
            ArbDict.arbNames.Add(eArb.SetCP, "Set CP");
            ArbDict.arbNames.Add(eArb.SetCViR, "Set CV iR Corrected");
            ArbDict.arbNames.Add(eArb.SetLoadE, "Set Load E");
            ArbDict.arbNames.Add(eArb.SetCCcm2, "Set CC Density");
            ArbDict.arbNames.Add(eArb.SetCVavg, "Set CV Average");
            ArbDict.arbNames.Add(eArb.SetCPcm2, "Set CP Density");
            ArbDict.arbNames.Add(eArb.SetCViRavg, "Set CViR Average");
            ArbDict.arbNames.Add(eArb.SetTemps, "Set Temperatures");
            ArbDict.arbNames.Add(eArb.SetFlows, "Set Flows");
            ArbDict.arbNames.Add(eArb.SetMixAnode, "Set Mixing Anode");
            ArbDict.arbNames.Add(eArb.SetMixCathode, "Set Mixing Cathode");
            ArbDict.arbNames.Add(eArb.SetBurp, "Set Burp");
            ArbDict.arbNames.Add(eArb.SetWetDry, "Set Wet/Dry");
            ArbDict.arbNames.Add(eArb.SetPressure, "Set Pressure");
            ArbDict.arbNames.Add(eArb.SetDigitalOut, "Set Digital Out");
            ArbDict.arbNames.Add(eArb.SetAuxPLC, "Set Aux PLC");
            // Each Apply entry has a single label for both starting and stopping, because Name
            // takes only the enum value and has no on/off input to choose between them.
            ArbDict.arbNames.Add(eArb.ApplyTemp, "Apply/Stop Temp");
            ArbDict.arbNames.Add(eArb.ApplyFlow, "Apply/Stop Flow");
            ArbDict.arbNames.Add(eArb.ApplyLoad, "Apply/Stop Load");
            ArbDict.arbNames.Add(eArb.ApplyPressure, "Apply/Stop Pressure");
            ArbDict.arbNames.Add(eArb.MeasureZ, "Measure Impedance");
            ArbDict.arbNames.Add(eArb.LockZ, "Lock Impedance");
            ArbDict.arbNames.Add(eArb.SetRangeI, "Set Range I");
            ArbDict.arbNames.Add(eArb.SetAMG, "Set AMG");
            ArbDict.arbNames.Add(eArb.SetDrainFill, "Set Drain/Fill");
            ArbDict.arbNames.Add(eArb.SetAux897, "Set Aux 897");
            ArbDict.arbNames.Add(eArb.SetControlLoopI, "Set Control Loop I");
            ArbDict.arbNames.Add(eArb.SetControlLoopV, "Set Control Loop V");
            ArbDict.arbNames.Add(eArb.SetControlLoopP, "Set Control Loop P");
            ArbDict.arbNames.Add(eArb.TermIMin, "Term I Min");
            ArbDict.arbNames.Add(eArb.TermIMax, "Term I Max");
            ArbDict.arbNames.Add(eArb.TermVMin, "Term V Min");
            ArbDict.arbNames.Add(eArb.TermVMax, "Term V Max");
            ArbDict.arbNames.Add(eArb.TermPMin, "Term P Min");
            ArbDict.arbNames.Add(eArb.TermPMax, "Term P Max");
            ArbDict.arbNames.Add(eArb.TermViRMin, "Term ViR Min");
            ArbDict.arbNames.Add(eArb.TermViRMax, "Term ViR Max");
            ArbDict.arbNames.Add(eArb.TermTempCellMin, "Term Temp Cell Min");
            ArbDict.arbNames.Add(eArb.TermTempCellMax, "Term Temp Cell Max");
            ArbDict.arbNames.Add(eArb.TermTempAnodeMin, "Term Temp Anode Min");
            ArbDict.arbNames.Add(eArb.TermTempAnodeMax, "Term Temp Anode Max");
            ArbDict.arbNames.Add(eArb.TermTempCathodeMin, "Term Temp Cathode Min");
            ArbDict.arbNames.Add(eArb.TermTempCathodeMax, "Term Temp Cathode Max");
            ArbDict.arbNames.Add(eArb.Comment, "Comment");
            // These labels are plain strings like the rest; Name only returns them and raises no
            // exception of its own.
            ArbDict.arbNames.Add(eArb.ArbControlForcedAcquireException, "Test -1234 Acquire Thread Exception");
            ArbDict.arbNames.Add(eArb.ArbControlForcedComException, "Test -1235 Com Thread Exception");

        }
    }
}
