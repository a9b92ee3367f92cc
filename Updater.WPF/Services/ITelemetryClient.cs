using System;
using System.Threading.Tasks;
using JalneLia.Models;

namespace Updater.WPF.Services
{
    /// <summary>
    /// Records what the program does with a package.
    /// </summary>
    public interface ITelemetryClient
    {
        void TrackEvent(string i_EventName, AppPackage i_Package);

        /// <summary>
        /// Runs the operation and records it; its exception reaches the caller.
        /// </summary>
        Task DependencyOperationAsync(Func<Task> i_Operation, string i_DependencyName, string i_CommandName, AppPackage i_Package);
    }
}
