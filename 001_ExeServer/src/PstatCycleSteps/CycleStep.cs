using ExeServer.Properties.PstatLogic;
using ExeServer.Properties.PstatSettings;

namespace ExeServer.PstatCycleSteps
{
    /// <summary>
    /// Scan step; the constructor sets its own Type, and ScanState carries the scan state that
    /// goes with the step.
    /// </summary>
    class CycleStep : Step
    {
        public double Value1;
        public double Value2;
        public double Value3;
        public double Value4;
        public int Type1;
        public int Type2;
        public int Type3;
        public int Type4;
        public int VertexCount;
        public int CycleNo;
        public int ScanType;
        public double ScanRate;
        public double StepTime;
        public int DataType;
        public double Rate1;
        public double Rate2;
        public int TermType;
        public double TermPol1;
        public double TermPol2;
        public E_PstatScanState ScanState;
        public CycleStep()
        {
            // Callers can tell a cycle step from a static step by this tag.
            this.Type = StepType.PCycle;
        }
    }
}
