/*
 * Sends telemetry to the NLog log instead of a service. An event logs the package identity and
 * download version. A wrapped operation logs its duration and whether it succeeded or failed.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using JalneLia.Models;
using NLog;

namespace Updater.WPF.Services
{
    /// <summary>
    /// Telemetry written to the program's NLog log (there is no telemetry service).
    /// </summary>
    public class LogTelemetryClient : ITelemetryClient
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void TrackEvent(string i_EventName, AppPackage i_Package)
        {
            // A null package or download still logs, because the null-conditional parts print as
            // empty text.
            Logger.Info($"{i_EventName}: {i_Package?.Identity} {i_Package?.DownloadInfo?.Version}");
        }

        public async Task DependencyOperationAsync(Func<Task> i_Operation, string i_DependencyName, string i_CommandName, AppPackage i_Package)
        {
            // The timing covers only the awaited operation, and the elapsed milliseconds are read
            // at the moment of logging.
            var watch = Stopwatch.StartNew();
            try
            {
                await i_Operation();
                Logger.Info($"{i_DependencyName} ({i_CommandName}) succeeded in {watch.ElapsedMilliseconds} ms: {i_Package?.Identity}");
            }
            catch (Exception e)
            {
                Logger.Error(e, $"{i_DependencyName} ({i_CommandName}) failed after {watch.ElapsedMilliseconds} ms: {i_Package?.Identity}");
                // Rethrowing with throw keeps the original exception and stack trace for the
                // caller, so this wrapper only adds a log line.
                throw;
            }
        }
    }
}
