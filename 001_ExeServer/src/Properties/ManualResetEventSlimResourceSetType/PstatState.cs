using ExeServer.Properties.ArrayListEnumeratorgetOriginalString;

namespace ExeServer.Properties.ManualResetEventSlimResourceSetType
{
    /// <summary>
    /// Mutable settings of the cell for one step; a class, so assigning it shares the object and
    /// only the copy constructor makes an independent one.
    /// </summary>
    class PstatState
    {
        public E_PstatRangeI IRange;
        public WriteDataCMSASSEMBLYREFERENCEDEPENDENTASSEMBLYFLAG Mode;
        public bool Flag1;
        public bool Flag2;
        public bool Flag3;
        public bool Flag4;
        public double Value1;
        public double Value2;
        public double Value3;
        public double Value4;

        public PstatState()
        {
        }

        /// <summary>
        /// Copies every field by value; a new field must be added here or copies will silently keep
        /// its default.
        /// </summary>
        public PstatState(PstatState prev)
        {
            this.IRange = prev.IRange;
            this.Mode = prev.Mode;
            this.Flag1 = prev.Flag1;
            this.Flag2 = prev.Flag2;
            this.Flag3 = prev.Flag3;
            this.Flag4 = prev.Flag4;
            this.Value1 = prev.Value1;
            this.Value2 = prev.Value2;
            this.Value3 = prev.Value3;
            this.Value4 = prev.Value4;
        }
    }

}
