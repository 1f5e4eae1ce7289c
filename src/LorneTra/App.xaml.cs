/*
 * Starts the process as a thumbnail server, a single thumbnail worker or the main window,
 * depending on the command line. Helper modes only set the exit code, while the window mode
 * installs diagnostic logging for unhandled exceptions first.
 */
using System.Windows;
using System.Windows.Media;

namespace LorneTra;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Forces software rendering for the whole process, set before any window is created.
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        // Helper modes return before logging and window creation; their result becomes the exit
        // code, and any exception exits with 4.
        if (e.Args.Length == 1 && e.Args[0] == "--thumbnail-server")
        {
            try { Shutdown(VideoThumbnails.RunServer()); }
            catch (Exception) { Shutdown(4); }
            return;
        }
        if (e.Args.Length == 3 && e.Args[0] == "--video-thumbnail")
        {
            try { Shutdown(VideoThumbnails.RunWorker(e.Args[1], e.Args[2])); }
            catch (Exception) { Shutdown(4); }
            return;
        }
        DiagnosticLog.Write("app.start");
        DispatcherUnhandledException += (_, args) => DiagnosticLog.Write("app.unhandled-ui", exception: args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            DiagnosticLog.Write("app.unhandled", exception: args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
            DiagnosticLog.Write("app.unobserved-task", exception: args.Exception);
        try
        {
            // A dock session needs a second argument that parses as a 32-digit "N"-format GUID.
            bool dock = e.Args.Length >= 2 && e.Args[0] == "--dock-session" &&
                Guid.TryParseExact(e.Args[1], "N", out _);
            int profile = Array.IndexOf(e.Args, "--profile");
            // Only a fully qualified path right after --profile is used; otherwise a dock session
            // falls back to LorneTraDock under local application data, and other launches pass
            // null.
            string? profilePath = profile >= 0 && profile + 1 < e.Args.Length && Path.IsPathFullyQualified(e.Args[profile + 1])
                ? e.Args[profile + 1]
                : null;
            var window = new MainWindow(e.Args, profilePath
                ?? (dock ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTraDock") : null));
            if (dock) window.ConfigureDockSession(e.Args[1]);
            window.Show();
        }
        catch (Exception ex)
        {
            // Startup failures are logged, reported only by exception type name, and exit with
            // code 1.
            DiagnosticLog.Write("app.start-failed", exception: ex);
            MessageBox.Show("DockWave could not start. " + ex.GetType().Name + "\nPlease keep the application and its VLC libraries together.",
                "DockWave");
            Shutdown(1);
        }
    }
}
