// Stand-in for the Cannoli framework's message box service (the library is not available here; this is not it).
// Shows an error dialog on the UI thread, whichever thread calls it.
using System.Windows;
using System.Windows.Threading;

namespace Cannoli.Services.MessageBox
{
    public class MessageBoxService
    {
        public void ShowError(string i_Message)
        {
            // Without a running application the dialog is shown on the calling thread.
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            dispatcher.Invoke(() => System.Windows.MessageBox.Show(i_Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error));
        }
    }
}
