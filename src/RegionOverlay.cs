/*
 * A dimmed full-screen window over every monitor where a drag picks a screen region; Escape or a
 * click without dragging cancels.
 */
using System.Windows.Media;
using System.Windows.Shapes;

namespace Cynofen.Toolbox;

internal sealed class RegionOverlay : Window
{
    /// <summary>
    /// Black at alpha 70 of 255 dims the screen while the transparent window still lets it show
    /// through. The canvas needs a non-null background to receive mouse hits across its whole area.
    /// </summary>
    readonly Canvas surface = new() { Background = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)) };
    readonly Rectangle frame = new() { Stroke = Brushes.Magenta, StrokeThickness = 2, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Null until the left button goes down, so MouseMove draws nothing before a drag starts.
    /// </summary>
    Point? start;

    /// <summary>The chosen region in physical screen pixels, or null when cancelled.</summary>
    public Int32Rect? Selection { get; private set; }

    public RegionOverlay()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        // These four values span the virtual screen, the union of all monitors, so one window
        // covers every display.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        surface.Children.Add(frame);
        Content = surface;
        KeyDown += (_, args) => { if (args.Key == Key.Escape) Close(); };
        // Capturing the mouse keeps move and button-up events coming to this window until
        // ReleaseMouseCapture.
        MouseLeftButtonDown += (_, args) => { start = args.GetPosition(surface); frame.Visibility = Visibility.Visible; CaptureMouse(); };
        MouseMove += (_, args) =>
        {
            if (start is not { } origin) return;
            // Rect built from two points normalises the corners, so dragging up or left still
            // yields a positive width and height.
            var rect = new Rect(origin, args.GetPosition(surface));
            Canvas.SetLeft(frame, rect.X);
            Canvas.SetTop(frame, rect.Y);
            frame.Width = rect.Width;
            frame.Height = rect.Height;
        };
        MouseLeftButtonUp += (_, args) =>
        {
            ReleaseMouseCapture();
            if (start is { } origin)
            {
                // Both corners go through PointToScreen so Selection is in physical screen pixels
                // rather than window units. A drag from (10,10) to (12,50) is 2 wide, fails the
                // 4-pixel test, and leaves Selection null.
                var rect = new Rect(PointToScreen(origin), PointToScreen(args.GetPosition(surface)));
                if (rect.Width >= 4 && rect.Height >= 4)
                    Selection = new Int32Rect((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
            }
            // Closing happens on every release, so a plain click ends the overlay with no
            // selection.
            Close();
        };
    }
}
