using ExeServer.Properties.ManualResetEventSlimResourceSetType;

namespace ExeServer.Properties.ArrayListEnumeratorgetOriginalString
{
    /// <summary>
    /// Base of the step kinds; StepType tells which kind a step is, and State holds the cell
    /// settings for the step.
    /// </summary>
    class StepDefinition
    {
        public ThreadStartExceptionASCII StepType;
        public PstatState State;
    }
}
