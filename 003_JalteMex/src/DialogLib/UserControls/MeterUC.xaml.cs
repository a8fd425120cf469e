/*
 * WPF user control whose code-behind only loads its XAML; the toolkit attribute generates
 * property-change notification support.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalteMex.DialogLib.UserControls
{
    /// <summary>
    /// MeterUC.xaml の相互作用ロジック
    /// </summary>
    [ObservableObject]
    public partial class MeterUC : UserControl
    {
        public MeterUC()
        {
            // Builds the elements declared in MeterUC.xaml.
            InitializeComponent();
        }
    }
}
