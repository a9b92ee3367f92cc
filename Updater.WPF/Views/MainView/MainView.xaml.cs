using System;
using Cannoli.v5_0.Base.Views;

namespace Updater.WPF.Views.MainView
{
    /// <summary>
    /// The main window: the catalog's products and packages, the news, and the URL audit.
    /// </summary>
    public partial class MainView : WindowViewBase
    {
        public MainView()
            : base(false)
        {
            InitializeComponent();
        }

        public override Type GetViewModelType()
        {
            return typeof(MainViewModel);
        }
    }
}
