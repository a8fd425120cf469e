using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FuelCell5.ViewModels
{
    /// <summary>
    /// Walks the visual tree depth first and stops at the first binding error found.
    /// </summary>
    public static class Validator
    {
        public static bool IsValid(DependencyObject parent)
        {
            // Validate all the bindings on the parent
            if (Validation.GetHasError(parent)) return false;
         // Validate all the bindings on the children
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            // Only visual children are visited, so elements outside the visual tree are not
            // checked.
            for (var i = 0; i != childrenCount; i++) if (!IsValid(VisualTreeHelper.GetChild(parent, i))) return false;
            return true;
        }//eof
    }//eoc
}//eons
