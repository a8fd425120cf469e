/*
 * Holds one input's settings for binding: a 1-based index plus a use flag, name, scale and offset,
 * each wrapped in a parameter object with a label and description; Str turns the index into a
 * label, e.g. Indx 3 gives "Follower 3".
 */
using JalteMex;
using JalteMex.Param;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FuelCell5.Models
{
    // Define an auxiliary class to be bound to the view
    public partial class DE : ObservableObject
    {
        [ObservableProperty]
        private int indx;

        [ObservableProperty]
        private ParamB useInput;

        [ObservableProperty]
        private ParamS name;

        [ObservableProperty]
        private ParamF scale;

        [ObservableProperty]
        private ParamF offset;

        public string Str { get => $"Follower {Indx}"; }

        public DE(int i, bool use, string nm, double sc, double os)
        {
            Indx = i;
            UseInput = new ParamB(use, "", "", $"Use Input {i}", "Use this input");
            Name = new ParamS(nm, "", "", "Name", "Name of input");
            // Scale and Offset both get the bounds -1000000 and 1000000, with ">=" and "<=" passed
            // alongside.
            Scale = new ParamF(sc, "", "", "Scale", "Signal is calculated as Input * Scale + Offset", -1000000, ">=", 1000000, "<=");
            Offset = new ParamF(os, "", "", "Offset", "Signal is calculated as Input * Scale + Offset", -1000000, ">=", 1000000, "<=");
        }
    }
}
