// Stand-in for the Cannoli framework's MVVM commands (the library is not available here; this is not it).
// Delegate commands that are always executable; they need only ICommand, so both target frameworks (net10.0 and net10.0-windows) hold them.
using System;
using System.Windows.Input;

namespace Cannoli.v5_0.Interfaces.Commands
{
    /// <summary>A command whose parameter is of type T.</summary>
    public interface IRelayCommand<T> : ICommand
    {
    }
}

namespace Cannoli.v5_0.Commands
{
    using Cannoli.v5_0.Interfaces.Commands;

    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action i_Execute)
        {
            _execute = i_Execute;
        }

        // Always executable, so the state never changes.
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object i_Parameter) => true;

        public void Execute(object i_Parameter)
        {
            _execute();
        }
    }

    public class RelayCommand<T> : IRelayCommand<T>
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> i_Execute)
        {
            _execute = i_Execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object i_Parameter) => true;

        public void Execute(object i_Parameter)
        {
            _execute(i_Parameter == null ? default : (T)i_Parameter);
        }
    }
}
