using System;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Utils
{
    /// <summary>
    /// Asynchronous command without a parameter; see BaseSafeCommandAsync.
    /// </summary>
    public class SafeCommandAsync : BaseSafeCommandAsync
    {
        private readonly Func<Task> execute;

        public SafeCommandAsync(Func<Task> execute, Func<bool> canExecute = null) : base(execute, canExecute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// Runs the command like Execute, but can be awaited; it never throws.
        /// </summary>
        public Task ExecuteAsync()
        {
            return ExecuteSafeAsync(null);
        }

        protected override Task ExecuteCoreAsync(object parameter)
        {
            return execute();
        }
    }

    /// <summary>
    /// Asynchronous command taking a parameter of type T; a null parameter is passed as
    /// default(T). The canExecute predicate takes no parameter.
    /// </summary>
    public class SafeCommandAsync<T> : BaseSafeCommandAsync
    {
        private readonly Func<T, Task> execute;

        public SafeCommandAsync(Func<T, Task> execute, Func<bool> canExecute = null) : base(execute, canExecute)
        {
            this.execute = execute;
        }

        protected override Task ExecuteCoreAsync(object parameter)
        {
            return execute(parameter == null ? default(T) : (T)parameter);
        }
    }
}
