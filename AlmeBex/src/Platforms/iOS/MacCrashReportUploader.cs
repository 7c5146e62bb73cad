/*
 * Finds macOS diagnostic reports under the user's Library/Logs/DiagnosticReports folder and
 * uploads them through the telemetry client. The upload runs in a background sweep that Start
 * launches. A watermark file under local application data records the newest report time confirmed
 * uploaded. MarkSeen writes that time as a tick count.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Velbelor.Telemetry;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Platforms.iOS;

/// <summary>
/// macOS (Mac Catalyst) crash-report pickup + upload.
/// </summary>
public sealed partial class MacCrashReportUploader
{
    private const int MaxPerLaunch = 5;

    private readonly IVelbelorTelemetry _telemetry;
    private readonly ILogger _logger;

    public MacCrashReportUploader(IVelbelorTelemetry telemetry, ILogger logger)
    {
        _telemetry = telemetry;
        _logger = logger;
    }

    private static string ReportsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Logs", "DiagnosticReports");

    // Watermark = newest report time an upload has been confirmed for.
    private static string WatermarkPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Constants.ApplicationData,
        "DE.Velbelor.AlmeBex", "last_macos_crash_upload.txt");

    /// <summary>
    /// Fire-and-forget sweep at startup: new macOS crash reports get uploaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        // The task is discarded, so Start returns at once; failures inside the sweep are caught
        // and logged.
        _ = Task.Run(async () =>
        {
            try
            {
                // The sweep waits six seconds after Start before touching the reports folder.
                await Task.Delay(TimeSpan.FromSeconds(6)).ConfigureAwait(false);
                await UploadNewReportsAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Non-cancellation failures end the sweep with a warning; cancellation passes the
                // filter and ends the discarded task without logging.
                _logger.LogWarning(ex, "macOS crash-report pickup failed");
            }
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MarkSeen(DateTime newest)
    {
        try
        {
            var marker = WatermarkPath;
            // Creates the nested folders when missing and does nothing when they already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            // Only the tick count is stored, so the DateTime kind is not kept in the file.
            File.WriteAllText(marker, newest.Ticks.ToString());
        }
        catch (Exception ex)
        {
            // A failed write is logged at debug level and swallowed, so the sweep itself does not
            // fail.
            _logger.LogDebug(ex, "Failed to persist macOS crash watermark");
        }
    }
}
