/*
 * Validates a WPF data grid cell: empty text, non-numeric text, or a number outside -1e12 to 1e12
 * inclusive each fail with their own message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace FuelCell5.Validators
{
    public class DataGridValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {

            double res;
            string val = value.ToString()!;
            if (string.IsNullOrEmpty(val)) return new ValidationResult(false, "Cannot be empty");
            if (!double.TryParse(val, out res)) return new ValidationResult(false, "Must be numeric");
            // Bounds are inclusive, so 1e12 passes and 1.5e12 fails.
            if (res < -1e12 || res > 1e12) return new ValidationResult(false, "-1e12 <= X <= 1e12");

            return new ValidationResult(true, null);
        }
    }
}
