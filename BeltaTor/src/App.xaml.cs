using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;

namespace BeltaTor;

public partial class App : Application
{
    public static LedgerApi Api { get; }

    /// <summary>
    /// Runs once per process, so every caller shares one HttpClient and one API base address.
    /// </summary>
    static App()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var url = Environment.GetEnvironmentVariable("LANDEDEX_API_URL");
        // An unset or empty LANDEDEX_API_URL falls back to the built-in address.
        Api = new LedgerApi(http, !string.IsNullOrEmpty(url) ? url : "https://accounts-api.example/api/v1");
    }

    public static MainWindow Window { get; private set; } = null!;

    public App() => InitializeComponent();

    /// <summary>
    /// Does nothing unless LANDEDEX_UI_ERRORS names a file; write failures are swallowed so logging
    /// never throws.
    /// </summary>
    public static void LogError(Exception ex)
    {
        var path = Environment.GetEnvironmentVariable("LANDEDEX_UI_ERRORS");
        if (!string.IsNullOrEmpty(path))
            try { File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss} {ex}{Environment.NewLine}{Environment.NewLine}"); }
            catch (IOException) { }
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // Set before any WebView2 is created so its profile lands under LocalAppData rather than
        // beside the executable.
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeltaTor", "WebView2"));
        FilePreview.CleanUp();
        Window = new MainWindow();
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico")))
            Window.AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        // Only the exact value "1" enables test mode.
        var test = Environment.GetEnvironmentVariable("LANDEDEX_UI_TEST") == "1";
        // UI tests drive the app heavily; moving off-screen stops them popping a window over the desktop,
        // and errors get logged where the test can see them.
        if (test)
        {
            var log = Environment.GetEnvironmentVariable("LANDEDEX_UI_ERRORS");
            if (!string.IsNullOrEmpty(log))
            {
                UnhandledException += (_, e) =>
                {
                    // Marking the exception handled keeps the app alive so a test run can continue
                    // after logging it.
                    File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss} {e.Exception}\n\n");
                    e.Handled = true;
                };
                TaskScheduler.UnobservedTaskException += (_, e) =>
                    File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss} {e.Exception}\n\n");
            }
            var window = Window.AppWindow;
            // At x = -6000 the 1920×1040 window sits well off any normal monitor layout.
            window.MoveAndResize(new Windows.Graphics.RectInt32(-6000, 0, 1920, 1040));
            // Shows the window without activating it, so it never takes focus from the desktop.
            window.Show(false);
        }
        else
            Window.Activate();
    }
}
