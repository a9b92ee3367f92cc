/*
 * Code-behind for the URL audit window. The constructor passes false to the base constructor and
 * loads the XAML. GetViewModelType returns UrlAuditWindowViewModel as the view model type.
 */
using System;
using System.Windows.Controls;
using Cannoli.v5_0.Base;
using Cannoli.v5_0.Base.Views;
using JalneLia.DAL.Interfaces;

namespace Updater.WPF.Views.UrlAuditWindow
{
    /// <summary>
    ///     Interaction logic for the UrlAuditWindow
    /// </summary>
    public partial class UrlAuditWindow : WindowViewBase
    {
        #region Constructors

        public UrlAuditWindow()
            : base(false)
        {
            InitializeComponent();
        }

        #endregion Constructors

        #region Methods

        public override Type GetViewModelType()
        {
            return typeof (UrlAuditWindowViewModel);
        }

        #endregion Methods
    }
}
