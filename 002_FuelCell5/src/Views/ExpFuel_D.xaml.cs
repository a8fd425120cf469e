using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FuelCell5.ViewModels;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpFuel_D.xaml
    /// </summary>
    public partial class ExpFuel_D : Window
    {
        public ExpFuel_D()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The main gas names are taken once the window shows, so OK can tell whether they changed.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            (DataContext as ExpFuel_DVM)?.ContentRenderedCommand.Execute(null);
        }

        /// <summary>
        /// A changed selection or a left entry runs the command in the control's Tag with the
        /// parameter the control shows, so the flow settings are recalculated from it.
        /// </summary>
        private void RunTagCommand(object sender, RoutedEventArgs e)
        {
            if (sender is ContentControl c && c.Tag is ICommand cmd && cmd.CanExecute(c.Content))
                cmd.Execute(c.Content);
        }
    }
}
