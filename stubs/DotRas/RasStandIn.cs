// Stand-in for DotRas, the .NET wrapper of Windows Remote Access Service (RAS), which this machine
// lacks and NuGet here does not serve. Only the members that RasVPNProvider and RasExtensions use.
// Phonebooks (by path) and the machine's active connections live in memory, shared by every object
// in the process as RAS shares them for the machine. A dial checks its entry and credentials and
// fails with a RAS error, or adds an active connection; no network traffic flows.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DotRas.Design;

namespace DotRas.Design
{
    public class RasCollection<T> : Collection<T>
    {
        internal RasCollection(IList<T> items) : base(items)
        {
        }
    }
}

namespace DotRas
{
    public enum RasVpnStrategy { Default, PptpOnly, L2tpOnly, IkeV2Only }

    public enum RasDeviceType { Vpn }

    public enum RasPreSharedKey { Client }

    public enum RasConnectionState { Connected, Disconnected }

    public class RasDialException : Exception
    {
        public RasDialException(string message) : base(message)
        {
        }

        internal RasDialException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    public sealed class RasDevice
    {
        public string Name { get; private set; }
        public RasDeviceType DeviceType { get; private set; }

        public static RasDevice Create(string name, RasDeviceType deviceType)
        {
            return new RasDevice { Name = name, DeviceType = deviceType };
        }
    }

    public sealed class RasHandle : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class RasEntryOptions
    {
        public bool UsePreSharedKey { get; set; }
        public bool UseLogOnCredentials { get; set; }
        public bool RequireDataEncryption { get; set; }
        public bool SecureFileAndPrint { get; set; }
        public bool SecureClientForMSNet { get; set; }
    }

    public sealed class RasNetworkProtocols
    {
        public bool Ipx { get; set; }
        public bool IPv6 { get; set; }
    }

    public sealed class RasEntry
    {
        internal RasEntryCollection Owner;
        internal NetworkCredential Credentials;
        internal string PreSharedKey;

        public RasEntry(string name)
        {
            Name = name;
            Options = new RasEntryOptions();
            NetworkProtocols = new RasNetworkProtocols();
        }

        public string Name { get; private set; }
        public string PhoneNumber { get; set; }
        public RasVpnStrategy VpnStrategy { get; set; }
        public RasDevice Device { get; set; }
        public RasEntryOptions Options { get; private set; }
        public RasNetworkProtocols NetworkProtocols { get; private set; }
        public int RedialCount { get; set; }
        public int RedialPause { get; set; }

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
        {
            return new RasEntry(name) { PhoneNumber = serverAddress, VpnStrategy = strategy, Device = device };
        }

        /// <summary>
        /// An entry is stored as soon as it is in a phonebook, so this only checks that it is.
        /// </summary>
        public bool Update()
        {
            if (Owner == null)
                throw new InvalidOperationException("The entry is not in a phonebook.");
            return true;
        }

        public bool Remove()
        {
            return Owner != null && Owner.Remove(this);
        }

        public void UpdateCredentials(RasPreSharedKey key, string value)
        {
            Update();
            PreSharedKey = value;
        }

        public void UpdateCredentials(NetworkCredential credentials)
        {
            Update();
            Credentials = credentials;
        }
    }

    public sealed class RasEntryCollection : RasCollection<RasEntry>
    {
        internal RasEntryCollection(IList<RasEntry> items) : base(items)
        {
        }

        public RasEntry this[string name]
        {
            get
            {
                lock (Items)
                {
                    var entry = Items.FirstOrDefault(e => e.Name == name);
                    if (entry == null)
                        throw new KeyNotFoundException(name);
                    return entry;
                }
            }
        }

        public bool Contains(string name)
        {
            lock (Items)
                return Items.Any(e => e.Name == name);
        }

