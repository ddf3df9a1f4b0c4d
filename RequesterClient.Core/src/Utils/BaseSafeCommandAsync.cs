using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Logger;

namespace SelmeVex.TeleService.RequesterClient.Core.Utils
{
    /// <summary>
    /// Base for asynchronous commands that never throw: an exception from the delegate is logged
    /// and swallowed. A run is skipped while the command is disabled or still running, so one
    /// command never runs twice at the same time; CanExecute is false while it runs.
    /// </summary>
    public abstract class BaseSafeCommandAsync : ICommand
    {
        private readonly Delegate execute;
        private readonly Func<bool> canExecute;
        private readonly Lazy<WeakEventManager> lazyEventManager = new Lazy<WeakEventManager>();
        private int isExecuting;

        /// <summary>
        /// Handlers are held weakly and, once a main thread invoker is set, called on the main
        /// thread.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { lazyEventManager.Value.AddEventHandler(nameof(CanExecuteChanged), value); }
            remove { lazyEventManager.Value.RemoveEventHandler(nameof(CanExecuteChanged), value); }
        }

        protected BaseSafeCommandAsync(Delegate execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return Volatile.Read(ref isExecuting) == 0 && (canExecute?.Invoke() ?? true);
        }

        /// <summary>
        /// Fire and forget; the run itself never throws.
        /// </summary>
        public async void Execute(object parameter)
        {
            await ExecuteSafeAsync(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            lazyEventManager.Value.RaiseEvent(this, EventArgs.Empty, nameof(CanExecuteChanged));
        }

        /// <summary>
        /// Runs the delegate with the given command parameter.
        /// </summary>
        protected abstract Task ExecuteCoreAsync(object parameter);

        /// <summary>
        /// Completes when the run ends, or at once when the run is skipped.
        /// </summary>
        protected async Task ExecuteSafeAsync(object parameter)
        {
            if (!CanExecute(parameter) || Interlocked.CompareExchange(ref isExecuting, 1, 0) != 0)
            {
                return;
            }

            RaiseCanExecuteChanged();
            try
            {
                await ExecuteCoreAsync(parameter);
            }
            catch (Exception e)
            {
                SafeCommandLog.LogFailure(execute, e);
            }
            finally
            {
                Volatile.Write(ref isExecuting, 0);
                RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Logs a failed command through the app logger, naming the delegate that threw.
    /// </summary>
    internal static class SafeCommandLog
    {
        public static void LogFailure(Delegate execute, Exception exception)
        {
            var method = execute?.Method;
            SimpleIoc.Default.GetInstance<ILogger>().Tag("SafeCommand")
                .Error($"Command {method?.DeclaringType?.Name}.{method?.Name} failed: {exception.Message}", exception);
        }
    }
}
