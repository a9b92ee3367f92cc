/*
 * Code-behind for a ViewBase view that builds its XAML components and reports NewsViewModel as its
 * view-model type.
 */
using Cannoli.v5_0.Base.Views;

namespace Updater.WPF.Views.NewsView
{
    public partial class NewsView : ViewBase
    {
        public NewsView()
        {
            InitializeComponent();
        }

        public override System.Type GetViewModelType()
        {
            return typeof(NewsViewModel);
        }
    }
}
