/*
 * Shows a shared alarm collection and selects each newly added alarm as it arrives.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

using System;

namespace JalteMex.DialogLib.ViewModels
{
	public partial class AlarmLog_DVM : ObservableObject
	{
		public ObservableCollection<Alarm> AlarmList { get; set; }
		[ObservableProperty]
		private Alarm selectedAlarm;

		public AlarmLog_DVM(ObservableCollection<Alarm> alist)
		{
			AlarmList = alist;
			AlarmList.CollectionChanged += AlarmList_CollectionChanged;
		}

		private void AlarmList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			// Only the first of several added items is selected; removals and resets carry no new
			// items, so the selection stays as it was.
			if (e.NewItems != null)
				SelectedAlarm = (Alarm)e.NewItems[0];
		}


		public DateTime LastActivated { get; set; }
	}
}
