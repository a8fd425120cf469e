using System.Windows;

namespace FuelCell5.Views;

/// <summary> Continue reminder dialog. </summary>
public partial class Reminder_D : Window {
    /// <summary>
    /// Loads the XAML layout; ContinueButton stays null until this runs.
    /// </summary>
    public Reminder_D () => InitializeComponent();
}
