using System;
using System.Windows;
using System.Windows.Controls;
using Cannoli.v5_0.Base;
using Cannoli.v5_0.Base.Views;

namespace Updater.WPF.Views.VersionInfoWindow
{
    /// <summary>
    /// Interaction logic for VersionInfoWindow.xaml
    /// </summary>
    public partial class VersionInfoWindow : WindowViewBase
    {
        public VersionInfoWindow()
            : base(false)
        {
            InitializeComponent();
        }

        public override Type GetViewModelType()
        {
            return typeof (VersionInfoWindowViewModel);
        }

        private void MajorDate_Loaded(object sender, RoutedEventArgs e)
        {
            // If a date doesn't exist, we shouldn't give that impression that there is by showing the date category.
            if (string.IsNullOrEmpty((DataContext as VersionInfoWindowViewModel)?.Selected?.DownloadInfo?.MajorReleaseDateTime?.ToString()))
            {
                MajorDate.Visibility = Visibility.Collapsed;
                MajorDateDivider.Visibility = Visibility.Collapsed;
            }
        }
    }
}
