using Updater.WPF.Core;

namespace Updater.WPF.Views.NewsView
{
    /// <summary>
    /// The news panel's view model; NewsView creates it and binds nothing of it yet.
    /// </summary>
    public class NewsViewModel : ViewModelBase
    {
    }
}
