using ExeServer.Properties.PstatSettings;

namespace ExeServer.Properties.PstatLogic
{
    /// <summary>
    /// Base of the step kinds; Type tells which kind a step is, and Settings holds the cell
    /// settings for the step.
    /// </summary>
    class Step
    {
        public StepType Type;
        public StepSettings Settings;
    }
}
