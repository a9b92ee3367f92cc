using System;
using System.Linq;
using System.Windows;

namespace Updater.WPF.Services
{
    /// <summary>
    /// Opens, finds and closes the program's windows.
    /// </summary>
    public static class WindowService
    {
        public static Window GetMainWindow()
        {
            return Application.Current?.MainWindow;
        }

        /// <summary>
        /// Shows the window modally over the main window with the given view model; the view model's
        /// close command ends it through CloseWindowWithResult.
        /// </summary>
        public static bool? ShowDialog(Window i_Window, object i_DataContext)
        {
            i_Window.DataContext = i_DataContext;
            var mainWindow = GetMainWindow();
            if (mainWindow != null && !ReferenceEquals(mainWindow, i_Window) && mainWindow.IsVisible)
            {
                i_Window.Owner = mainWindow;
            }

            return i_Window.ShowDialog();
        }

        /// <summary>
        /// Ends the open dialog of that type with the result (setting DialogResult closes it).
        /// </summary>
        public static void CloseWindowWithResult(Type i_WindowType, bool i_Result)
        {
            var window = Application.Current?.Windows.OfType<Window>().LastOrDefault(i_X => i_X.GetType() == i_WindowType);
            if (window != null)
            {
                window.DialogResult = i_Result;
            }
        }

        /// <summary>
        /// Moves a window whose restored bounds lie (partly) off the desktop back onto it, shrinking it
        /// when it is larger than the desktop.
        /// </summary>
        public static void MoveToNearestValidPosition(Window i_Window)
        {
            var left = SystemParameters.VirtualScreenLeft;
            var top = SystemParameters.VirtualScreenTop;
            var width = SystemParameters.VirtualScreenWidth;
            var height = SystemParameters.VirtualScreenHeight;

            i_Window.Width = Math.Min(i_Window.Width, width);
            i_Window.Height = Math.Min(i_Window.Height, height);
            i_Window.Left = Math.Max(left, Math.Min(i_Window.Left, left + width - i_Window.Width));
            i_Window.Top = Math.Max(top, Math.Min(i_Window.Top, top + height - i_Window.Height));
        }
    }
}
