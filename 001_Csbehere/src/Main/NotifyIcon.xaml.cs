/*
 * A single tray-icon control that turns server-connection events into balloon notifications and
 * shows connection health through its icon. Each record-based handler loads the matching row from
 * the database, along with its related entities, and builds a message. It then posts the balloon
 * to the UI dispatcher. Showing a balloon stores an authentication and a click callback, and the
 * balloon-click handler later acts on them, so only the most recent balloon's data is used. The
 * icon stays hidden until ShowIcon is called, and the tray menu offers exit and connection
 * statistics.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using Lantavex.UI.Generic;
using CSBeHereEFModel;
using System.Data.Entity;
using CSBeHereSrvAccess;
using Csbehere.Utils;
using Csbehere.Messages;
using Lantavex.UI.Desktop;

namespace Csbehere.Main
{
    /// <summary>
    /// Interaction logic for NotifyIcon.xaml
    /// </summary>
    public partial class NotifyIcon : UserControl
        , INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for the lazily created singleton; it is assigned only after the private
        /// constructor returns.
        /// </summary>
        static NotifyIcon _instance;
        public static NotifyIcon Instance
        {
            get
            {
                // The first read runs the constructor, and with it InitializeComponent, so it
                // needs a thread that can create WPF elements; later reads return the cached
                // control.
                return _instance ?? (_instance = new NotifyIcon());
            }
        }

        /// <summary>
        /// Set by every balloon shown and read by the balloon-click handler, so it always reflects
        /// the latest balloon only.
        /// </summary>
        authentication lastauthentication;
        /// <summary>
        /// Callback for the latest balloon, run on click; balloons raised by server events always
        /// store null here.
        /// </summary>
        Action clickCallback;

        IEnumerable<ButtonData> _currentPersonFavourites;

        public IEnumerable<ButtonData> CurrentPersonFavourites
        {
            get
            {
                // Built on first read from FavouriteButtons with a null argument and then cached;
                // the RefreshCurrentPersonFavourites message clears it so the next read rebuilds
                // it.
                return _currentPersonFavourites ?? (_currentPersonFavourites = new List<ButtonData>(FavouriteButtons.GetFavouriteButtons(null)));
            }
        }
        public void ShowIcon()
        {
            NotifyIco.Visibility = Visibility.Visible;
        }

        public void HideIcon()
        {
            NotifyIco.Visibility = Visibility.Collapsed;
        }

        private NotifyIcon()
        {
            InitializeComponent();

            // While Instance is building the first control the field is still null, so this throws
            // only if a control is constructed after the singleton exists.
            if (_instance != null)
            {
                throw new InvalidOperationException("An instance already exists");
            }

            // Sets the icon from the current connection state before hiding it, so it is already
            // correct when ShowIcon makes it visible.
            UpdateIcon();

            NotifyIco.Visibility = Visibility.Collapsed;

            // The handlers subscribe to the connection singleton, and none of them is removed
            // anywhere in this class.
            CSBehereSrvConnection.Instance.OnAuthentication += ServerConnections_OnAuthentication;
            CSBehereSrvConnection.Instance.OnSignal += ServerConnections_OnSignal;
            CSBehereSrvConnection.Instance.OnUpdateState += ServerConnections_OnUpdateState;
            CSBehereSrvConnection.Instance.OnOther += ServerConnections_OnOther;
            CSBehereSrvConnection.Instance.OnConnectError += ServerConnections_OnConnectError;
            CSBehereSrvConnection.Instance.OnDoorOpening += ServerConnections_OnDoorOpening;

            // Clearing the cache and raising the change makes bound controls re-read the property,
            // which rebuilds the list.
            Messenger<RefreshCurrentPersonFavourites>.Register((m) =>
            {
                _currentPersonFavourites = null;
                RaisePropertyChanged("CurrentPersonFavourites");
            });

            // Hides the tray icon once dispatcher shutdown starts.
            Application.Current.Dispatcher.ShutdownStarted += (_, _2) => NotifyIco.Visibility = Visibility.Collapsed;
        }

        private void ServerConnections_OnAuthentication(object sender, AuthenticationEventArgs e)
        {
            // Local helper that captures the event's server id and posts the balloon to the UI
            // dispatcher; the database work below runs on whichever thread raised the event.
            void ShowInformation(string msg, BalloonIcon icon, authentication auth = null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(
                    () => _ShowConnectionInformation(e.ServerID, msg, icon, null, auth)));
            }

            authentication authinfo;
            try
            {
                // Uses a short-lived context per event; Include loads the person and the device
                // eagerly so they stay readable after the context is disposed.
                using (var db = new CsbehereDbContext())
                {
                    authinfo = db.authentications
                        .Include(a => a.person)
                        .Include(a => a.authentdevice)
                        .SingleOrDefault(a => a.authenticationid == e.AuthenticationID);
                }
            }
            catch (Exception ex)
            {
                // Any query failure, including SingleOrDefault finding more than one row with this
                // id, ends in an error balloon and stops processing.
                ShowInformation($"Byl zaznamenán průchod č. {e.AuthenticationID}, nelze získat informace o průchodu z databáze: {ex.Message}", BalloonIcon.Error);
                return;
            }

            // A missing row gives an error balloon; otherwise the wording depends on whether
            // access was accepted, with fallback text for a missing person or an unregistered
            // device.
            if (authinfo == null)
            {
                ShowInformation($"Byl zaznamenán průchod č. {e.AuthenticationID}, informace o průchodu chybí v databázi!", BalloonIcon.Error);
            }
            else
            {
                if (authinfo.accepted)
                {
                    string person = authinfo.person == null ? "Neznámý uživatel" : authinfo.person.firstnamelastname;
                    string dev = authinfo.authentdevice == null ? "neevidovaným zařízením" : $"zařízením {authinfo.authentdevice.name}";
                    // Passing the record here means a click on this balloon runs
                    // GoToAuthentication with it.
                    ShowInformation($"{authinfo.requesttime}: {person} úspěšně prošel {dev}", BalloonIcon.Info, authinfo);
                }
                else
                {
                    string person = authinfo.person == null ? "neznámému uživateli" : $"uživateli {authinfo.person.firstnamelastname}";
                    string dev = authinfo.authentdevice == null ? "neevidovaném zařízení" : $"zařízení {authinfo.authentdevice.name}";
                    ShowInformation($"{authinfo.requesttime}: Byl zamítnut přístup {person} na {dev}", BalloonIcon.Warning, authinfo);
                }
            }
        }

        private void ServerConnections_OnSignal(object sender, SignalEventArgs e)
        {
            void ShowInformation(string msg, BalloonIcon icon)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(
                    () => _ShowConnectionInformation(e.ServerID, msg, icon, null, null)));
            }

            signal signalinfo;
            try
            {
                using (var db = new CsbehereDbContext())
                {
                    // Follows the same lookup pattern as authentications, keyed by signal id.
                    signalinfo = db.signals
                        .Include(a => a.person)
                        .Include(a => a.authentdevice)
                        .SingleOrDefault(a => a.signalid == e.SignalID);
                }
            }
            catch (Exception ex)
            {
                ShowInformation($"Byl zaznamenán signál č. {e.SignalID}, nelze získat informace o průchodu z databáze: {ex.Message}", BalloonIcon.Error);
                return;
            }

            if (signalinfo == null)
            {
                ShowInformation($"Byl zaznamenán signál č. {e.SignalID}, informace o signálu chybí v databázi!", BalloonIcon.Error);
                return;
            }

            // A signal always ends in an info balloon with no authentication attached, so clicking
            // it triggers nothing.
            string person = signalinfo.person != null ? $"Uživatel {signalinfo.person.firstnamelastname}" : "Neznámý uživatel";
            ShowInformation($"{signalinfo.signaltime}: {person} signalizuje příchod na zařízení {signalinfo.authentdevice.name}", BalloonIcon.Info);
        }

        private void ServerConnections_OnUpdateState(object sender, EventArgs e)
        {
            // Posted to the dispatcher so the icon changes on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action( 
                () => UpdateIcon() )
            );
        }

        private void ServerConnections_OnOther(object sender, OtherEventArgs e)
        {
            // Other server messages are shown unchanged with a warning icon.
            Application.Current.Dispatcher.BeginInvoke(new Action(
                () => _ShowConnectionInformation(e.ServerID, e.Msg, BalloonIcon.Warning, null, null)
            ));
        }

        private void ServerConnections_OnDoorOpening(object sender, DoorOpeningEventArgs e)
        {
            void ShowInformation(string msg, BalloonIcon icon, dooropening door = null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(
                    () => _ShowConnectionInformation(e.ServerID, msg, icon, null, null)));
            }

            dooropening doorinfo;
            try
            {
                using (var db = new CsbehereDbContext())
                {
                    // Also loads the controller, whose name appears in both the accepted and the
                    // rejected message.
                    doorinfo = db.dooropenings
                        .Include(a => a.person)
                        .Include(a => a.authentdevice)
                        .Include(a => a.controller)
                        .SingleOrDefault(a => a.dooropeningid == e.dooropeningid);
                }
            }
            catch (Exception ex)
            {
                ShowInformation($"Bylo zaznamenáno otevření č. {e.dooropeningid}, nelze získat informace z databáze: {ex.Message}", BalloonIcon.Error);
                return;
            }

            if (doorinfo == null)
            {
                ShowInformation($"Bylo zaznamenáno otevření č. {e.dooropeningid}, informace o otevření chybí v databázi!", BalloonIcon.Error);
            }
            else
            {
                if (doorinfo.accepted)
                {
                    string person = doorinfo.person == null ? "Neznámý uživatel" : doorinfo.person.firstnamelastname;
                    // As with signals, the balloon is shown with no authentication and no
                    // callback, so a click on it triggers nothing.
                    ShowInformation($"{doorinfo.requesttime}: {person} otevřel dveře {doorinfo.controller.name}", BalloonIcon.Info, doorinfo);
                }
                else
                {
                    string person = doorinfo.person == null ? "neznámému uživateli" : $"uživateli {doorinfo.person.firstnamelastname}";
                    ShowInformation($"{doorinfo.requesttime}: Bylo zamítnuto otevření dveří {doorinfo.controller.name} {person}", BalloonIcon.Warning, doorinfo);
                }
            }
        }

        private void ServerConnections_OnConnectError(object sender, OtherEventArgs e)
        {
            // Connection errors reuse the event's message and show an error icon.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => 
                _ShowConnectionInformation(e.ServerID, e.Msg, BalloonIcon.Error, null, null)));
        }

        /// <summary>
        /// Common display path for all server events; it stores the authentication and callback
        /// before showing the balloon, so a later click acts on this balloon, and it appends the
        /// server id to the title.
        /// </summary>
        private void _ShowConnectionInformation(string serverid, string message, BalloonIcon bi, Action aclickCallback, authentication auth)
        {
            lastauthentication = auth;
            clickCallback = aclickCallback;
            NotifyIco.ShowBalloonTip("CS BeHere oznámení " + serverid, message, bi);
        }

        /// <summary>
        /// For callers outside the server events; it clears any stored authentication so that a
        /// click runs only the given callback.
        /// </summary>
        public void ShowOther(string title, string message, BalloonIcon bi, Action aclickCallback)
        {
            lastauthentication = null;
            clickCallback = aclickCallback;
            NotifyIco.ShowBalloonTip(title, message, bi);
        }

        /// <summary>
        /// Maps connection state to the icon: any state short of all clients started shows the
        /// error icon, and an unknown enum value throws.
        /// </summary>
        public void UpdateIcon()
        {
            switch (CSBehereSrvConnection.Instance.ClientStats())
            {
                case ClientStatEnum.NotStarted:
                    NotifyIco.Icon = Properties.Resources.Error; break;
                case ClientStatEnum.SomeStartedOrMissing:
                    NotifyIco.Icon = Properties.Resources.Error; break;
                case ClientStatEnum.AllStarted:
                    NotifyIco.Icon = Properties.Resources.csbehere; break;
                default:
                    throw new Exception("Invalid clientstats!");
            }
        }

        /// <summary>
        /// Asks the main window to resolve unsaved documents first and cancels the exit if that
        /// fails; connections are dropped before the application shuts down.
        /// </summary>
        private void MIExit_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Instance != null)
            {
                if (!MainWindow.Instance.TryResolveUnsavedDocuments())
                    return;
            }

            CSBehereSrvConnection.Instance.DisconnectAll();

            Application.Current.Shutdown();
        }

        private void ConnectionStatistics_Click(object sender, RoutedEventArgs e)
        {
            // No owner window is passed, so the box does not depend on the main window being
            // shown.
            System.Windows.MessageBox.Show(CSBehereSrvConnection.Instance.GetClientInfos(),
                "CS BeHere statistika spojení",
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.OK,
                MessageBoxOptions.DefaultDesktopOnly
            );
        }

        #region INotifyPropertyChanged

        /// <summary>
        /// Raises the PropertyChanged event if needed.
        /// </summary>
        /// <param name="name">The name of the CLR property that has
        /// changed.</param>
        protected void RaisePropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this,
                    new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Event raised when a property on this object has a new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        RelayCommand _showWindow;

        public RelayCommand ShowWindow
        {
            get
            {
                // Created once and cached so that bindings reuse one command; it shows and
                // activates the application's main window even if it was hidden.
                return _showWindow ?? (_showWindow = new RelayCommand(() =>
                {
                    Application.Current.MainWindow.Show();
                    Application.Current.MainWindow.Activate();
                }));
            }
        }

        private void NotifyIco_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
            // Navigation happens only for balloons that stored an authentication, and nothing
            // navigates while GoToAuthentication is unset; any stored callback runs afterwards
            // either way.
            if (lastauthentication != null)
            {
                GlobalCommands.GoToAuthentication?.Execute(lastauthentication);
            }
            clickCallback?.Invoke();
        }
    }
}
