/*
 * Holds a choice parameter whose options are Items built from parallel enum, text and check
 * arrays, and keeps the selected Item and the enum Value in step. Setting either one finds the
 * enum's position in eArr and selects the Item at that position, so Items and eArr must stay
 * index-aligned.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;

namespace JalteMex.Param {

    public partial class ParamC_CB : ParamBase<int> {
        public ParamC_CB(Enum aValue, string aSave, string aShort, string aLong, string aHint, string[] aComboText, Enum[] eArr, bool[] aChk) {
            Items = new ObservableCollection<Item>();

            // The loop runs over aComboText, so eArr and aChk must be at least as long.
            for(int i = 0; i < aComboText.Length; i++)
                Items.Add(new Item() { Id = eArr[i], Val = aComboText[i], Checked = aChk[i] });

            this.eArr = eArr;

            // The default must be one of eArr's values, or construction fails.
            int index = Array.IndexOf(eArr, aValue);
            if(index >= 0) {
                SItem = Items[index];
                Value = aValue;
            } else
                throw new Exception($"ParamC_CB default value not available: {aValue}");

            NameLong = aLong;
            NameShort = aShort;
            NameSave = aSave;
            Hint = aHint;
        }

        public ParamC_CB(ParamC_CB prev) {
            eArr = new Enum[prev.eArr.Length];
            Array.Copy(prev.eArr, eArr, prev.eArr.Length);

            // The new list holds the same Item objects, so Checked changes show in both
            // parameters.
            Items = new ObservableCollection<Item>(prev.Items);

            // eArr and Items must be set first, since the Value setter indexes both.
            Value = prev.Value;
            SItem = prev.SItem;
            NameLong = prev.NameLong;
            NameShort = prev.NameShort;
            NameSave = prev.NameSave;
            Hint = prev.Hint;
        }

        public string Text => SItem.Val;

        private Enum value;
        public new Enum Value {
            get => value;
            set {
                // Values not in eArr are ignored. For example, with eArr {A,B,C}, B gives x=1 and
                // selects Items[1].
                int x = Array.IndexOf(eArr, value);
                if(x >= 0) {
                    SetProperty(ref this.value, value);
                    sItem = Items[x];
                    OnPropertyChanged(nameof(SItem));
                }
            }
        }

        private Item sItem;
        public Item SItem {
            get => sItem;
            set {
                sItem = value;
                Value = sItem.Id;
            }
        }

        [ObservableProperty]
        private ObservableCollection<Item> items;

        private readonly Enum[] eArr;

        [ObservableObject]
        public partial class Item {
            public Enum Id { get; set; }
            public string Val { get; set; }

            [ObservableProperty]
            private bool @checked;
        }
    }
}
