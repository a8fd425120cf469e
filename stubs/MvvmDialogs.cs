// Replaces the MvvmDialogs package (not served here), written from its callers in 002_FuelCell5 and
// 003_JalteMex, with only the members they call: a view model's dialog is found through an
// IDialogTypeLocator and shown modally over WPF's own Window; the file and folder dialogs hand on
// to WPF's Microsoft.Win32 dialogs.
using System.ComponentModel;
using System.Windows;
using MvvmDialogs.FrameworkDialogs.FolderBrowser;
using MvvmDialogs.FrameworkDialogs.OpenFile;
using MvvmDialogs.FrameworkDialogs.SaveFile;

namespace MvvmDialogs
{
    /// <summary>A view model shown as a modal dialog; the dialog closes when it sets DialogResult.</summary>
    public interface IModalDialogViewModel : INotifyPropertyChanged
    {
        bool? DialogResult { get; }
    }

    /// <summary>Finds the type of the view that shows a view model.</summary>
    public interface IDialogTypeLocator
    {
        Type Locate(INotifyPropertyChanged viewModel);
    }

    public interface IDialogService
    {
        bool? ShowDialog(INotifyPropertyChanged ownerViewModel, IModalDialogViewModel viewModel);
        bool? ShowOpenFileDialog(INotifyPropertyChanged ownerViewModel, OpenFileDialogSettings settings);
        bool? ShowSaveFileDialog(INotifyPropertyChanged ownerViewModel, SaveFileDialogSettings settings);
        bool? ShowFolderBrowserDialog(INotifyPropertyChanged ownerViewModel, FolderBrowserDialogSettings settings);
    }

    public class DialogService : IDialogService
    {
        private readonly IDialogTypeLocator dialogTypeLocator;

        /// <summary>The first and last arguments (a dialog factory and a framework dialog factory
        /// in the callers' form) are not used: views are made by their parameterless constructor.</summary>
        public DialogService(object? dialogFactory, IDialogTypeLocator dialogTypeLocator, object? frameworkDialogFactory)
        {
            this.dialogTypeLocator = dialogTypeLocator;
        }

        /// <summary>Shows the view of viewModel modally, with viewModel as its DataContext, owned by
        /// the window showing ownerViewModel. Returns the window's DialogResult, which is the view
        /// model's when the view model closed it.</summary>
        public bool? ShowDialog(INotifyPropertyChanged ownerViewModel, IModalDialogViewModel viewModel)
        {
            object view = Activator.CreateInstance(dialogTypeLocator.Locate(viewModel))!;
            Window window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
            window.DataContext = viewModel;
            Window? owner = FindOwnerWindow(ownerViewModel);
            if (owner != null && owner != window)
                window.Owner = owner;

            bool closing = false;
            void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(IModalDialogViewModel.DialogResult) && !closing
                    && viewModel.DialogResult != null && window.IsVisible)
                {
                    closing = true;
                    window.DialogResult = viewModel.DialogResult;
                }
            }
            void OnClosing(object? sender, CancelEventArgs e) => closing = !e.Cancel;
            viewModel.PropertyChanged += OnPropertyChanged;
            window.Closing += OnClosing;
            try
            {
                return window.ShowDialog();
            }
            finally
            {
                viewModel.PropertyChanged -= OnPropertyChanged;
                window.Closing -= OnClosing;
            }
        }

        public bool? ShowOpenFileDialog(INotifyPropertyChanged ownerViewModel, OpenFileDialogSettings settings)
            => ShowFileDialog(ownerViewModel, new Microsoft.Win32.OpenFileDialog(), settings);

        public bool? ShowSaveFileDialog(INotifyPropertyChanged ownerViewModel, SaveFileDialogSettings settings)
            => ShowFileDialog(ownerViewModel, new Microsoft.Win32.SaveFileDialog(), settings);

        private static bool? ShowFileDialog(INotifyPropertyChanged ownerViewModel, Microsoft.Win32.FileDialog dialog, FrameworkDialogs.FileDialogSettings settings)
        {
            settings.ApplyTo(dialog);
            bool? result = ShowOwned(ownerViewModel, dialog);
            settings.FileName = dialog.FileName;
            return result;
        }

        public bool? ShowFolderBrowserDialog(INotifyPropertyChanged ownerViewModel, FolderBrowserDialogSettings settings)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = settings.Description,
                InitialDirectory = settings.SelectedPath,
            };
            bool? result = ShowOwned(ownerViewModel, dialog);
            if (result == true)
                settings.SelectedPath = dialog.FolderName;
            return result;
        }

        private static bool? ShowOwned(INotifyPropertyChanged ownerViewModel, Microsoft.Win32.CommonDialog dialog)
        {
            Window? owner = FindOwnerWindow(ownerViewModel);
            return owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        }

        /// <summary>The window whose DataContext or Content is the view model, else the active one.</summary>
        private static Window? FindOwnerWindow(INotifyPropertyChanged ownerViewModel)
        {
            Window? active = null;
            if (Application.Current == null)
                return null;
            foreach (Window w in Application.Current.Windows)
            {
                if (ReferenceEquals(w.DataContext, ownerViewModel) || ReferenceEquals(w.Content, ownerViewModel))
                    return w;
                if (w.IsActive)
                    active = w;
            }
            return active ?? Application.Current.MainWindow;
        }
    }
}

namespace MvvmDialogs.FrameworkDialogs
{
    /// <summary>What the open and save file dialogs share.</summary>
    public abstract class FileDialogSettings
    {
        public string Title { get; set; } = "";
        public string InitialDirectory { get; set; } = "";
        public string Filter { get; set; } = "";
        public string FileName { get; set; } = "";
        public string DefaultExt { get; set; } = "";

        internal void ApplyTo(Microsoft.Win32.FileDialog dialog)
        {
            dialog.Title = Title;
            dialog.InitialDirectory = InitialDirectory;
            dialog.Filter = Filter;
            dialog.FileName = FileName;
            dialog.DefaultExt = DefaultExt;
        }
    }
}

namespace MvvmDialogs.FrameworkDialogs.OpenFile
{
    public class OpenFileDialogSettings : FileDialogSettings
    {
    }
}

namespace MvvmDialogs.FrameworkDialogs.SaveFile
{
    public class SaveFileDialogSettings : FileDialogSettings
    {
    }
}

namespace MvvmDialogs.FrameworkDialogs.FolderBrowser
{
    public class FolderBrowserDialogSettings
    {
        public string Description { get; set; } = "";
        /// <summary>Kept for the callers; WPF's folder dialog always lets a folder be made.</summary>
        public bool ShowNewFolderButton { get; set; } = true;
        public string SelectedPath { get; set; } = "";
    }
}
