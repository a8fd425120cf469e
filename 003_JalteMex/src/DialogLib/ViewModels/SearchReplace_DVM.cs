/*
 * Holds the options of a modal search-and-replace dialog: the text to find, its replacement, and
 * whether to act only on highlighted items. DialogResult is marked JsonIgnore, so System.Text.Json
 * leaves it out.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MvvmDialogs;
using System.Text.Json.Serialization;

namespace JalteMex.DialogLib.ViewModels {
    public partial class SearchReplace_DVM : ObservableObject, IModalDialogViewModel {

        [ObservableProperty] bool highlightedOnly;
        [ObservableProperty] Param.ParamS oldText;
        [ObservableProperty] Param.ParamS newText;
        [ObservableProperty][property: JsonIgnore] bool? dialogResult = null;

        public SearchReplace_DVM() { 
            DialogResult = false; 
            HighlightedOnly = false;
            OldText = new Param.ParamS("","","","Replace","");
            NewText = new Param.ParamS("","","","With","");
        }

        /// <summary>
        /// Takes the previous dialog's choices but resets DialogResult to false, so a new run
        /// starts unconfirmed.
        /// </summary>
        public SearchReplace_DVM(SearchReplace_DVM prev) {
            DialogResult = false;
            HighlightedOnly = prev.HighlightedOnly;
            OldText = prev.OldText;
            NewText = prev.NewText;
        }

        [RelayCommand]
        private void Ok(object o) => DialogResult = true;
    }
}
