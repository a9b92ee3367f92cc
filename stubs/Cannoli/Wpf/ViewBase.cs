// Stand-in for the Cannoli framework's WPF view bases (the library is not available here; this is not it).
// A view names its view model type; the base creates it (views always, windows when asked) as the
// DataContext and calls IViewModel.Load/UnLoad on the DataContext as the view is loaded and goes away.
using System;
using System.Windows;
using System.Windows.Controls;
using Cannoli.v5_0.Interfaces;

namespace Cannoli.v5_0.Base.Views
{
    public abstract class ViewBase : UserControl
    {
        protected ViewBase()
        {
            DataContext = Activator.CreateInstance(GetViewModelType());
            Loaded += (i_Sender, i_E) => (DataContext as IViewModel)?.Load();
            Unloaded += (i_Sender, i_E) => (DataContext as IViewModel)?.UnLoad();
        }

        /// <summary>The view model type created for this view.</summary>
        public abstract Type GetViewModelType();
    }

    public abstract class WindowViewBase : Window
    {
        /// <param name="i_CreateViewModel">true: create the GetViewModelType() instance as DataContext;
        /// false: the opener sets the DataContext.</param>
        protected WindowViewBase(bool i_CreateViewModel)
        {
            if (i_CreateViewModel)
                DataContext = Activator.CreateInstance(GetViewModelType());

            Loaded += (i_Sender, i_E) => (DataContext as IViewModel)?.Load();
            Closed += (i_Sender, i_E) => (DataContext as IViewModel)?.UnLoad();
        }

        /// <summary>The view model type that belongs to this window.</summary>
        public abstract Type GetViewModelType();
    }
}
