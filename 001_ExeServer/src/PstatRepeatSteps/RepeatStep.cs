using ExeServer.Properties.PstatLogic;

namespace ExeServer.PstatRepeatSteps
{
    /// <summary>
    /// Repeat step; unlike the other kinds it sets no Type, so the tag stays at the enum
    /// default unless assigned.
    /// </summary>
    class RepeatStep : Step
    {
        public int RepeatId;
        public int RepeatNo;
        public int RepeatCount;
    }
}
