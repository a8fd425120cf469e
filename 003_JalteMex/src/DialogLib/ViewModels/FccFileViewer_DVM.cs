using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

using System.Collections.Generic;

namespace JalteMex.DialogLib.ViewModels
{
	public partial class FccFileViewer_DVM : ObservableObject
	{
		public ObservableCollection<ArbCtrlStep> Arbs
		{
			get; set;
		} = [];

		[ObservableProperty]
		private ArbCtrlStep selectedItem;

		/// <summary>
		/// An index past the list (an empty list, or a run of a longer file than the one shown) is
		/// ignored.
		/// </summary>
		public void SetSelected(int index)
		{
			if (index >= Arbs.Count)
				return;
			SelectedItem = Arbs[index];
		}

		/// <summary>
		/// Builds one step per line, numbered from zero, and selects the first when there is one.
		/// </summary>
		public FccFileViewer_DVM(List<string> lines)
		{
			Arbs.Clear();
			for (int i = 0; i < lines.Count; i++)
				Arbs.Add(new ArbCtrlStep(i, lines[i]));
			if (Arbs.Count > 0)
				SelectedItem = Arbs[0];
		}

	}
}
