/*
 * Holds an enum-valued parameter chosen from a fixed list of named options and keeps the value and
 * the selected item in step. Construction fills the list from three parallel arrays and throws if
 * the default is not among them; setting Value or SItem updates the other and notifies SItem and
 * Text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using System;
using System.Collections.ObjectModel;

namespace JalteMex.Param
{
	public partial class ParamL : ParamBase<Enum>
	{
		public class Item
		{
			public Enum? Id { get; set; }
			public string? Name { get; set; }
			public string? Description { get; set; }
		}
		/// <summary>
		/// Option ids in list order, so an id's index here is also its item's index in Items.
		/// </summary>
		private readonly Enum[] AllowAddString;
		private Enum? _value;

		[ObservableProperty]
		private ObservableCollection<Item> _items;

		private Item? _sItem;

		public ParamL(Enum aValue, string aSave, string aShort, string aLong, string aHint,
			string[] aListName, Enum[] aListNum, string[] aListDescr)
		{
			Items = new ObservableCollection<Item>();
			for (int i = 0; i < aListName.Length; i++)
				Items.Add(new Item { Id = aListNum[i], Name = aListName[i], Description = aListDescr[i] });
			AllowAddString = aListNum;
			int indx = Array.IndexOf(AllowAddString, aValue);
			if (indx >= 0)
			{
				SItem = Items[indx];
				Value = aValue;
			}
			else throw new Exception("ParamL default value not available: " + aValue.ToString());
			NameLong = aLong;
			NameShort = aShort;
			NameSave = aSave;
			Hint = aHint;
		}
		public ParamL(ParamL prev)
		{
			AllowAddString = new Enum[prev.AllowAddString.Length];
			Array.Copy(prev.AllowAddString, AllowAddString, prev.AllowAddString.Length);
			Items = new ObservableCollection<Item>(prev.Items);
			Value = prev.Value;
			SItem = prev.SItem;
			NameLong = prev.NameLong;
			NameShort = prev.NameShort;
			NameSave = prev.NameSave;
			Hint = prev.Hint;
		} // Duplicate the class

		public string? Text { get { return SItem.Name; } }

		public Enum? Value
		{
			get { return _value; }
			set {
				// An id not in the list is silently ignored, keeping the current value and item.
				int indx = Array.IndexOf(AllowAddString, value);
				if (indx >= 0)
				{
					SetProperty(ref _value, value);
					// Writing the field rather than SItem avoids re-entering this setter.
					_sItem = Items[indx];
					OnPropertyChanged(nameof(SItem));
					OnPropertyChanged(nameof(Text));
				}
			}
		}

		public Item? SItem
		{
			get { return _sItem; }
			set
			{
				_sItem = value;
				Value = _sItem.Id;
			}
		}
	}
}
