using System.IO;
using Serilog;

namespace FolderSight.App.Logging;

public static class AppLogger
{
    /// <summary>
    /// Serilog's shared logger: silent until Configure runs, then writing to the log files.
    /// </summary>
    public static ILogger Logger => Log.Logger;

    /// <summary>
    /// Writes one log file a day under Logs/, which App.OnStartup creates first.
    /// </summary>
    public static void Configure()
    {
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine("Logs", "foldersight-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
    }

    public static void Shutdown()
    {
        Log.CloseAndFlush();
    }
}
