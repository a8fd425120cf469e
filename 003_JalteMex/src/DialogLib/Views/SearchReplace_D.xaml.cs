using System.Windows;

namespace JalteMex.DialogLib.Views
{
	/// <summary>
	/// Interaction logic for SearchReplace_D.xaml
	/// </summary>
	public partial class SearchReplace_D : Window
	{
		/// <summary>
		/// A window whose layout comes from the XAML.
		/// </summary>
		public SearchReplace_D()
		{
			InitializeComponent();
		}
	}
}
