/*
 * Sets up the application's lifetime: startup creates a Logs folder relative to the current
 * working directory and configures logging, and exit shuts logging down.
 */
using System;
using System.IO;
using System.Windows;
using FolderSight.App.Logging;

namespace FolderSight.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            base.OnStartup(e);
            // Ensure the logs directory exists so Serilog can write files
            Directory.CreateDirectory("Logs");
            AppLogger.Configure();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Startup error: {ex.Message}\n\nStack trace:\n{ex.StackTrace}",
                "FolderSight Startup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Any startup failure is shown with its stack trace, then the application exits with
            // code 1.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLogger.Shutdown();
        base.OnExit(e);
    }
}
