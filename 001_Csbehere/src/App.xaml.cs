using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using CSBeHereEFModel;
using CSBeHereSrvAccess;
using Csbehere.AddInAccess;
using MilaLio.Logging;
using MilaLio.Scheduling;

namespace Csbehere
{
    public partial class App : Application
    {
        /// <summary>
        /// The person whose Windows account is the current user's; null: nobody is signed in.
        /// </summary>
        public static int? LoggedPersonId { get; private set; }

        public static void Restart()
        {
            Process.Start(Environment.ProcessPath);
            Current.Shutdown();
        }

        /// <summary>
        /// Signs in, connects to the services, loads the add-ins they list and shows the main
        /// window with the tray icon.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            try
            {
                using (var ctx = new CsbehereDbContext())
                {
                    var user = Environment.UserName;
                    var account = Environment.UserDomainName + "\\" + user;
                    LoggedPersonId = ctx.persons.Where(p => p.windowsaccount == account || p.windowsaccount == user).Select(p => (int?)p.personid).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nelze se připojit k databázi: " + ex.GetBaseException().Message, "CS BeHere", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }
            // The tray subscribes to the connection's errors: it exists before the first connect.
            var tray = Csbehere.Main.NotifyIcon.Instance;
            CSBehereSrvConnection.Instance.Connect().Wait();
            if (ConfigurationManager.AppSettings["RunScheduler"] == "true")
                JobScheduler.Start().ContinueWith(t => ExceptionLogging.LogHandledException(t.Exception, true), TaskContinuationOptions.OnlyOnFaulted);
            var errors = AddinStore.LoadAddins().ToList();
            if (errors.Any())
                MessageBox.Show(string.Join(Environment.NewLine, errors), "Addiny", MessageBoxButton.OK, MessageBoxImage.Warning);
            MainWindow = new Csbehere.Main.MainWindow();
            MainWindow.Show();
            tray.ShowIcon();
        }
    }
}
