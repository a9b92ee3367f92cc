/*
 * Subclasses VersionInfoWindowViewModel through its empty parameterless constructor, adding
 * nothing else.
 */
namespace Updater.WPF.Views.VersionInfoWindow.Design
{
    public class DesignVersionInfoWindow : VersionInfoWindowViewModel
    {
        public DesignVersionInfoWindow()
        {
        }
    }
}
