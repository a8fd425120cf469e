using System.Windows;

namespace JalteMex.DialogLib.Views
{
	/// <summary>
	/// Interaction logic for XYRange_D.xaml
	/// </summary>
	public partial class XYRange_D : Window
	{
		/// <summary>
		/// A window whose layout comes from the XAML.
		/// </summary>
		public XYRange_D()
		{
			InitializeComponent();

		}
	}
}
