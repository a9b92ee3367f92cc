/*
 * Code-behind for the other-versions window, which keeps the window's size and position between
 * sessions. The loaded handler reads four values under the "OtherWindow.*" settings keys, and the
 * closing handler writes and saves them under the same keys. If the XAML fails to load, the
 * constructor shows the error and stack trace in a message box and then rethrows. GetViewModelType
 * returns OtherVersionsWindowViewModel.
 */
using System;
using System.ComponentModel;
using Cannoli.UniversalSettings;
using Cannoli.v5_0.Base;
using Cannoli.v5_0.Base.Views;
using Updater.WPF.Services;

namespace Updater.WPF.Views.OtherVersionsWindow
{
    /// <summary>
    ///     Interaction logic for the OtherVersionsWindow
    /// </summary>
    public partial class OtherVersionsWindow : WindowViewBase
    {
        #region Constructors

        public OtherVersionsWindow()
            : base(false)
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show($"Error initializing OtherVersionsWindow: {e.GetBaseException().Message}\n\n{e.GetBaseException().StackTrace}", "XAML Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // Rethrowing keeps the original exception and stack, so the failure still surfaces
                // after the message box.
                throw;
            }
        }

        private void OtherVersionsWindow_OnLoaded(object i_Sender, System.Windows.RoutedEventArgs i_E)
        {
            // The saved placement is restored only if all four stored values are more than 0.1
            // away from zero. For example, a stored Left of 0 fails the check and keeps the
            // default placement, while -8 passes because of Math.Abs.
            if (Math.Abs(Settings.Get("OtherWindow.Width", Width)) > 0.1 && Math.Abs(Settings.Get("OtherWindow.Height", Height)) > 0.1 && Math.Abs(Settings.Get("OtherWindow.Top", Top)) > 0.1 && Math.Abs(Settings.Get("OtherWindow.Left", Left)) > 0.1)
            {
                Width = Settings.Get("OtherWindow.Width", Width);
                Height = Settings.Get("OtherWindow.Height", Height);
                Top = Settings.Get("OtherWindow.Top", Top);
                Left = Settings.Get("OtherWindow.Left", Left);
                // This runs after all four values are set, so the position check sees the restored
                // size and location together.
                WindowService.MoveToNearestValidPosition(this);
            }
        }

        private void OtherVersionsWindow_OnClosing(object i_Sender, CancelEventArgs i_E)
        {
            Settings.Set("OtherWindow.Width", Width);
            Settings.Set("OtherWindow.Height", Height);
            Settings.Set("OtherWindow.Top", Top);
            Settings.Set("OtherWindow.Left", Left);
            // Save is called once, after all four Set calls, so the values are written as one
            // group.
            Settings.Save();
        }

        #endregion Constructors

        #region Methods

        public override Type GetViewModelType()
        {
            return typeof (OtherVersionsWindowViewModel);
        }

        #endregion Methods
    }
}
