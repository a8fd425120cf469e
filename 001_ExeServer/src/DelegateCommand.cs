using System.Windows.Input;

namespace ExeServer
{
    /// <summary>
    /// A command built from two delegates, for the window commands of MainWindowViewModel. With no
    /// CanExecuteFunc the command can always run.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        public Action CommandAction { get; set; }
        public Func<bool> CanExecuteFunc { get; set; }

        public void Execute(object parameter) => CommandAction();

        public bool CanExecute(object parameter) => CanExecuteFunc == null || CanExecuteFunc();

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
