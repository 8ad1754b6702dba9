// Stand-in for MvvmCross's IMvxAsyncCommand / MvxAsyncCommand (MvvmCross is not served by NuGet).
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MvvmCross.Commands
{
    public interface IMvxAsyncCommand : ICommand
    {
        Task ExecuteAsync(object parameter = null);
    }

    public class MvxAsyncCommand : IMvxAsyncCommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;
        private int _isRunning;

        public event EventHandler CanExecuteChanged;

        public MvxAsyncCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter = null) => _canExecute == null || _canExecute();

        public void Execute(object parameter) => ExecuteAsync(parameter);

        // Runs the body only when allowed, and not again while its previous run is still going.
        public async Task ExecuteAsync(object parameter = null)
        {
            if (!CanExecute(parameter) || Interlocked.Exchange(ref _isRunning, 1) == 1) { return; }
            try
            {
                await _execute();
            }
            finally
            {
                _isRunning = 0;
            }
        }
    }
}
