using System;
using System.Collections.Generic;

namespace Brabevik.VPN
{
    public interface IVPNProvider : IDisposable
    {
        event ConnectionStateHandler Connecting;
        event ConnectionStateHandler Connected;
        event ConnectionStateHandler Disconnecting;
        event ConnectionStateHandler Disconnected;
        event ConnectionStateHandler ConnectError;
        /// <summary>
        /// Carries the link's running totals, not the change since the last update.
        /// </summary>
        event EventHandler<BandwidthUsage> BandwidthUsageUpdated;
        event EventHandler TapDriverInstallationRequired;

        IEnumerable<ConnectionType> GetAvailableProtocols();
        /// <summary>
        /// Takes a handler, so credentials are asked for when needed rather than stored up front.
        /// </summary>
        void Initialize(UserPassHandler userPass);
        bool IsConnected { get; }
        string CurrentServer { get; }
        TimeSpan ConnectedDuration { get; }
        BandwidthUsage Usage { get; }
        void Disconnect();
        void Connect(string server, ConnectionType type, object context = null);
    }
}
