namespace ExeServer
{
    /// <summary>
    /// One E/I read together with scan, cell state and alarm flags; when IsValid is false the other
    /// fields should not be used.
    /// </summary>
    public class ReadEIValues
    {
        public double E;
        public double I;
        public long BufferCount;

        public E_PstatScanState ScanState;


        public E_CellState CellState;
        public E_CellMode CellMode;
        public bool AlarmOverload;
        public bool AlarmMinE;
        public bool AlarmMaxE;
        public bool AlarmMinI;
        public bool AlarmMaxI;
        public bool AlarmHost;
        public bool IsValid;
    }
}
