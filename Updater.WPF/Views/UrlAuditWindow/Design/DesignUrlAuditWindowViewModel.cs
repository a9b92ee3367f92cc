/*
 * Subclass whose empty constructor relies on the base constructor, which creates the three
 * commands and an empty URL list.
 */
namespace Updater.WPF.Views.UrlAuditWindow.Design
{
    public class DesignUrlAuditWindowViewModel : UrlAuditWindowViewModel
    {
        public DesignUrlAuditWindowViewModel()
        {
        }
    }
}
