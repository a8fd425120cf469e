// Stands in for ScottPlot.WPF's WpfPlot (the package is not served here), written from the graph
// classes of 003_JalteMex that call it. A plain renderer: Refresh draws the core ScottPlot Plot to
// a PNG image at the element's size and shows it; WPF mouse events are handed to the core
// UserInputProcessor, and the Menu's items are shown as a WPF ContextMenu.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot;
using ScottPlot.Interactivity;
using ScottPlot.Interactivity.UserActions;
using SkiaSharp;
using MouseButton = System.Windows.Input.MouseButton;

namespace ScottPlot.WPF;

public class WpfPlot : FrameworkElement, IPlotControl
{
    public WpfPlot()
    {
        Plot = new Plot();
        Multiplot = new Multiplot(Plot);
        UserInputProcessor = new UserInputProcessor(this);
        Menu = new WpfPlotMenu(this);
        Focusable = true;
        SizeChanged += (s, e) => Refresh();
        Loaded += (s, e) => { DisplayScale = DetectDisplayScale(); Refresh(); };
    }

    public Plot Plot { get; private set; }
    public IMultiplot Multiplot { get; set; }
    public UserInputProcessor UserInputProcessor { get; }
    public IPlotMenu? Menu { get; set; }
    public GRContext? GRContext => null;
    public float DisplayScale { get; set; } = 1;

    public float DetectDisplayScale()
    {
        PresentationSource? source = PresentationSource.FromVisual(this);
        return source?.CompositionTarget is { } target ? (float)target.TransformToDevice.M11 : 1;
    }

    public void Reset() => Reset(new Plot());

    public void Reset(Plot plot)
    {
        Plot = plot;
        Multiplot = new Multiplot(plot);
        Refresh();
    }

    /// <summary>Redraws on the element's own thread; may be called from any thread.</summary>
    public void Refresh()
    {
        if (Dispatcher.CheckAccess())
            InvalidateVisual();
        else
            Dispatcher.BeginInvoke(InvalidateVisual);
    }

    protected override void OnRender(DrawingContext dc)
    {
        int width = (int)(ActualWidth * DisplayScale);
        int height = (int)(ActualHeight * DisplayScale);
        if (width < 1 || height < 1)
            return;
        byte[] png = Plot.GetImageBytes(width, height, ImageFormat.Png);
        BitmapFrame bitmap = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        dc.DrawImage(bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }

    public void ShowContextMenu(Pixel position) => Menu?.ShowContextMenu(position);

    public void SetCursor(ScottPlot.Cursor cursor)
    {
        Cursor = cursor switch
        {
            ScottPlot.Cursor.No => Cursors.No,
            ScottPlot.Cursor.Wait => Cursors.Wait,
            ScottPlot.Cursor.Hand => Cursors.Hand,
            ScottPlot.Cursor.Cross => Cursors.Cross,
            ScottPlot.Cursor.SizeAll => Cursors.SizeAll,
            ScottPlot.Cursor.SizeNorthSouth => Cursors.SizeNS,
            ScottPlot.Cursor.SizeWestEast => Cursors.SizeWE,
            _ => Cursors.Arrow,
        };
    }

    private Pixel PixelOf(MouseEventArgs e)
    {
        Point p = e.GetPosition(this);
        return new Pixel(p.X * DisplayScale, p.Y * DisplayScale);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        CaptureMouse();
        Pixel px = PixelOf(e);
        IUserAction? action = e.ChangedButton switch
        {
            MouseButton.Left => new LeftMouseDown(px),
            MouseButton.Middle => new MiddleMouseDown(px),
            MouseButton.Right => new RightMouseDown(px),
            _ => null,
        };
        if (action != null)
            UserInputProcessor.Process(action);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        Pixel px = PixelOf(e);
        IUserAction? action = e.ChangedButton switch
        {
            MouseButton.Left => new LeftMouseUp(px),
            MouseButton.Middle => new MiddleMouseUp(px),
            MouseButton.Right => new RightMouseUp(px),
            _ => null,
        };
        if (action != null)
            UserInputProcessor.Process(action);
        if (e.LeftButton == MouseButtonState.Released && e.MiddleButton == MouseButtonState.Released
            && e.RightButton == MouseButtonState.Released)
            ReleaseMouseCapture();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        UserInputProcessor.Process(new MouseMove(PixelOf(e)));
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        Pixel px = PixelOf(e);
        UserInputProcessor.Process(e.Delta > 0 ? new MouseWheelUp(px) : new MouseWheelDown(px));
    }

    /// <summary>
    /// No key events are handed to the UserInputProcessor here, so actions tied to keys or held
    /// modifier keys never fire. ScottPlot's own WpfPlot forwards KeyDown and KeyUp to it.
    /// </summary>
    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        UserInputProcessor.ProcessLostFocus();
    }

    /// <summary>The plot's context menu items, shown as a WPF ContextMenu.</summary>
    private sealed class WpfPlotMenu(WpfPlot control) : IPlotMenu
    {
        public List<ContextMenuItem> ContextMenuItems { get; } = [];

        /// <summary>
        /// Reset only empties the list here, so the menu starts with no items and a reset leaves
        /// none. ScottPlot's own WPF menu refills its default items on reset, so a caller that
        /// relies on them finds them missing under this stub.
        /// </summary>
        public void Reset() => Clear();

        public void Clear() => ContextMenuItems.Clear();

        public void Add(string label, Action<Plot> action) =>
            ContextMenuItems.Add(new ContextMenuItem { Label = label, OnInvoke = action });

        public void AddSeparator() => ContextMenuItems.Add(new ContextMenuItem { IsSeparator = true });

        public void ShowContextMenu(Pixel pixel)
        {
            var menu = new ContextMenu
            {
                PlacementTarget = control,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
                HorizontalOffset = pixel.X / control.DisplayScale,
                VerticalOffset = pixel.Y / control.DisplayScale,
            };
            foreach (ContextMenuItem item in ContextMenuItems)
            {
                if (item.IsSeparator)
                {
                    menu.Items.Add(new Separator());
                    continue;
                }
                var menuItem = new MenuItem { Header = item.Label };
                Action<Plot> onInvoke = item.OnInvoke;
                menuItem.Click += (s, e) => onInvoke(control.Plot);
                menu.Items.Add(menuItem);
            }
            menu.IsOpen = true;
        }
    }
}
