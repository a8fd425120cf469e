using CommunityToolkit.Mvvm.ComponentModel;

namespace JalteMex
{
    public partial class ArbCtrlStep : ObservableObject
    {
        [ObservableProperty]
        private string? line;

        [ObservableProperty]
        private string? instruction;

        /// <summary>
        /// Empty step with blank line label and instruction.
        /// </summary>
        public ArbCtrlStep()
        {
            Line = "";
            this.instruction = "";
        }

        public ArbCtrlStep(int ln, string instr)
        {
            // The label is the number followed by a colon, e.g. 12 becomes "12:".
            Line = ln + ":";
            this.instruction = instr;
        }
    }
}
