/*
 * Drives Windows RAS VPN connections through DotRas for one named phonebook entry. Initialize must
 * run first: it opens the per-user phonebook, builds the dialer, hooks its StateChanged, Error and
 * DialCompleted events, and adopts any connection already active for the entry. Connect resets the
 * usage counters and rewrites the entry, hanging up and removing existing ones of the same name.
 * It then stores credentials, dials asynchronously and blocks on _rasDialerDone until a dialer
 * handler sets it. A RasConnectionWatcher bound to the current handle keeps _currentConnection
 * updated and reports disconnects. The status properties read link statistics and drop the
 * connection reference when a read throws.
 */
using DotRas;
using Brabevik.Logging;
using Brabevik.Info;
using System.IO;
using System.Threading;
using System.Linq;
using Brabevik.Async;
using Brabevik.Threading;
using System;
using DotRas.Design;
using System.Net;
using Brabevik.VPN.Win;
using System.Collections.Generic;

namespace Brabevik.VPN.Win.Providers
{
    /// <summary>
    /// Implements IVPNProvider. Every event carries this provider and a host, and ConnectError also
    /// carries the exception.
    /// </summary>
    public class RasVPNProvider : IVPNProvider
    {
        RasPhoneBook _book;
        RasDialer _dialer;
        RasDevice _device;
        RasConnectionWatcher _watcher;
        /// <summary>
        /// Null whenever no connection is known. Several readers set it back to null when a RAS
        /// call on it throws, so later reads report not connected.
        /// </summary>
        RasConnection _currentConnection;
        /// <summary>
        /// Comes from DialAsync or from an adopted connection, and the watcher is bound to it.
        /// dialAsync disposes the old handle before dialing again.
        /// </summary>
        RasHandle _currentHandle;
        /// <summary>
        /// The host reported in the events. Connect sets it before dialing, and
        /// checkForActiveConnection reads it from the entry's PhoneNumber.
        /// </summary>
        string _currentServer;

        /// <summary>
        /// The per-user RAS phonebook in the roaming application data folder. The phonebook and the
        /// dialer both use this path, so the entries written here are the ones that get dialed.
        /// </summary>
        string _phoneBookPath = Environment.ExpandEnvironmentVariables("%appdata%\\Microsoft\\Network\\Connections\\Pbk\\rasphone.pbk");
        string _connectionName;

        /// <summary>
        /// createEntry blocks on this after dialing, so Connect returns only once one of the dialer
        /// handlers sets it.
        /// </summary>
        AutoResetEvent _rasDialerDone;

        UserPassHandler _userPassHandler;
        L2TPSecretHandler _l2TpSecretHandler;

        /// <summary>
        /// Keeps byte counters across reads of Usage. Connect resets it so each connection starts
        /// from zero.
        /// </summary>
        private BandwidthUsage _usage = new BandwidthUsage();

        public event ConnectionStateHandler Connecting;
        public event ConnectionStateHandler Connected;
        public event ConnectionStateHandler Disconnecting;
        public event ConnectionStateHandler Disconnected;
        public event ConnectionStateHandler ConnectError;
        public event EventHandler<BandwidthUsage> BandwidthUsageUpdated;

        public RasVPNProvider(string connectionName, L2TPSecretHandler l2tpSecretHandler)
        {
            // Hooks assembly resolution so DotRas can be found when Initialize first creates RAS
            // objects. Doing it in the constructor keeps it ahead of those calls.
            RasLoader.HookAssemblyResolve();
            this._l2TpSecretHandler = l2tpSecretHandler;
            this._connectionName = connectionName;
        }

        public IEnumerable<ConnectionType> GetAvailableProtocols()
        {
            List<ConnectionType> protocols = new List<ConnectionType> {
                ConnectionType.PPTP,
                ConnectionType.L2TP
            };

            // IKEv2 is offered only from Windows 7 upward. Older systems get only PPTP and L2TP.
            if (Platform.OSVersion >= Brabevik.Info.OperatingSystem.Win7)
            {
                protocols.Add(ConnectionType.IKEv2);
            }

            return protocols;
        }

