using ScottPlot;
using ScottPlot.Plottables;
using System.Windows.Controls;

namespace JalteMex.DialogLib.Views
{
	/// <summary>
	/// Interaction logic for GraphXvsY_D.xaml
	/// </summary>
	public partial class GraphXvsY_D : UserControl
	{
		/// <summary>
		/// The plot is declared in the XAML.
		/// </summary>
		public GraphXvsY_D()
		{
			InitializeComponent();
		}
	}
}
