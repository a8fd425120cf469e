using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using MvvmDialogs;

namespace FuelCell5
{
    public partial class App : Application
    {
        /// <summary>
        /// Registers what ViewModelLocator asks of Ioc.Default: the main window's view model, made
        /// once with the dialog service that finds each dialog's view through DialogTypeLocator.
        /// The main window (StartupUri) takes its view model from the locator.
        /// </summary>
        public App()
        {
            Ioc.Default.ConfigureServices(new ServiceCollection()
                .AddSingleton<IDialogService>(new DialogService(null, new DialogTypeLocator(), null))
                .AddSingleton<MainWindowViewModel>()
                .BuildServiceProvider());
            InitializeComponent();
        }
    }
}
