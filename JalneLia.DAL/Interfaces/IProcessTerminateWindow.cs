using System.Diagnostics;

namespace JalneLia.DAL.Interfaces
{
    /// <summary>
    /// Shown while a running process of the product being installed is asked to close; the user may
    /// cancel the install from it.
    /// </summary>
    public interface IProcessTerminateWindow
    {
        Process ProcessToTerminate { get; set; }

        bool WasCanceled { get; }

        void Show();

        void Close();
    }
}
