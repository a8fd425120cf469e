/*
 * Backs a modal dialog in which the user picks up to ten points from a list and puts them in
 * order. The constructor copies the given list into Available. Commands move items by index
 * between Available and Selected, reorder Selected, or move everything at once. Ok sets
 * DialogResult to true so the dialog host can read Selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MvvmDialogs;
using System.Collections.ObjectModel;

namespace JalteMex.DialogLib.ViewModels {
    public partial class OrderSelect_DVM : ObservableValidator, IModalDialogViewModel {

        public ObservableCollection<Point> Available { get; set; } = new ObservableCollection<Point>();
        public ObservableCollection<Point> Selected { get; set; } = new ObservableCollection<Point>();
        [ObservableProperty] bool? dialogResult = null;

        public OrderSelect_DVM(List<Point> lst) { 
            DialogResult = false;
            Available = new ObservableCollection<Point>(lst);
        }

        [RelayCommand]
        void MoveToRight(object o) {
            // The index arrives as object, so any argument that is not an int does nothing. A
            // negative index, such as -1 when no row is chosen, is also ignored, and nothing moves
            // once Selected holds ten items.
            if (o is int) { 
                int idx = (int)o;
                if(idx >= 0 && Selected.Count < 10) {                    
                    Point pOut = Available[idx];
                    Available.RemoveAt(idx);
                    Selected.Add(pOut);
                }
            }
        }

        [RelayCommand]
        void MoveToLeft(object o) {
            if (o is int) {
                int idx = (int)o;
                if(idx >= 0) {
                    Point pOut = Selected[idx];
                    Selected.RemoveAt(idx);
                    Available.Add(pOut);                    
                }              
            }
        }

        [RelayCommand]
        void MoveUp(object o) {
            if (o is int) {
                int idx = (int)o;
                // Index 0 is already at the top, so only an index above 0 moves up.
                if(idx > 0) 
                    Selected.Move(idx, idx - 1);
            }
        }

        [RelayCommand]
        void MoveDown(object o) {
            if (o is int) {
                int idx = (int)o;
                if (idx >= 0 && idx < Selected.Count - 1)
                    Selected.Move(idx, idx + 1);
            }
        }

        [RelayCommand]
        void MoveAllToRight() {    
            // Items are taken from the front of Available so their order is kept, stopping when
            // Selected reaches ten. For example, with 4 selected and 8 available, 6 move and 2
            // stay.
            while(Available.Count > 0 && Selected.Count < 10) {
                Selected.Add(Available[0]);
                Available.RemoveAt(0);
            }
        }

        [RelayCommand]
        void MoveAllToLeft() {            
            // Items are appended to the end of Available in Selected's order, with no cap on this
            // side.
            foreach (var item in Selected) 
                Available.Add(item);            
            Selected.Clear();        }

        [RelayCommand]
        void Ok() => DialogResult = true;
    }
}
