using System.Windows;
using JalteMex.DialogLib.ViewModels;

namespace JalteMex.DialogLib.Views
{
	/// <summary>
	/// Interaction logic for OrderSelect_D.xaml
	/// </summary>
	public partial class OrderSelect_D : Window
	{
		/// <summary>
		/// A modal window whose layout comes from the XAML.
		/// </summary>
		public OrderSelect_D()
		{
			InitializeComponent();
		}
	}
}
