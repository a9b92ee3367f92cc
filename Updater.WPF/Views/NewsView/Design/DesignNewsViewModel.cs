/*
 * Subclasses NewsViewModel, adding only an empty parameterless constructor.
 */
namespace Updater.WPF.Views.NewsView.Design
{
    public class DesignNewsViewModel : NewsViewModel
    {
        public DesignNewsViewModel()
        {
        }
    }
}
