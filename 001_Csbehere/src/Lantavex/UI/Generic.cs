/*
 * Command and callback helpers: two ICommand implementations that run delegates and let WPF's
 * CommandManager drive re-querying, a callback that holds its target weakly, and a per-type list
 * of handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Lantavex.UI.Generic
{
    public class RelayCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // CanExecute is re-evaluated whenever WPF suggests a requery, such as after input or
            // focus changes, and not when the command's own state changes.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => canExecute == null || canExecute();

        public void Execute(object parameter) => execute();
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool> canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// A parameter that is not a T, including null, is passed on as default(T); for example, a
        /// string given to RelayCommand&lt;int&gt; runs with 0.
        /// </summary>
        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter is T t ? t : default(T));

        public void Execute(object parameter) => execute(parameter is T t ? t : default(T));
    }

    /// <summary>
    /// A callback that does not keep its target alive: once the target is collected, Invoke does
    /// nothing.
    /// </summary>
    public class WeakAction
    {
        private readonly WeakReference target;
        private readonly System.Reflection.MethodInfo method;
        private readonly Action staticaction;

        public WeakAction(Action action)
        {
            // A delegate with no target, such as a static method, is kept whole; otherwise only
            // its target is held weakly and its method is kept for a later call by reflection with
            // no arguments.
            if (action.Target == null)
                staticaction = action;
            else
            {
                target = new WeakReference(action.Target);
                method = action.Method;
            }
        }

        public void Invoke()
        {
            if (staticaction != null)
                staticaction();
            else if (target.Target is object t)
                method.Invoke(t, null);
        }
    }

    /// <summary>
    /// Handlers registered for messages of type T; nothing sends one.
    /// </summary>
    public static class Messenger<T>
    {
        /// <summary>
        /// A separate list exists for each T and lives as long as the process; handlers are held
        /// strongly.
        /// </summary>
        private static readonly List<Action<T>> handlers = new List<Action<T>>();

        public static void Register(Action<T> handler) => handlers.Add(handler);
    }
}
