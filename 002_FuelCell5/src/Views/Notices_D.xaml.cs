/*
 * Fills this window's rich text box, on construction, with RTF text read from a resource embedded
 * in the running assembly.
 */
using System.Reflection;
using System.Windows;

namespace FuelCell5.Views {
	/// <summary>Interaction logic for Notices_D.xaml</summary>
	public partial class Notices_D : Window {
		public Notices_D() {
			InitializeComponent();
			var rtfStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FuelCell5.extras.notices.rtf");
			// Selecting everything first makes the load below replace the box's whole content
			// instead of inserting at the caret.
			NoticesTextBox.SelectAll();
			NoticesTextBox.Selection.Load(rtfStream, DataFormats.Rtf);
		}
	}
}