        public void Initialize(UserPassHandler userPass)
        {
            this._userPassHandler = userPass;
            // The VPN device is named after the connection name and is reused for every entry that
            // createEntry writes.
            this._device = RasDevice.Create(this._connectionName, RasDeviceType.Vpn);
            _book = new RasPhoneBook();
            Log.Info("VPN_CONTROLLER", "Opening phonebook {0}", _phoneBookPath);
            _book.Open(_phoneBookPath);
            _book.EnableFileWatcher = true;

            _rasDialerDone = new AutoResetEvent(false);
            _dialer = new RasDialer();
            _dialer.PhoneBookPath = _phoneBookPath;
            // Runs after the dialer exists but before the handlers below are attached. Adopting an
            // already active connection therefore raises Connected directly.
            this.checkForActiveConnection();

            // Timeout in milliseconds; 60000 is one minute.
            _dialer.Timeout = 60000;
            _dialer.StateChanged += (sender, args) =>
            {
                Log.Objects(LoggingLevel.DEBUG, "DIALER", args, "State changed");
                // A non-zero code or any message counts as failure. Each failure is reported as
                // ConnectError, then Disconnected, and the waiting Connect is released.
                if (args.ErrorCode != 0 || !string.IsNullOrEmpty(args.ErrorMessage))
                {
                    Log.Error(
                        "VPN_CONNECT",
                        args.ErrorMessage ?? GetText.L._("An error occured during the connection attempt (Error: {0})", args.ErrorCode)
                    );

                    OnConnectionError(new RasDialException(args.ErrorMessage ?? GetText.L._("An error occured during the connection attempt (Error: {0})", args.ErrorCode)));
                    OnDisconnected(this._currentServer);
                    _rasDialerDone.Set();
                }
            };
            // The wait is released first, then the exception is logged and reported as
            // ConnectError and Disconnected.
            _dialer.Error += (sender, args) =>
            {
                _rasDialerDone.Set();
                Exception ex = args.GetException();
                Log.Exception("VPN_CONNECT", ex);
                OnConnectionError(ex);
                OnDisconnected(this._currentServer);
            };
            _dialer.DialCompleted += (sender, args) =>
            {
                // A timeout is reported as an error and a disconnect before the wait is released.
                if (args.TimedOut)
                {

                    Log.Exception("VPN_CONNECT", args.Error);
                    OnConnectionError(args.Error);
                    OnDisconnected(this._currentServer);
                    _rasDialerDone.Set();
                    return;
                }

                // An error without a timeout returns here, raising no event of its own.
                if (args.Error != null) return;

                // A cancelled dial did not connect; its wait is still released below.
                if (!args.Cancelled)
                    OnConnected();

                // Connect returns about 200 ms after Connected is raised, because the wait is set
                // only after this pause.
                Sleeper.Sleep(200);
                _rasDialerDone.Set();
            };
        }

        /// <summary>
        /// Each On* method raises its event only when it has subscribers. ConnectError, Connected
        /// and Disconnecting use _currentServer, while Connecting and Disconnected take the host
        /// from the caller.
        /// </summary>
        protected virtual void OnConnectionError(Exception error, object userContext = null)
        {
            if (ConnectError != null)
                ConnectError(this, this._currentServer, error, userContext);
        }

        protected virtual void OnDisconnected(string host, object userContext = null)
        {
            if (Disconnected != null)
                Disconnected(this, host, null, userContext);
        }

        protected virtual void OnConnected()
        {
            if (Connected != null)
                Connected(this, this._currentServer, null, null);
        }

        protected virtual void OnConnecting(string host, object userContext = null)
        {
            if (Connecting != null)
                Connecting(this, host, null, userContext);
        }

        protected virtual void OnDisconnecting()
        {
            if (Disconnecting != null)
                Disconnecting(this, this._currentServer, null, null);
        }

        /// <summary>
        /// Keeps only the active RAS connections with this entry name. If enumeration throws, the
        /// caller gets an empty list instead.
        /// </summary>
        private List<RasConnection> getActiveConnections()
        {
            try
            {
                return RasConnection.GetActiveConnections()
                                    .Where(i => i.EntryName == this._connectionName)
                                    .ToList();
            }
            catch (Exception)
            {
                return new List<RasConnection>();
            }
        }

        /// <summary>
        /// True only while the stored connection reports Connected. A null connection compares null
        /// with Connected and yields false. A status read that throws clears the reference.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    return this._currentConnection?.GetConnectionStatus().ConnectionState ==
                           RasConnectionState.Connected;
                }
                catch (Exception)
                {
                    this._currentConnection = null;
                }

