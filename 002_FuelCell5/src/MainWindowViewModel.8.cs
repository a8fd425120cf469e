using CommunityToolkit.Mvvm.ComponentModel;


namespace FuelCell5
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// The static constructor runs InitializeStatics once, before the first instance or static
        /// member is used.
        /// </summary>
        static MainWindowViewModel() => InitializeStatics();
    }
}
