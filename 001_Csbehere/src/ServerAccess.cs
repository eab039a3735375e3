/*
 * Wraps calls to the CS BeHere service connection in two ways. The NoThrow calls catch any
 * exception, show it on the UI thread and return false with a default result. The Retry calls
 * reconnect once after a communication or invalid-operation failure and let a second failure
 * through. The overloads without a result wrap their call as one returning 0, so each kind has a
 * single implementation.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using CSBeHereSrvAccess;

namespace Csbehere
{
    /// <summary>
    /// Calls of the CS BeHere service. The NoThrow ones show a failure to the user and give false;
    /// the Retry ones connect again once after a failed communication and then let the exception
    /// through.
    /// </summary>
    public static class ServerAccess
    {
        /// <summary>
        /// Read anew on each use, so a retry after Connect uses the new connection.
        /// </summary>
        private static ICSBehereSrvConnection Connection => CSBehereSrvConnection.Instance.Connection;

        /// <summary>
        /// Posted to the dispatcher, so a failure on a background thread can still show a message
        /// box without blocking the caller.
        /// </summary>
        private static void Report(Exception e)
            => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                MessageBox.Show("Komunikace se službou CS BeHere selhala: " + e.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error)));

        public static bool InvokeNoThrow(Action<ICSBehereSrvConnection> call)
        {
            try
            {
                call(Connection);
                return true;
            }
            catch (Exception e)
            {
                Report(e);
                return false;
            }
        }

        /// <summary>
        /// Reuses the generic overload and keeps only its success flag.
        /// </summary>
        public static async Task<bool> InvokeNoThrowAsync(Func<ICSBehereSrvConnection, Task> call)
            => (await InvokeNoThrowAsync(async c => { await call(c); return 0; })).Item1;

        public static async Task<(bool, T)> InvokeNoThrowAsync<T>(Func<ICSBehereSrvConnection, Task<T>> call)
        {
            try
            {
                return (true, await call(Connection));
            }
            catch (Exception e)
            {
                Report(e);
                return (false, default(T));
            }
        }

        /// <summary>
        /// Only CommunicationException and InvalidOperationException trigger one reconnect and a
        /// second attempt. Other exceptions, and any from the second attempt or from Connect, reach
        /// the caller.
        /// </summary>
        public static async Task<T> InvokeRetryAsync<T>(Func<ICSBehereSrvConnection, Task<T>> call)
        {
            try
            {
                return await call(Connection);
            }
            catch (Exception e) when (e is CommunicationException || e is InvalidOperationException)
            {
                await CSBehereSrvConnection.Instance.Connect();
                return await call(Connection);
            }
        }

        public static Task InvokeRetryAsync(Func<ICSBehereSrvConnection, Task> call) => InvokeRetryAsync(async c => { await call(c); return 0; });
    }
}
