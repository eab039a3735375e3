using System;
using System.Threading.Tasks;
using System.Windows;
using MilaLio.Logging;

namespace Csbehere.Dialogs.ExceptionViewer
{
    /// <summary>
    /// LogAndBT: the exception is logged and the user may look at its details.
    /// </summary>
    public enum ExceptionPropagation
    {
        LogAndBT
    }

    public static class ExceptionViewerPrompt
    {
        /// <summary>
        /// Shows the message; Yes shows the whole exception. With LogAndBT it is logged first.
        /// </summary>
        public static Task PromptUserAsync(Exception ex, string message, Window owner, ExceptionPropagation propagation)
        {
            if (propagation == ExceptionPropagation.LogAndBT)
                ExceptionLogging.LogHandledException(ex, true);
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (MessageBox.Show(owner ?? Application.Current.MainWindow, message + Environment.NewLine + ex.GetBaseException().Message, "Chyba", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                    new Window { Title = "Podrobnosti chyby", Width = 700, Height = 500, Owner = owner ?? Application.Current.MainWindow,
                        Content = new System.Windows.Controls.TextBox { Text = ex.ToString(), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto } }.ShowDialog();
            }).Task;
        }
    }
}
