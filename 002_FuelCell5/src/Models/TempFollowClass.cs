/*
 * Stores one temperature-follow setting as address, follow mode, multiplier and offset, and
 * converts it to and from a single text line. ToString writes the four values separated by spaces
 * in invariant format, and FromString reads them back. Address 0 marks the setting as unused, so
 * ToString gives an empty string for it and a failed parse sets it.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FuelCell5.Models;

public class TempFollowClass
{
    public int Address;
    public eFollow Follow;
    public double Multiply = 1.0;
    public double Offset;

    /* -------------------------------------------------- */

    public void FromString(string str)
    {
        // An empty string leaves all fields unchanged.
        if (str.Length > 0)
        {
            // Splits on space, tab or the first character of the current culture's list separator,
            // into at most 9 parts, dropping empty ones.
            string[] parts = str.Trim().Split(_splitters, 9, StringSplitOptions.RemoveEmptyEntries);
            // "3 1 2.5 -0.4" gives Address 3, Follow 1, Multiply 2.5 and Offset -0.4. Too few
            // parts or a bad number throws, and the catch sets Address to 0; fields parsed before
            // the failure keep their new values.
            try
            {
                Address = int.Parse(parts[0], CultureInfo.InvariantCulture);
                Follow = (eFollow)int.Parse(parts[1], CultureInfo.InvariantCulture);
                Multiply = double.Parse(parts[2], CultureInfo.InvariantCulture);
                Offset = double.Parse(parts[3], CultureInfo.InvariantCulture);
            }
            catch
            {
                Address = 0;
            }
        }
    }

    /* -------------------------------------------------- */

    public override string ToString()
    {
        // An unused setting is written as empty text, which FromString then skips.
        if (Address == 0) return "";
        return Address.ToString() + " " + ((int)Follow).ToString() + " " + Multiply.ToString(CultureInfo.InvariantCulture) + " " + Offset.ToString(CultureInfo.InvariantCulture);
    }

    /* -------------------------------------------------- */

    static readonly char[] _splitters = [' ', '\t', CultureInfo.CurrentCulture.TextInfo.ListSeparator[0] ];
}
