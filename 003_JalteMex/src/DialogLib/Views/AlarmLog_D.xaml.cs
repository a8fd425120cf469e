using System.Windows.Controls;

namespace JalteMex.DialogLib.Views
{
	/// <summary>
	/// Interaction logic for AlarmLog_D.xaml
	/// </summary>
	public partial class AlarmLog_D : UserControl
	{
		/// <summary>
		/// Layout and bindings come from the XAML.
		/// </summary>
		public AlarmLog_D()
		{
			InitializeComponent();
		}
	}
}
