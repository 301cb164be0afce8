/*
 * Wraps a delegate as an ICommand; each constructor sets one of the two delegate fields, and
 * Execute runs whichever was set.
 */
using System;
using System.Windows.Input;

namespace RALNEVEX
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _paction;
        private readonly Action _action;

        public DelegateCommand(Action action)
        {
            this._action = action;
        }

        public DelegateCommand(Action<object> paction)
        {
            this._paction = paction;
        }

        public void Execute(object parameter)
        {
            // A parameterless command leaves _paction null, so the parameter is ignored.
            if (_paction == null)
            {
                _action();
                return;
            }

            _paction(parameter);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Empty accessors drop handlers, so availability changes are never raised.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
