using ExeServer.Properties.ArrayListEnumeratorgetOriginalString;
using ExeServer.Properties.ManualResetEventSlimResourceSetType;

namespace ExeServer.Properties.QuerySourceCrossThreadDependencyNotification
{
    /// <summary>
    /// Parameter step; the constructor fixes StepType, so the type tag follows the class unless a
    /// caller overwrites it.
    /// </summary>
    class ParameterStepDefinition : StepDefinition
    {
        public double Value1;
        public int Count1;
        public double Value2;
        public double Value3;
        public int Count2;
        public int Count3;
        public int Count4;
        public double Value4;
        public double Value5;
        public double Value6;
        public double Value7;
        public ParameterStepDefinition()
        {
            // Same StepType as the default CurrentStep in ChannelContext, so the default step
            // matches this kind.
            this.StepType = ThreadStartExceptionASCII.FormatIsExplicitlyDereferenced;
        }
    }
}
