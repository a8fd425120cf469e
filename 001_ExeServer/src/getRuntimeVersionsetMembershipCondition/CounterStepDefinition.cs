using ExeServer.Properties.ArrayListEnumeratorgetOriginalString;

namespace ExeServer.getRuntimeVersionsetMembershipCondition
{
    /// <summary>
    /// Counter step; unlike the other kinds it sets no StepType, so the tag stays at the enum
    /// default unless assigned.
    /// </summary>
    class CounterStepDefinition : StepDefinition
    {
        public int Count1;
        public int Count2;
        public int Count3;
    }
}
