/*
 * A command that runs the given action whenever it is executed.
 */
using System;
using System.Windows.Input;

namespace BelnoFen.ModsLocalizationUtility.UI
{
    /// <summary>
    /// A command that runs an action and can always execute.
    /// </summary>
    public class ActionCommand : ICommand
    {
        private readonly Action action;

        public ActionCommand(Action action)
        {
            this.action = action;
        }

        /// <summary>
        /// CanExecute never changes, so handlers are not stored and the event never fires.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The command parameter is ignored.
        /// </summary>
        public void Execute(object parameter)
        {
            this.action();
        }
    }
}
