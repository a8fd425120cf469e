/*
 * Keeps sixteen temperature followers and converts them to and from one text line per follower in
 * the TempFollow section. Each follower has an address, a source to follow, a multiplier, an
 * offset and a decimal count. The keys are the follower numbers 1 to 16, and each line holds those
 * five values separated by spaces.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Windows.Themes;
using JalteMex;
using JalteMex.Param;

namespace FuelCell5.Models
{
    public partial class TF : ObservableObject
    {
        [ObservableProperty] private int indx;
        [ObservableProperty] private ParamI address;
        [ObservableProperty] private ParamC follow;
        [ObservableProperty] private ParamF followA;
        [ObservableProperty] private ParamF followB;
        [ObservableProperty] private ParamI followDecimal;

        /// <summary>
        /// Display label, e.g. "Follower 3" for Indx 3.
        /// </summary>
        public string Str => $"Follower {Indx}";

        public TF(int i, int addr, eFollow foll, double fa, double fb, int fd)
        {
            Indx = i;
            Address = new ParamI(addr, "", "", "Address", "", 0, ">=", 99, "<=");

            Follow = new ParamC(foll, "", "", "Follow", "", new string[] { "Cell", "Anode", "Cathode", "Aux" },
                                                                    new Enum[] { eFollow.Cell, eFollow.Anode, eFollow.Cathode, eFollow.Aux });

            // FollowA must lie in 0 to 100 inclusive, FollowB strictly between -500 and 500, and
            // FollowDecimal in 0 to 3.
            FollowA = new ParamF(fa, "", "", "x", "", 0, ">=", 100, "<=");
            FollowB = new ParamF(fb, "", "", "+", "", -500, ">", 500, "<");
            FollowDecimal = new ParamI(fd, "", "", "", "", 0, ">=", 3, "<=");

        }


    }

    public partial class TempFollowHelper : ObservableValidator
    {
        public ObservableCollection<TF> TFollowers { get; set; } = new ObservableCollection<TF>();

        public TempFollowHelper()
        {
            for (int i = 0; i < 16; i++) TFollowers.Add(new TF(i + 1, 0, eFollow.Cell, 1, 0, 0));
        }


        public void GetIni(TORVAVOConfig aIni)
        {
            // Fields may be separated by a space, a tab or the first character of the current
            // culture's list separator. Empty entries are dropped so that repeated separators do
            // not shift the fields.
            char[] csvSeperater = new char[] { ' ', '\t', System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator[0] };

            foreach (TF TF in TFollowers)
            {
                string s = "";
                s = aIni.Read(s, "TempFollow", TF.Indx.ToString());
                if (s != "")
                {
                    string[] ss = s.Trim().Split(csvSeperater, StringSplitOptions.RemoveEmptyEntries);
                    // A first field of "0" leaves the follower at its defaults. For "3 1 1.5 -2 1"
                    // the address becomes 3, Follow becomes (eFollow)1, A 1.5, B -2 and decimals
                    // 1. A four-field line keeps the existing decimal count.
                    if (ss[0] != "0")
                    {
                        TF.Address.Value = int.Parse(ss[0]);
                        TF.Follow.Value = (eFollow)(int.Parse(ss[1]));
                        TF.FollowA.Value = double.Parse(ss[2], CultureInfo.InvariantCulture);
                        TF.FollowB.Value = double.Parse(ss[3], CultureInfo.InvariantCulture);
                        if (ss.Length > 4) TF.FollowDecimal.Value = int.Parse(ss[4], CultureInfo.InvariantCulture);
                    }
                }
            }

        }
        public void SetIni(TORVAVOConfig aIni)
        {
            foreach (TF TF in TFollowers)
            {
                // Converts the enum to its underlying integer so the line holds a number that
                // GetIni's int.Parse can read back. The invariant formatting keeps a point as the
                // decimal separator, which matches the invariant parsing on load.
                object o = Convert.ChangeType(TF.Follow.Value, TF.Follow.Value.GetTypeCode());
                string s = FormattableString.Invariant($"{TF.Address.Value} {o} {TF.FollowA.Value} {TF.FollowB.Value} {TF.FollowDecimal.Value}");
                aIni.Write(s, "TempFollow", TF.Indx.ToString());
            }
        }

    }
}
