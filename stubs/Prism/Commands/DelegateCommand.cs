// Stands in for Prism (not served here): the command that the app's view models expose. Written
// from the app's callers.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// Runs an action; whether it can run comes from a method or from an observed property.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        #region Fields

        private readonly Action executeMethod;
        private Func<bool> canExecuteMethod;
        // CanExecuteChanged is raised on the context of the thread that built the command, so the
        // bound control is updated on its own thread.
        private readonly SynchronizationContext synchronizationContext = SynchronizationContext.Current;

        #endregion

        #region Constructors

        /// <summary>
        /// A command that can always run.
        /// </summary>
        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true)
        {
        }

        /// <summary>
        /// A command that can run while canExecuteMethod returns true.
        /// </summary>
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        #endregion

        #region ICommand

        /// <summary>
        /// Raised when an observed property changes.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Asks the can-execute method; the parameter is not used.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return canExecuteMethod();
        }

        /// <summary>
        /// Runs the action; the parameter is not used.
        /// </summary>
        public void Execute(object parameter)
        {
            executeMethod();
        }

        #endregion

        #region Observing

        /// <summary>
        /// Raises CanExecuteChanged whenever the property, read as () => Property on an object
        /// that notifies, raises PropertyChanged.
        /// </summary>
        public DelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
        {
            Observe(propertyExpression.Body);
            return this;
        }

        /// <summary>
        /// Makes the bool property the command's only can-execute, in place of the constructor's
        /// method, and observes it as ObservesProperty does.
        /// </summary>
        public DelegateCommand ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
        {
            canExecuteMethod = canExecuteExpression.Compile();
            Observe(canExecuteExpression.Body);
            return this;
        }

        private void Observe(Expression propertyExpression)
        {
            var member = (MemberExpression)propertyExpression;
            var owner = (INotifyPropertyChanged)((ConstantExpression)member.Expression).Value;
            string propertyName = member.Member.Name;
            owner.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == propertyName)
                {
                    RaiseCanExecuteChanged();
                }
            };
        }

        private void RaiseCanExecuteChanged()
        {
            EventHandler handler = CanExecuteChanged;
            if (handler == null)
            {
                return;
            }

            if (synchronizationContext == null || synchronizationContext == SynchronizationContext.Current)
            {
                handler(this, EventArgs.Empty);
            }
            else
            {
                synchronizationContext.Post(state => handler(this, EventArgs.Empty), null);
            }
        }

        #endregion
    }
}
