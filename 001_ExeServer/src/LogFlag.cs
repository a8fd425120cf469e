/*
 * An observable on/off flag that raises a change notification only when its value actually
 * changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ExeServer
    {
    public class LogFlag : ObservableObject
    {
        private bool _enabled = false;
        public bool Enabled
        {
            get { return _enabled; }
            set { if (value != _enabled) SetProperty(ref _enabled, value); }
        }
    }

}
