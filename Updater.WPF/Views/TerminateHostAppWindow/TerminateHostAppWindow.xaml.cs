using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using JalneLia.DAL.Interfaces;

namespace Updater.WPF.Views.TerminateHostAppWindow
{
    /// <summary>
    /// Shown while the data layer closes a running process of the product being installed; Cancel (or
    /// closing the window) stops the install.
    /// </summary>
    public partial class TerminateHostAppWindow : Window, IProcessTerminateWindow
    {
        private Process _processToTerminate;

        public TerminateHostAppWindow()
        {
            InitializeComponent();
        }

        public Process ProcessToTerminate
        {
            get => _processToTerminate;
            set
            {
                _processToTerminate = value;
                Message.Text = $"{value?.ProcessName} is running. It is being closed so that the update can be installed.";
            }
        }

        public bool WasCanceled { get; private set; }

        /// <summary>
        /// The data layer shows and closes this window once per running process of that name, and a
        /// closed window cannot be shown again, so closing only hides it.
        /// </summary>
        void IProcessTerminateWindow.Close()
        {
            Hide();
        }

        private void Cancel_OnClick(object i_Sender, RoutedEventArgs i_E)
        {
            WasCanceled = true;
            Hide();
        }

        private void TerminateHostAppWindow_OnClosing(object i_Sender, CancelEventArgs i_E)
        {
            // Closing it while it is shown is a cancel; hidden, it closes with its owner.
            if (IsVisible)
            {
                WasCanceled = true;
                i_E.Cancel = true;
                Hide();
            }
        }
    }
}
