using ScottPlot;
using ScottPlot.Plottables;
using System.Windows.Controls;

namespace JalteMex.DialogLib.Views
{
	/// <summary>
	/// Interaction logic for GraphVsTime_D.xaml
	/// </summary>
	public partial class GraphVsTime_D : UserControl
	{
		/// <summary>
		/// The plot is declared in the XAML.
		/// </summary>
		public GraphVsTime_D()
		{
			InitializeComponent();
		}
	}
}
