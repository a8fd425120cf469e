/*
 * Parses single text lines into ArbItem entries and holds per-step limit settings. ArbItem splits
 * one line into an eArb control code, its numeric values and any trailing comment text. It turns
 * blank, comment-only, unknown-code or non-numeric lines into eArb.Comment entries. GetDescription
 * writes an item back out as a tab-separated line. ArbItemZ holds one frequency point with current
 * amplitude bounds. TermItem groups min/max limits and eGoto actions for current, voltage, power,
 * ViR and three temperatures.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;


using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MvvmDialogs;
using MvvmDialogs.FrameworkDialogs.OpenFile;

using FuelCell5.Models;

namespace FuelCell5.ViewModels
{
    /// <summary>
    /// One frequency point with current amplitude minimum, maximum and percent values, stored as
    /// public fields.
    /// </summary>
    public class ArbItemZ
    {
        public double Freq;
        public double AmplMinI;
        public double AmplMaxI;
        public double AmplPercentI;
    }
    public class ArbItem
    {
        public eArb Arb { get; set; }
        /// <summary>
        /// ValArray[0] holds the control code itself and the later entries hold its parameters;
        /// comment lines get the single value -999.
        /// </summary>
        public double[]? ValArray;
        public List<ArbItemZ>? ZList;
        public string Comment { get; set; } = "";
        public string GetDescription()
        {
            // Comment items give a tab and then the comment. Other items give the integer code,
            // the eArb name, the remaining values and the comment, all tab-separated. For example,
            // ValArray {5, 0.5, 10} with comment "!hold" gives "5\t<name>\t0.5\t10\t!hold".
            string desc = "";
            if (Arb == eArb.Comment)
            {
                desc = desc + "\t" + this.Comment;
            }
            else
            {
                if (this.ValArray != null)
                {
                    desc += $"{(int)ValArray[0]}";
                    desc = desc + "\t" + ArbDict.Name(Arb);
                    for (int i = 1; i < ValArray.Length; i++)
                        desc += $"\t{ValArray[i]}";
                }
                else desc = desc + "\t" + ArbDict.Name(Arb);
                desc = desc + "\t" + this.Comment;
            }
            return desc;
        }
        public ArbItem(string aLine)
        {
            Comment = "";
            // A raw line starting with a tab or ';' is checked before trimming and kept whole as a
            // comment.
            if (aLine.StartsWith("\t") || aLine.StartsWith(";"))
            {
                Arb = eArb.Comment;
                Comment = aLine;
                ValArray = new double[] { -999 };
                return;
            }
            string line = aLine.Trim();
            int slashPos = line.IndexOf('/');
            int bangPos = line.IndexOf('!');
            int hashPos = line.IndexOf('#');
            int quotePos = line.IndexOf("'");
            int dquotePos = line.IndexOf('"');
            // The earliest of '/', '!', '#', ''' or '"' starts the trailing comment, and the
            // comment text keeps its marker character.
            int commentPos = slashPos;
            if (bangPos >= 0 && (bangPos < commentPos || commentPos < 0))
            {
                commentPos = bangPos;
            }
            if (hashPos >= 0 && (hashPos < commentPos || commentPos < 0))
            {
                commentPos = hashPos;
            }
            if (quotePos >= 0 && (quotePos < commentPos || commentPos < 0))
            {
                commentPos = quotePos;
            }
            if (dquotePos >= 0 && (dquotePos < commentPos || commentPos < 0))
            {
                commentPos = dquotePos;
            }
            if (commentPos >= 0)
            {
                this.Comment = line.Substring(commentPos, line.Length - commentPos);
                line = line.Substring(0, commentPos);
            }
            // When nothing comes before the comment marker, including an empty line, the item
            // becomes a comment.
            if (line.Length <= 0)
            {
                Arb = eArb.Comment;
                this.ValArray = new double[] { -999 };
                return;
            }
            // When tabs or semicolons separate fields, commas are treated as decimal commas, so
            // "5;0,5" becomes "5;0.5".
            if ((line.IndexOf("\t") > 0) || line.IndexOf(";") > 0) line = line.Replace(",", ".");
            string[] array = line.Trim().Split(separators, StringSplitOptions.RemoveEmptyEntries);
            this.ValArray = new double[array.Length];
            // The first token must be an integer defined in eArb. For example, "5 0.5 10 !hold"
            // gives Comment "!hold" and ValArray {5, 0.5, 10} when 5 is a defined code.
            if (int.TryParse(array[0], out int code))
            {
                if (Enum.IsDefined(typeof(eArb), code))
                {
                    this.Arb = (eArb)code;
                    for (int i = 0; i < array.Length; i++)
                    {
                        // Values are parsed with the invariant culture, and a token that fails to
                        // parse leaves 0 in its slot.
                        if (double.TryParse(array[i].Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double doubleVar))
                        {
                            this.ValArray[i] = doubleVar;
                        }
                    }
                }
                else
                {
                    // For an unknown code, the stripped line is put into the comment text and
                    // ValArray stays filled with zeros.
                    this.Arb = eArb.Comment;
                    this.Comment = "Unknown Control\t" + line + " " + this.Comment;
                    return;
                }
            }
            else
            {
                // When the first token is not an integer, the whole original line is appended
                // after any comment already split off.
                this.Arb = eArb.Comment;
                this.Comment += aLine;
                return;
            }
        }

        /// <summary>
        /// The fourth separator is the first character of the current culture's list separator,
        /// read once when the type is initialized.
        /// </summary>
        private static char[] separators = new char[] { ' ', ';', '\t', (System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator)[0] };
    }

    /// <summary>
    /// Termination limits for a step: each of current, voltage, power, ViR and cell, anode and
    /// cathode temperature has a minimum and a maximum, each paired with its own eGoto action.
    /// </summary>
    public class TermItem
    {
        /// <summary>
        /// -1 marks a limit as unset, and eGoto.Continue means crossing it triggers no jump.
        /// </summary>
        public double ILimitMin = -1, ILimitMax = -1;
        public eGoto ILimitMinType = eGoto.Continue, ILimitMaxType = eGoto.Continue;
        public double VLimitMin = -1, VLimitMax = -1;
        public eGoto VLimitMinType = eGoto.Continue, VLimitMaxType = eGoto.Continue;
        public double PLimitMin = -1, PLimitMax = -1;
        public eGoto PLimitMinType = eGoto.Continue, PLimitMaxType = eGoto.Continue;
        public double ViRLimitMin = -1, ViRLimitMax = -1;
        public eGoto ViRLimitMinType = eGoto.Continue, ViRLimitMaxType = eGoto.Continue;
        public double TempCellLimitMin = -1, TempCellLimitMax = -1;
        public eGoto TempCellLimitMinType = eGoto.Continue, TempCellLimitMaxType = eGoto.Continue;
        public double TempAnodeLimitMin = -1, TempAnodeLimitMax = -1;
        public eGoto TempAnodeLimitMinType = eGoto.Continue, TempAnodeLimitMaxType = eGoto.Continue;
        public double TempCathodeLimitMin = -1, TempCathodeLimitMax = -1;
        public eGoto TempCathodeLimitMinType = eGoto.Continue, TempCathodeLimitMaxType = eGoto.Continue;
    }


}
