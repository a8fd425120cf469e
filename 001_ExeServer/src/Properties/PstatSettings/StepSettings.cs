using ExeServer.Properties.PstatLogic;

namespace ExeServer.Properties.PstatSettings
{
    /// <summary>
    /// Mutable settings of the cell for one step; a class, so assigning it shares the object and
    /// only the copy constructor makes an independent one.
    /// </summary>
    class StepSettings
    {
        public E_PstatRangeI IRange;
        public Bandwidth Bandwidth;
        public bool UseMinI;
        public bool UseMaxI;
        public bool UseMinE;
        public bool UseMaxE;
        public double MinI;
        public double MaxI;
        public double MinE;
        public double MaxE;

        public StepSettings()
        {
        }

        /// <summary>
        /// Copies every field by value; a new field must be added here or copies will silently keep
        /// its default.
        /// </summary>
        public StepSettings(StepSettings prev)
        {
            this.IRange = prev.IRange;
            this.Bandwidth = prev.Bandwidth;
            this.UseMinI = prev.UseMinI;
            this.UseMaxI = prev.UseMaxI;
            this.UseMinE = prev.UseMinE;
            this.UseMaxE = prev.UseMaxE;
            this.MinI = prev.MinI;
            this.MaxI = prev.MaxI;
            this.MinE = prev.MinE;
            this.MaxE = prev.MaxE;
        }
    }

    /// <summary>
    /// Kind of a step in the list the 885 runs.
    /// </summary>
    enum StepType
    {
        OC,
        PStatic,
        PCycle,
        GStatic,
        GCycle,
        RepeatBegin,
        RepeatEnd
    }

    /// <summary>
    /// In the order of Pstat885's 'U','H','L' bandwidth table, and of the client's bandwidth values.
    /// </summary>
    enum Bandwidth
    {
        Unknown,
        High,
        Low
    }
}
