using ExeServer.Properties.PstatLogic;
using ExeServer.Properties.PstatSettings;

namespace ExeServer.Properties.PstatStaticSteps
{
    /// <summary>
    /// Parameter step; the constructor fixes Type, so the type tag follows the class unless a
    /// caller overwrites it.
    /// </summary>
    class StaticStep : Step
    {
        public double Level;
        public int LevelType;
        public double Duration;
        public double Interval;
        public int UseMin;
        public int UseMax;
        public int UseDelta;
        public double Min;
        public double Max;
        public double Delta;
        public double DeltaT;
        public StaticStep()
        {
            // Same Type as the default CurrentStep in ExecutionState, so the default step
            // matches this kind.
            this.Type = StepType.OC;
        }
    }
}