        protected override void InsertItem(int index, RasEntry item)
        {
            lock (Items)
            {
                if (Contains(item.Name))
                    throw new ArgumentException("An entry named " + item.Name + " is already in the phonebook.");
                item.Owner = this;
                base.InsertItem(index, item);
            }
        }

        protected override void RemoveItem(int index)
        {
            lock (Items)
            {
                Items[index].Owner = null;
                base.RemoveItem(index);
            }
        }
    }

    public sealed class RasPhoneBook : IDisposable
    {
        private static readonly Dictionary<string, List<RasEntry>> _books = new Dictionary<string, List<RasEntry>>();

        public RasEntryCollection Entries { get; private set; }
        public bool EnableFileWatcher { get; set; }

        public void Open(string path)
        {
            Entries = new RasEntryCollection(Book(path));
        }

        internal static List<RasEntry> Book(string path)
        {
            lock (_books)
            {
                List<RasEntry> entries;
                if (!_books.TryGetValue(path, out entries))
                    _books[path] = entries = new List<RasEntry>();
                return entries;
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class RasConnectionStatus
    {
        public RasConnectionState ConnectionState { get; internal set; }
    }

    public sealed class RasLinkStatistics
    {
        public long BytesTransmitted { get; internal set; }
        public long BytesReceived { get; internal set; }
        public TimeSpan ConnectionDuration { get; internal set; }
    }

    public sealed class RasConnection
    {
        private static readonly List<RasConnection> _active = new List<RasConnection>();
        private readonly DateTime _dialed = DateTime.UtcNow;
        private RasConnectionState _state = RasConnectionState.Connected;

        public string EntryName { get; private set; }
        public RasHandle Handle { get; private set; }

        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (_active)
                return _active.ToList().AsReadOnly();
        }

        internal static RasConnection Add(string entryName, RasHandle handle)
        {
            var connection = new RasConnection { EntryName = entryName, Handle = handle };
            lock (_active)
                _active.Add(connection);
            RasConnectionWatcher.Raise(connection, true);
            return connection;
        }

        public RasConnectionStatus GetConnectionStatus()
        {
            return new RasConnectionStatus { ConnectionState = _state };
        }

        /// <summary>
        /// No traffic flows through the stand-in, so only the duration grows.
        /// </summary>
        public RasLinkStatistics GetConnectionStatistics()
        {
            if (_state != RasConnectionState.Connected)
                throw new InvalidOperationException("The connection is not active.");
            return new RasLinkStatistics { ConnectionDuration = DateTime.UtcNow - _dialed };
        }

        public void HangUp()
        {
            lock (_active)
            {
                if (!_active.Remove(this))
                    return;
                _state = RasConnectionState.Disconnected;
            }
            RasConnectionWatcher.Raise(this, false);
        }
    }

    public class RasConnectionEventArgs : EventArgs
    {
        public RasConnection Connection { get; internal set; }
    }

    /// <summary>
    /// Sees the connections of its Handle, or all connections when no handle is set.
    /// </summary>
    public sealed class RasConnectionWatcher : IDisposable
    {
        private static readonly List<RasConnectionWatcher> _watchers = new List<RasConnectionWatcher>();

        public RasHandle Handle { get; set; }
        public event EventHandler<RasConnectionEventArgs> Connected;
        public event EventHandler<RasConnectionEventArgs> Disconnected;

        public bool EnableRaisingEvents
        {
            get { lock (_watchers) return _watchers.Contains(this); }
            set
            {
                lock (_watchers)
                {
                    _watchers.Remove(this);
                    if (value)
                        _watchers.Add(this);
                }
            }
        }

        internal static void Raise(RasConnection connection, bool connected)
        {
            List<RasConnectionWatcher> watchers;
            lock (_watchers)
                watchers = _watchers.Where(w => w.Handle == null || w.Handle == connection.Handle).ToList();
            foreach (var watcher in watchers)
            {
                var handler = connected ? watcher.Connected : watcher.Disconnected;
                if (handler != null)
                    handler(watcher, new RasConnectionEventArgs { Connection = connection });
            }
        }

        public void Dispose()
        {
            EnableRaisingEvents = false;
        }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public RasConnectionState State { get; internal set; }
        public int ErrorCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }

    public class DialCompletedEventArgs : EventArgs
    {
        public Exception Error { get; internal set; }
        public bool TimedOut { get; internal set; }
        public bool Cancelled { get; internal set; }
    }

    public sealed class RasDialer : IDisposable
    {
        /// <summary>
        /// How long the stand-in takes to negotiate a link, as a real dial takes a while after
        /// DialAsync returns.
        /// </summary>
        private const int NegotiationMilliseconds = 100;

        private RasHandle _pending;

        public string PhoneBookPath { get; set; }
        public string EntryName { get; set; }
        public NetworkCredential Credentials { get; set; }
        public int Timeout { get; set; }

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event ErrorEventHandler Error;
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public bool IsBusy
        {
            get { return _pending != null; }
        }

        /// <summary>
        /// Dials the entry on a worker thread and returns its handle at once.
        /// </summary>
        public RasHandle DialAsync()
        {
            var handle = new RasHandle();
            _pending = handle;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(NegotiationMilliseconds);
                if (Interlocked.CompareExchange(ref _pending, null, handle) != handle)
                    return;
                try
                {
                    Dial(handle);
                }
                catch (Exception ex)
                {
                    if (Error != null)
                        Error(this, new ErrorEventArgs(ex));
                }
            });
            return handle;
        }

