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

        /// <summary>
        /// The class keeps no static state, so this hook has no body and the call compiles away.
        /// </summary>
        static partial void InitializeStatics();
    }
}
