/*
 * View model for a modal graph dialog that holds ScottPlot WpfPlot controls and the series data
 * behind them. The constructor builds the data-mode, axis-scale and span parameters and starts in
 * auto-scale mode. The mode command turns four mode flags into one GraphScrollMode, then rescales
 * plots or hides their crosshairs across AllData. The data-source command rebinds every series to
 * background or experiment data. SetCustomContextMenu replaces a plot's right-click menu with
 * image save and clipboard copy.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MvvmDialogs;
using JalteMex.Param;
using ScottPlot;
using ScottPlot.WPF;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace JalteMex
{
    public partial class BaseGraph : ObservableObject, IModalDialogViewModel
    {
        public string DefaultSaveImageFileName { get; set; } = "Plot.svg";

        [ObservableProperty]
        bool? dialogResult = null;

        [ObservableProperty]
        ParamC backVsExpCmb;

        /// <summary>
        /// Series shown by this graph; each item's WP is the plot that mode changes act on, and
        /// each item is rebound when the data source changes.
        /// </summary>
        public List<BaseGraphData> AllData { get; set; } = [];

        public ObservableCollection<WpfPlot> AllPlots { get; set; } = [];

        /// <summary>
        /// ModeSelectedChanged reads these four flags in the order AutoScale, AutoScroll, Manual,
        /// Fixed; the first true one wins, and Fixed is used when none is set.
        /// </summary>
        [ObservableProperty]
        bool autoScaleMode;

        [ObservableProperty]
        bool autoScrollMode;

        [ObservableProperty]
        bool manualMode;

        [ObservableProperty]
        bool fixedMode;

        /// <summary>
        /// Single mode value derived from the flags; it starts as AutoScale to match the
        /// AutoScaleMode flag set in the constructor.
        /// </summary>
        [ObservableProperty]
        public E_GraphScrollMode graphScrollMode;

        [ObservableProperty]
        ParamF xAxisSpan;

        [ObservableProperty]
        ParamC xScaleMode;

        [ObservableProperty]
        ParamC yScaleMode;

        /// <summary>
        /// Cursor readouts; outside Manual mode both show three dashes right-aligned in a
        /// ten-character field.
        /// </summary>
        [ObservableProperty]
        string cursorX = "";

        [ObservableProperty]
        string cursorY = "";
        public double LeftEdge;
        public double RightEdge;

        public string GraphNumber;

        public E_GraphType GraphType;

        HistoryBuffer hb;
        public BaseGraph(HistoryBuffer hb)
        {
            // Item ids are the enum values themselves, so BackVsExpSelChanged can cast SItem.Id
            // straight back to E_GraphDataMode.
            BackVsExpCmb = new ParamC(E_GraphDataMode.BackData, "DataMode", "Data Mode", "", "", ["Background data", "Experiment data"],
                [E_GraphDataMode.BackData, E_GraphDataMode.ExpData]);
            AutoScaleMode = true;
            GraphScrollMode = E_GraphScrollMode.AutoScale;

            XScaleMode = new ParamC(E_GraphScaleMode.Linear, "XScale", "X Scale", "", "", ["Linear", "Log"],
                [E_GraphScaleMode.Linear, E_GraphScaleMode.Log]);
            YScaleMode = new ParamC(E_GraphScaleMode.Linear, "YScale", "Y Scale", "", "", ["Linear", "Log"],
                [E_GraphScaleMode.Linear, E_GraphScaleMode.Log]);
            XAxisSpan = new ParamF(100, "XAxisSpan", "", "", "X-axis Span", 100, ">=", 1000, "<=");
            this.GraphNumber = "";
            this.hb = hb;
        }


        /// <summary>
        /// Empty in this class; a derived graph may override it to react to a new point list.
        /// </summary>
        public virtual void UpdateComboList(List<Point> l)
        { }

        public virtual void PointChanged(Point p)
        { }

        [RelayCommand()]
        void ModeSelectedChanged()
        {
            if (AutoScaleMode == true)
            {
                GraphScrollMode = E_GraphScrollMode.AutoScale;
                foreach (var d in AllData)
                {
                    // Axes are auto-scaled once, at the moment this mode is selected.
                    d.WP.Plot.Axes.AutoScale();
                }
            }
            else if (AutoScrollMode == true)
                GraphScrollMode = E_GraphScrollMode.AutoScroll;
            else if (ManualMode == true)
                GraphScrollMode = E_GraphScrollMode.Manual;
            else
                GraphScrollMode = E_GraphScrollMode.Fixed;

            // Outside Manual mode, each plot's crosshair is hidden; First() needs every plot in
            // AllData to hold at least one Crosshair.
            if (GraphScrollMode != E_GraphScrollMode.Manual)
            {
                foreach (var d in AllData)
                {
                    d.WP.Plot.GetPlottables<ScottPlot.Plottables.Crosshair>().First().IsVisible = false;
                    CursorX = $"X: {"---",10}";
                    CursorY = $"Y: {"---",10}";
                }
            }
        }

        [RelayCommand()]
        void BackVsExpSelChanged(object o)
        {
            // The command parameter is the selected ParamC; a null parameter leaves every data
            // source as it was.
            var newCMB = (ParamC?)o;
            if (newCMB == null) return;
            foreach (var d in this.AllData)
                d.AssignDataBufferSource((E_GraphDataMode)newCMB.SItem.Id);
        }
        /// <summary>
        /// Empty in this class; a derived graph may override it to react to a change of time units.
        /// </summary>
        public virtual void TimeUnitsChanged(eTimeUnits tu)
        {

        }
        public void SetCustomContextMenu(WpfPlot p)
        {
            // Default menu items are removed, so the two items added below are the only ones.
            p.Menu.Clear();
            p.Menu.Add("Save Image", (ScottPlot.Plot _) =>
           {
               SaveFileDialog dialog = new()
               {
                   FileName = DefaultSaveImageFileName,
                   Filter = "SVG Files (*.svg)|*.svg" +
                            "|JPEG Files (*.jpg)|*.jpg" +
                            "|BMP Files (*.bmp)|*.bmp" +
                            "|WebP Files (*.webp)|*.webp" +
                            "|PNG Files (*.png)|*.png" +
                            "|All files (*.*)|*.*",
               };

               Nullable<bool> result = dialog.ShowDialog();
               if (result == true)
               {
                   if (string.IsNullOrEmpty(dialog.FileName))
                       return;
                   ImageFormat fmt;
                   try
                   {
                       // The format is picked from the file extension; an unrecognised extension
                       // raises ArgumentException, which is reported here before any file is
                       // written.
                       fmt = ImageFormats.FromFilename(dialog.FileName);
                   }
                   catch (ArgumentException)
                   {
                       System.Windows.MessageBox.Show("Unsupported image file format", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                       return;
                   }

                   try
                   {
                       // Size comes from the last render, so the saved image has the same pixel
                       // size as the plot on screen; 85 is passed as the quality.
                       var size = p.Plot.RenderManager.LastRender.FigureRect.Size;
                       p.Plot.Save(dialog.FileName, (int)size.Width, (int)size.Height, fmt, 85);
                   }
                   catch (Exception)
                   {
                       System.Windows.MessageBox.Show("Image save failed", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                   }
               }
           });

            p.Menu.Add("Copy to Clipboard", (ScottPlot.Plot _) =>
                {
                    var size = p.Plot.RenderManager.LastRender.FigureRect.Size;
                    // The plot is rendered to BMP bytes at quality 100, then decoded through a
                    // MemoryStream into a WPF BitmapImage for Clipboard.SetImage.
                    var bytes = p.Plot.GetImage((int)size.Width, (int)size.Height).GetImageBytes(ImageFormat.Bmp, 100);

                    using var ms = new MemoryStream();
                    ms.Write(bytes, 0, bytes.Length);
                    ms.Position = 0;

                    BitmapImage bmp = new();
                    bmp.BeginInit();
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    Clipboard.SetImage(bmp);
                });
        }
    }
}