        private void Dial(RasHandle handle)
        {
            RasEntry entry;
            List<RasEntry> book = RasPhoneBook.Book(PhoneBookPath);
            lock (book)
                entry = book.FirstOrDefault(e => e.Name == EntryName);
            var credentials = Credentials ?? (entry == null ? null : entry.Credentials);

            RasDialException failure = null;
            if (entry == null)
                failure = new RasDialException(623, "The system could not find the phone book entry for this connection.");
            else if (Uri.CheckHostName(entry.PhoneNumber) == UriHostNameType.Unknown)
                failure = new RasDialException(868, "The remote connection was not made because the name of the remote access server did not resolve.");
            else if (credentials == null || String.IsNullOrEmpty(credentials.UserName) || String.IsNullOrEmpty(credentials.Password))
                failure = new RasDialException(691, "The remote connection was denied because the user name and password combination you provided is not recognized.");
            else if (entry.VpnStrategy == RasVpnStrategy.L2tpOnly && entry.Options.UsePreSharedKey && String.IsNullOrEmpty(entry.PreSharedKey))
                failure = new RasDialException(789, "The L2TP connection attempt failed because the security layer encountered a processing error during initial negotiations with the remote computer.");

            if (failure != null)
            {
                if (StateChanged != null)
                    StateChanged(this, new StateChangedEventArgs { State = RasConnectionState.Disconnected, ErrorCode = failure.ErrorCode, ErrorMessage = failure.Message });
                if (DialCompleted != null)
                    DialCompleted(this, new DialCompletedEventArgs { Error = failure });
                return;
            }

            RasConnection.Add(entry.Name, handle);
            if (StateChanged != null)
                StateChanged(this, new StateChangedEventArgs { State = RasConnectionState.Connected });
            if (DialCompleted != null)
                DialCompleted(this, new DialCompletedEventArgs());
        }

        /// <summary>
        /// A dial in progress completes as cancelled, later, on a worker thread.
        /// </summary>
        public void DialAsyncCancel()
        {
            if (Interlocked.Exchange(ref _pending, null) != null && DialCompleted != null)
                ThreadPool.QueueUserWorkItem(_ => DialCompleted(this, new DialCompletedEventArgs { Cancelled = true }));
        }

        public void Dispose()
        {
            DialAsyncCancel();
        }
    }
}
