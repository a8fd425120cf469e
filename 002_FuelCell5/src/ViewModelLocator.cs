/*
 * Hands out the main window view model from the default service container.
 */
using CommunityToolkit.Mvvm.DependencyInjection;

namespace FuelCell5
{
    public class ViewModelLocator
    {
        /// <summary>
        /// Throws if that type was never registered with the container.
        /// </summary>
        public MainWindowViewModel MainWindow => Ioc.Default.GetRequiredService<MainWindowViewModel>();
    }
}
