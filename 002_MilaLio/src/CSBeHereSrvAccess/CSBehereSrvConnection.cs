/*
 * Keeps one Server per configured address and connects each one to its own channel. Connect starts
 * an attempt for every server that has no channel yet, and a second call made during an attempt
 * joins it. Each Server is also the callback object for its channel and re-raises the service's
 * callbacks as the owner's events, tagged with its address. When an attempt fails or an open
 * channel faults, the server clears its channel, keeps the message and raises OnConnectError and
 * then OnUpdateState. Calls go through Connection, which uses the first server that is connected.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

namespace CSBeHereSrvAccess
{
    /// <summary>
    /// The connections to the CS BeHere services of the appSettings key CSBeHereServices: net.tcp
    /// addresses separated by ';', or "inprocess:" and the type of a service in this process.
    /// Callbacks raise the events on the service's thread.
    /// </summary>
    public class CSBehereSrvConnection
    {
        /// <summary>
        /// The instance is built on the first read of Instance. A missing key gives no servers, and
        /// ClientStats then returns NotStarted. Empty entries are dropped, so "a;;b" gives two
        /// servers.
        /// </summary>
        private static readonly Lazy<CSBehereSrvConnection> instance = new Lazy<CSBehereSrvConnection>(
            () => new CSBehereSrvConnection((ConfigurationManager.AppSettings["CSBeHereServices"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())));

        public static CSBehereSrvConnection Instance => instance.Value;

        private readonly List<Server> servers;

        internal CSBehereSrvConnection(IEnumerable<string> addresses)
        {
            // The order of the servers follows the configuration, and Connection returns the first
            // connected one in that order.
            servers = addresses.Select(a => new Server(this, a)).ToList();
        }

        public event EventHandler<AuthenticationEventArgs> OnAuthentication;
        public event EventHandler<SignalEventArgs> OnSignal;
        public event EventHandler<DoorOpeningEventArgs> OnDoorOpening;
        public event EventHandler<OtherEventArgs> OnOther;
        public event EventHandler<OtherEventArgs> OnConnectError;
        public event EventHandler OnUpdateState;

        /// <summary>
        /// Connects to every service not connected yet; a failure raises OnConnectError.
        /// </summary>
        public Task Connect() => Task.WhenAll(servers.Where(s => s.Channel == null).Select(s => s.Connect()));

        /// <summary>
        /// The first connected service; throws when none is.
        /// </summary>
        public ICSBehereSrvConnection Connection
            => servers.Select(s => s.Channel).FirstOrDefault(c => c != null) ?? throw new InvalidOperationException("Není připojena žádná služba CS BeHere.");

        public ClientStatEnum ClientStats()
        {
            var connected = servers.Count(s => s.Channel != null);
            // For example, with 3 servers of which 2 are connected, the result is
            // SomeStartedOrMissing.
            return connected == 0 ? ClientStatEnum.NotStarted : connected == servers.Count ? ClientStatEnum.AllStarted : ClientStatEnum.SomeStartedOrMissing;
        }

        public string GetClientInfos()
            => string.Join(Environment.NewLine, servers.Select(s => $"{s.Address}: {(s.Channel != null ? "připojeno" : "nepřipojeno " + s.LastError)}"));

        public IEnumerable<string> GetAddins() => Connection.GetAddins();

        /// <summary>
        /// Every service disconnects its controllers.
        /// </summary>
        public void KickAll()
        {
            foreach (var s in servers.Where(s => s.Channel != null))
                s.Channel.KickAll();
        }

        public void DisconnectAll()
        {
            foreach (var s in servers)
                s.Disconnect();
            // Abort goes past Lost, so a disconnect raises no OnConnectError, only this single
            // OnUpdateState after all servers are done.
            OnUpdateState?.Invoke(this, EventArgs.Empty);
        }

        private class Server : ICSBehereSrvCallback
        {
            private const string InProcess = "inprocess:";
            private readonly CSBehereSrvConnection owner;
            /// <summary>
            /// The field starts as a completed task, so the first Connect opens a channel.
            /// </summary>
            private Task connecting = Task.CompletedTask;

            public Server(CSBehereSrvConnection owner, string address)
            {
                this.owner = owner;
                Address = address;
            }

            public string Address { get; }
            public string LastError { get; private set; }
            public ICSBehereSrvConnection Channel { get; private set; }

            /// <summary>
            /// Joins the connect under way, so that the service gets one channel.
            /// </summary>
            public Task Connect()
            {
                // The lock makes the check and the start one step, so two concurrent calls get the
                // same task. Once a channel is set, the finished task is returned and no new
                // channel is opened.
                lock (this)
                    return connecting = connecting.IsCompleted && Channel == null ? Task.Run(Open) : connecting;
            }

            private void Open()
            {
                try
                {
                    ICSBehereSrvConnection channel;
                    if (Address.StartsWith(InProcess))
                        channel = (ICSBehereSrvConnection)Activator.CreateInstance(Type.GetType(Address.Substring(InProcess.Length), true));
                    else
                    {
                        // The InstanceContext on this Server routes the service's callbacks to its
                        // methods below.
                        channel = new DuplexChannelFactory<ICSBehereSrvConnection>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None), new EndpointAddress(Address)).CreateChannel();
                        var client = (IClientChannel)channel;
                        client.Open();
                        // The handler reports only when the faulted channel is still the current
                        // one, so a channel already disconnected (Channel null) raises nothing.
                        client.Faulted += (s, e) => { if (Channel == channel) Lost("Spojení se službou bylo přerušeno."); };
                    }
                    // Channel is set only after Subscribe succeeds, so Connection never hands out
                    // a channel without callbacks. A failure here goes to Lost.
                    channel.Subscribe();
                    Channel = channel;
                    LastError = null;
                    owner.OnUpdateState?.Invoke(owner, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    // This also catches an in-process type name that can't be found, since GetType
                    // is told to throw.
                    Lost(ex.Message);
                }
            }

            private void Lost(string error)
            {
                Channel = null;
                LastError = error;
                owner.OnConnectError?.Invoke(owner, new OtherEventArgs { ServerID = Address, Msg = error });
                owner.OnUpdateState?.Invoke(owner, EventArgs.Empty);
            }

            public void Disconnect()
            {
                // A channel that is not an ICommunicationObject, such as a plain in-process
                // instance, is only dropped.
                if (Channel is ICommunicationObject c)
                    c.Abort();
                Channel = null;
            }

            /// <summary>
            /// Each event carries the owner as sender and the address as ServerID, so handlers can
            /// tell the services apart.
            /// </summary>
            public void Authentication(int authenticationid) => owner.OnAuthentication?.Invoke(owner, new AuthenticationEventArgs { ServerID = Address, AuthenticationID = authenticationid });

            public void Signal(int signalid) => owner.OnSignal?.Invoke(owner, new SignalEventArgs { ServerID = Address, SignalID = signalid });

            public void DoorOpening(int dooropeningid) => owner.OnDoorOpening?.Invoke(owner, new DoorOpeningEventArgs { ServerID = Address, dooropeningid = dooropeningid });

            public void Other(string msg) => owner.OnOther?.Invoke(owner, new OtherEventArgs { ServerID = Address, Msg = msg });

            public void UpdateState() => owner.OnUpdateState?.Invoke(owner, EventArgs.Empty);
        }
    }
}
