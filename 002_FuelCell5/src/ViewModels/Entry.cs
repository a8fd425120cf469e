/*
 * Stores one double value that any caller can read or replace.
 */
using System.Windows.Controls;

namespace FuelCell5.ViewModels
{
    public class Entry
    {
        private double _value;
        /// <summary>
        /// Stores any double as given, including NaN, infinities and negatives.
        /// </summary>
        public double Value { get => _value; set => _value = value; }

        
    }
}
