using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SelmeVex.TeleService.RequesterClient.Core.Utils
{
    /// <summary>
    /// Synchronous command that never throws: an exception from the action is logged and
    /// swallowed. Execute does nothing while canExecute returns false.
    /// </summary>
    public class SafeCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;
        private readonly Lazy<WeakEventManager> lazyEventManager = new Lazy<WeakEventManager>();

        /// <summary>
        /// Handlers are held weakly and, once a main thread invoker is set, called on the main
        /// thread.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { lazyEventManager.Value.AddEventHandler(nameof(CanExecuteChanged), value); }
            remove { lazyEventManager.Value.RemoveEventHandler(nameof(CanExecuteChanged), value); }
        }

        public SafeCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return canExecute?.Invoke() ?? true;
        }

        public void Execute(object parameter)
        {
            if (!CanExecute(parameter))
            {
                return;
            }

            try
            {
                execute();
            }
            catch (Exception e)
            {
                SafeCommandLog.LogFailure(execute, e);
            }
        }

        public void RaiseCanExecuteChanged()
        {
            lazyEventManager.Value.RaiseEvent(this, EventArgs.Empty, nameof(CanExecuteChanged));
        }
    }

    /// <summary>
    /// Synchronous command taking a parameter of type T; a null parameter is passed as
    /// default(T). The canExecute predicate takes no parameter.
    /// </summary>
    public class SafeCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Func<bool> canExecute;
        private readonly Lazy<WeakEventManager> lazyEventManager = new Lazy<WeakEventManager>();

        /// <summary>
        /// Handlers are held weakly and, once a main thread invoker is set, called on the main
        /// thread.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { lazyEventManager.Value.AddEventHandler(nameof(CanExecuteChanged), value); }
            remove { lazyEventManager.Value.RemoveEventHandler(nameof(CanExecuteChanged), value); }
        }

        public SafeCommand(Action<T> execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return canExecute?.Invoke() ?? true;
        }

        public void Execute(object parameter)
        {
            Run(parameter);
        }

        /// <summary>
        /// Runs the action synchronously with a typed parameter; the returned task is already
        /// complete and never faulted.
        /// </summary>
        public Task ExecuteAsync(T parameter)
        {
            Run(parameter);
            return Task.CompletedTask;
        }

        public void RaiseCanExecuteChanged()
        {
            lazyEventManager.Value.RaiseEvent(this, EventArgs.Empty, nameof(CanExecuteChanged));
        }

        private void Run(object parameter)
        {
            if (!CanExecute(parameter))
            {
                return;
            }

            try
            {
                execute(parameter == null ? default(T) : (T)parameter);
            }
            catch (Exception e)
            {
                SafeCommandLog.LogFailure(execute, e);
            }
        }
    }
}
