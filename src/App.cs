/*
 * The start: creates the application with the resources MainWindow looks up, then creates the
 * main window and runs it.
 */
using System.Windows.Media;
using Toolbox.Core;

namespace Cynofen.Toolbox;

public sealed class App : Application
{
    [STAThread]
    public static void Main()
    {
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // The library page makes this style implicit for the scroll bars inside it.
        var scrollBar = new Style(typeof(ScrollBar));
        scrollBar.Setters.Add(new Setter(FrameworkElement.WidthProperty, 8d));
        scrollBar.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x1A, 0x17, 0x22))));
        scrollBar.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x34, 0x2F, 0x40))));
        app.Resources.Add("LibraryScrollBar", scrollBar);
        var window = new MainWindow();
        // A mistake that a button, a timer or the start throws ends as an error on the status
        // line, and the window stays open.
        app.DispatcherUnhandledException += (_, e) => { e.Handled = true; window.Status(e.Exception.Message, StatusSeverity.Error); };
        app.MainWindow = window;
        window.Show();
        app.Run();
    }
}