                return false;
            }
        }

        /// <summary>
        /// Adopts the first active connection for this entry. It takes the handle, reads the host
        /// from the phonebook entry's PhoneNumber, binds the watcher, and raises Connected if the
        /// link is up. Any failure is logged and leaves whatever was already assigned.
        /// </summary>
        private void checkForActiveConnection()
        {
            try
            {
                this._currentConnection = getActiveConnections()
                                           .FirstOrDefault();
                if (this._currentConnection != null)
                {
                    this._currentHandle = _currentConnection.Handle;
                    this._currentServer = this._book.Entries[_currentConnection.EntryName].PhoneNumber;
                    setupConnectionWatcher();

                    if (this._currentConnection.GetConnectionStatus().ConnectionState ==
                        RasConnectionState.Connected)
                    {
                        OnConnected();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception("VPN_CONTROLLER", ex);
                // ignore and move on
            }
        }

        public string CurrentServer
        {
            get { return this._currentServer; }
        }

        /// <summary>
        /// Returns null when there is no connection or when reading statistics throws. A failure
        /// also drops the connection, so later reads skip RAS.
        /// </summary>
        private RasLinkStatistics SafeGetLinkStatistics()
        {
            if (this._currentConnection == null) return null;
            try
            {
                return this._currentConnection.GetConnectionStatistics();
            }
            catch (Exception ex)
            {
                Log.Exception("VPN_CONTROLLER", ex);
                _currentConnection = null;
                // ignore and move on.
            }

            return null;
        }

        public TimeSpan ConnectedDuration
        {
            // Zero when no statistics are available.
            get { return SafeGetLinkStatistics()?.ConnectionDuration ?? TimeSpan.Zero; }
        }

        public BandwidthUsage Usage
        {
            get
            {
                var stats = SafeGetLinkStatistics();
                // Without statistics a fresh, empty BandwidthUsage is returned and the stored
                // totals are left untouched.
                if (stats == null)
                    return new BandwidthUsage();

                // The link reports running totals of bytes sent and received since it came up.
                _usage.Update(stats.BytesTransmitted, stats.BytesReceived);
                return _usage;
            }
        }

        /// <summary>
        /// Hangs up first, then removes every phonebook entry with this connection name.
        /// </summary>
        private void clearPELSAREXEntriesFromPhonebook()
        {
            Log.Info("VPN_CONTROLLER", "Hanging up existing connections");
            this.Disconnect();
            try
            {
                if (this._book.Entries.Count > 0)
                {
                    // Walks from the end so that removing an entry does not shift the indexes
                    // still to be visited.
                    for (int i = this._book.Entries.Count - 1; i >= 0; i--)
                    {
                        if (this._book.Entries[i].Name == this._connectionName)
                        {
                            this._book.Entries[i].Remove();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception("VPN_CONTROLLER", ex);
                // ingore remove failures
            }
        }

        /// <summary>
        /// Disposes any earlier watcher so only one is bound, and that one is bound to the current
        /// handle.
        /// </summary>
        private void setupConnectionWatcher()
        {
            Log.Info("VPN_CONTROLLER", "Settings up connection watcher");
            if (this._watcher != null)
                _watcher.Dispose();

            _watcher = new RasConnectionWatcher();
            _watcher.Handle = this._currentHandle;
            _watcher.Connected += (sender, args) =>
            {
                // Events for other entries are ignored. A connect of this entry refreshes
                // _currentConnection.
                if (args.Connection.EntryName != this._connectionName) return;
                this._currentConnection = args.Connection;
            };
            // Copied into a local so the Disconnected handler reports the host this watcher was
            // set up for, not whatever _currentServer holds later.
            var server = this._currentServer;
            _watcher.Disconnected += (sender, args) =>
            {             
                if (args.Connection.EntryName != this._connectionName) return;
                OnDisconnected(server);
            };

            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Cancels any dial in progress, forgets the old connection and handle, and resets the done
        /// event so the next WaitOne waits for this dial. It then binds a new watcher to the new
        /// handle.
        /// </summary>
        private void dialAsync()
        {

            if (_dialer.IsBusy)
                _dialer.DialAsyncCancel();

            this._currentConnection = null;
            if (this._currentHandle != null)
            {
                _currentHandle.Dispose();
                _currentHandle = null;
            }

            _rasDialerDone.Reset();
            _currentHandle = _dialer.DialAsync();
            setupConnectionWatcher();
        }

        /// <summary>
        /// Runs createEntry through the async helper. Any exception that EndExecute raises is
        /// logged and reported as ConnectError instead of escaping.
        /// </summary>
        private IAsyncResult createEntryAsync(
            string host,
            RasVpnStrategy connectionType,
            ConnectionType reportedConnectionType,
            bool dial = true,
            object userContext = null
        )
        {
            Log.Info("VPN_CONTROLLER", "Creating {0} ras entry for {1}", connectionType, host);
            return AsyncHelper.BeginExecute(
                () =>
                {
                    this.createEntry(host, connectionType, reportedConnectionType, dial);
                },
                (ar) =>
                {                    
                    try
                    {
                        AsyncHelper.EndExecute(ar);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception("VPN_CONTROLLER", ex);
                        this.OnConnectionError(ex);
                    }
                },
                true
            );
        }

        void createEntry(
            string host,
            RasVpnStrategy connectionType,
            ConnectionType reportedConnectionType,
            bool dial = true,
            object userContext = null
        )
        {
            // Starts from a cleared phonebook, so the lookup below usually finds nothing and a new
            // entry is created. If removal failed, the remaining entry is reused and overwritten.
            this.clearPELSAREXEntriesFromPhonebook();
            var entry = this._book.Entries.FirstOrDefault(i => i.Name == this._connectionName);
            if (entry == null)
                entry = RasEntry.CreateVpnEntry(this._connectionName, host, connectionType, _device);
            entry.VpnStrategy = connectionType;
            entry.Device = _device;
            entry.PhoneNumber = host;
            // Only L2TP uses a pre-shared key. The key itself is stored after the entry has been
            // saved.
            entry.Options.UsePreSharedKey = connectionType == RasVpnStrategy.L2tpOnly;
            entry.Options.UseLogOnCredentials = false;
            entry.RedialCount = 0;
            entry.RedialPause = 0;
            Log.Info("VPN_CONTROLLER", "Setting ipv6 ras option");
            try
            {                
                // IPv6 is switched off through reflection, so a loaded DotRas assembly that lacks
                // the property simply skips this step. Errors are logged and ignored.
                typeof(RasNetworkProtocols)
                       .GetProperty("IPv6")?
                       .SetValue(entry.NetworkProtocols, false, null);
            }
            catch (Exception ex)
            {
                Log.Exception("VPN_CONTROLLER", ex);
               // ignore
            }
            entry.Options.RequireDataEncryption = true;
            entry.Options.SecureFileAndPrint = false;
            entry.NetworkProtocols.Ipx = false;
            entry.Options.SecureClientForMSNet = false;
            // Credentials are fetched from the handler on each connect, and the password is turned
            // into a plain string for NetworkCredential.
            var userPass = this._userPassHandler();
            var credentials = new NetworkCredential(
                userPass.Username,
                userPass.Password.ToUnsecureString()
            );


            try
            {
                // The entry is added only if none with this name is in the book. A failed add is
                // logged and the code continues.
                if (!this._book.Entries.Contains(this._connectionName))
                    this._book.Entries.Add(entry);
            }
            catch (Exception ex)
            {
                Log.Exception("VPN_CONTROLLER", ex);
                // ingore failures
            }
            // The entry is saved once before the credentials are written and again after them.
            entry.Update();


            if (connectionType == RasVpnStrategy.L2tpOnly)
                entry.UpdateCredentials(RasPreSharedKey.Client, this._l2TpSecretHandler());

            entry.UpdateCredentials(credentials);
            entry.Update();

            // The dialer dials by entry name from the same phonebook path, with the same
            // credentials.
            this._dialer.Credentials = credentials;
            this._dialer.EntryName = entry.Name;

            // With dial set, Connecting is raised and the calling thread blocks until a dialer
            // handler sets _rasDialerDone.
            if (dial)
            {
                this.OnConnecting(host, userContext);
                this.dialAsync();
                this._rasDialerDone.WaitOne();
            }
        }

        /// <summary>
        /// Hangs up the first active connection for this entry if it is not already disconnected,
        /// raising Disconnecting just before. Errors are logged and rethrown.
        /// </summary>
        public void Disconnect()
        {           
            try
            {
                var active = DotRas.RasConnection.GetActiveConnections()
                                  .FirstOrDefault(i => i.EntryName == this._connectionName);
                if (active != null && active.GetConnectionStatus().ConnectionState != RasConnectionState.Disconnected)
                {
                    this.OnDisconnecting();
                    active.HangUp();
                }
            }
            catch (Exception ex)
            {
                Log.Exception("VNP_CONTROLLER", ex);
                throw;
            }
        }

        /// <summary>
        /// Cancels any pending dial before disposing the phonebook, the handle, the dialer and the
        /// watcher.
        /// </summary>
        public void Dispose()
        {
            _dialer?.DialAsyncCancel();
            _book?.Dispose();
            _currentHandle?.Dispose();
            _dialer?.Dispose();
            _watcher?.Dispose();
        }



        /// <summary>
        /// Calls createEntry synchronously with dialing on, so this returns once the dial has
        /// ended.
        /// </summary>
        public void Connect(string server, ConnectionType type, object context = null)
        {
            _usage.Reset();
            _currentServer = server;
            createEntry(server, type.ToRasVpnStrategy(), type, true, context);
        }

        public event EventHandler TapDriverInstallationRequired;
    }
}
