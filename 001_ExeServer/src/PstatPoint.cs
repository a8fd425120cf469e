using JalteMex.S890;

namespace ExeServer
{
    public class PstatPoint
    {
        public E_ConnectState ConnectState;

        public E_CellState CellState;
        public bool IsRunning;
        public bool OverloadState;
        public E_AlarmSources AlarmSources;
        public bool TermState;
        public int StepNo;
        public E_PstatRangeI IRange;
        public E_PstatScanState ScanState;
        public long TimeMS;
        public double E;
        public double I;

        public PstatPoint()
        {
        }

        /// <summary>
        /// Copies each of the twelve fields in turn, so a field added later must also be copied
        /// here or copies will keep its default; passing null throws on the first read.
        /// </summary>
        public PstatPoint(PstatPoint prev)
        {
            this.ConnectState = prev.ConnectState;
            this.CellState = prev.CellState;
            this.IsRunning = prev.IsRunning;
            this.OverloadState = prev.OverloadState;
            this.AlarmSources = prev.AlarmSources;
            this.TermState = prev.TermState;
            this.StepNo = prev.StepNo;
            this.IRange = prev.IRange;
            this.ScanState = prev.ScanState;
            this.TimeMS = prev.TimeMS;
            this.E = prev.E;
            this.I = prev.I;
        }
    }
}
