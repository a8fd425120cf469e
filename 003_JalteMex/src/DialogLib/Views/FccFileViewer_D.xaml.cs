/*
 * Keeps the list box's selected row visible by polling the selection on a timer and scrolling only
 * when it differs from the item last scrolled to.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

namespace JalteMex.DialogLib.Views
{
	/// <summary>
	/// Interaction logic for FccFileViewer_D.xaml
	/// </summary>
	public partial class FccFileViewer_D : UserControl
	{
		object? lastItemSelected;

		readonly System.Windows.Threading.DispatcherTimer timer = new();
		public FccFileViewer_D()
		{
			InitializeComponent();
			timer.Tick += new EventHandler(Timer_Tick);
			timer.Interval = new TimeSpan(0, 0, 0, 0, 500);
			// The 500 ms timer starts with the control and runs on the UI dispatcher, so each tick
			// can use the list box directly.
			timer.Start();
		}

		private void Timer_Tick(object? sender, EventArgs e)
		{
			// Comparing with the remembered item stops every tick from pulling the view back to an
			// unchanged selection.
			if (lbTracce.SelectedItem != lastItemSelected)
			{
				lbTracce.ScrollIntoView(lbTracce.SelectedItem);
				lastItemSelected = lbTracce.SelectedItem;
			}
		}
	}
}
