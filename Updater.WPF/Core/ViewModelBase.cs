using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Cannoli.v5_0.Interfaces;

namespace Updater.WPF.Core
{
    /// <summary>
    /// Base of the program's view models: property values kept by name, change notification, and the
    /// Load/UnLoad calls the Cannoli view bases make.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IViewModel
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The stored value, default(T) until one is set.
        /// </summary>
        protected T Get<T>([CallerMemberName] string i_PropertyName = null)
        {
            return _values.TryGetValue(i_PropertyName, out var value) ? (T)value : default(T);
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged; false, and nothing raised, when it equals the
        /// current value (default(T) when unset).
        /// </summary>
        protected bool Set<T>(T i_Value, [CallerMemberName] string i_PropertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(Get<T>(i_PropertyName), i_Value))
            {
                return false;
            }

            _values[i_PropertyName] = i_Value;
            RaisePropertyChanged(i_PropertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string i_PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(i_PropertyName));
        }

        public virtual void Load()
        {
        }

        public virtual void UnLoad()
        {
        }
    }
}
