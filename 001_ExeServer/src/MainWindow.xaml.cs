using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;


namespace ExeServer
    {
        /// <summary>
        /// MainWindow.xaml の相互作用ロジック
        /// </summary>
        public partial class MainWindow : Window
    {
        public MainWindow()
            {
                InitializeComponent();
            // We need to listen for changes to the collection within the
            // ViewModel (which will be made by various background threads).
            MainWindowViewModel.ErrorList.CollectionChanged += OnMessageListChanged;
            MainWindowViewModel.StatusList.CollectionChanged += OnStatusListChanged;
            // The RTF resource must be present under this name; the ! means a missing one fails
            // when it is loaded.
            var rtfStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ExeServer.notices.rtf")!;
            LicenseBox.SelectAll();
                LicenseBox.Selection.Load(rtfStream, System.Windows.DataFormats.Rtf);
                ShowActivated = false;  // Do not get activated when clicking and moving window
            // The two events have no command binding in XAML; they reach the view model's commands here.
            cbSelection.SelectionChanged += (s, e) => (DataContext as MainWindowViewModel)?.LogSelChangedCommand.Execute(cbSelection);
            Closing += (s, e) => (DataContext as MainWindowViewModel)?.MainWindowClosingCommand.Execute(e);

            }

        /// <summary>
        /// The first visual child of the ItemsControl is taken to be the ScrollViewer from its
        /// template in MainWindow.xaml.
        /// </summary>
        private void OnMessageListChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // Scroll to the last item in the ScrollViewer
                (VisualTreeHelper.GetChild(lbErrors, 0) as ScrollViewer)!.ScrollToBottom();

            }
        }
        private void OnStatusListChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // Scroll to the last item in the ScrollViewer
                (VisualTreeHelper.GetChild(lbStatus, 0) as ScrollViewer)!.ScrollToBottom();

            }
        }



    }
    }
