/*
 * Keeps one process-wide notification-area icon in a static field. ShowSystemTray creates it and
 * wires a double-click to restore the app's main window. DisposeSystemTray hides and releases the
 * icon and clears the field, so a later show builds a new one.
 */
using System.Drawing;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Updater.WPF.Services
{
    /// <summary>
    /// The notification-area icon shown while "run in system tray" is on; double-clicking it brings
    /// the main window back.
    /// </summary>
    public static class SystemTrayService
    {
        private static Forms.NotifyIcon _notifyIcon;

        public static void ShowSystemTray(App i_App)
        {
            // Repeated calls do nothing, so at most one icon exists and the double-click handler
            // is never attached twice.
            if (_notifyIcon != null)
            {
                return;
            }

            _notifyIcon = new Forms.NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "Updater",
                Visible = true
            };
            _notifyIcon.DoubleClick += (i_Sender, i_E) =>
            {
                // MainWindow is read at click time rather than when the icon is created, so the
                // handler follows whatever window is current.
                var mainWindow = i_App?.MainWindow;
                if (mainWindow == null)
                {
                    return;
                }

                // A hidden window is shown and restored from minimized before Activate, so it
                // appears at normal size in front.
                mainWindow.Show();
                if (mainWindow.WindowState == WindowState.Minimized)
                {
                    mainWindow.WindowState = WindowState.Normal;
                }

                mainWindow.Activate();
            };
        }

        public static void DisposeSystemTray()
        {
            if (_notifyIcon == null)
            {
                return;
            }

            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            // Clearing the field lets the next ShowSystemTray create a fresh icon instead of
            // returning early.
            _notifyIcon = null;
        }
    }
}
