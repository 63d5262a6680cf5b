using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using Brabevik.OpenVPN;
using Brabevik.VPN;
using Brabevik.VPN.Win;
using Brabevik.VPN.Win.Providers;
using DotRas;
using Xunit;

namespace Tests
{
    public class VpnTests
    {
        static VpnTests()
        {
            // Mono loads RasVPNProvider's DotRas fields with the class, so the hook comes first.
            RasLoader.HookAssemblyResolve();
        }

        private static UserPass Credentials(string password)
        {
            var secure = new SecureString();
            foreach (char c in password)
                secure.AppendChar(c);
            return new UserPass { Username = "alice", Password = secure };
        }

        private static ConcurrentQueue<string> Record(IVPNProvider provider)
        {
            var events = new ConcurrentQueue<string>();
            // Handlers may run off the test thread, so events go into a concurrent queue in the
            // order raised.
            provider.Connecting += (s, host, e, c) => events.Enqueue("Connecting " + host);
            provider.Connected += (s, host, e, c) => events.Enqueue("Connected " + host);
            provider.Disconnecting += (s, host, e, c) => events.Enqueue("Disconnecting " + host);
            provider.Disconnected += (s, host, e, c) => events.Enqueue("Disconnected " + host);
            provider.ConnectError += (s, host, e, c) => events.Enqueue("ConnectError " + e.Message);
            return events;
        }

        [Fact]
        public void ConnectThenDisconnect()
        {
            using (var provider = new RasVPNProvider("TestConnect", () => "psk"))
            {
                var events = Record(provider);
                provider.Initialize(() => Credentials("secret"));

                provider.Connect("vpn.example.com", ConnectionType.L2TP);
                Assert.True(provider.IsConnected);
                Assert.Equal("vpn.example.com", provider.CurrentServer);
                Assert.True(provider.ConnectedDuration > TimeSpan.Zero);

                provider.Disconnect();
                Assert.False(provider.IsConnected);
                // A resources lookup raises the resolve for DotRas again: it gets the copy in use.
                Assert.Same(typeof(RasDialer).Assembly, Assembly.Load("DotRas.resources"));
                Assert.Equal(new[] { "Connecting vpn.example.com", "Connected vpn.example.com", "Disconnecting vpn.example.com", "Disconnected vpn.example.com" }, events);
            }
        }

        [Fact]
        public void FailedDialReportsErrorThenDisconnected()
        {
            using (var provider = new RasVPNProvider("TestFail", () => "psk"))
            {
                var events = Record(provider);
                // An empty password is expected to make the dial fail with a denial.
                provider.Initialize(() => Credentials(""));

                provider.Connect("vpn.example.com", ConnectionType.PPTP);
                Assert.False(provider.IsConnected);
                // Only the second and third events are checked by text; the first is not
                // inspected.
                Assert.Equal(3, events.Count);
                Assert.StartsWith("ConnectError The remote connection was denied", events.ElementAt(1));
                Assert.Equal("Disconnected vpn.example.com", events.ElementAt(2));
            }
        }

        [Fact]
        public void SecondProviderAttachesToLiveConnection()
        {
            // Both providers use the same entry name, so the second sees the connection the first
            // dialed.
            using (var first = new RasVPNProvider("TestAttach", () => "psk"))
            using (var second = new RasVPNProvider("TestAttach", () => "psk"))
            {
                first.Initialize(() => Credentials("secret"));
                first.Connect("vpn.example.com", ConnectionType.PPTP);

                // Handlers are attached before Initialize, since Initialize itself raises
                // Connected for a live connection, with no Connecting before it.
                var events = Record(second);
                second.Initialize(() => Credentials("secret"));
                Assert.Equal(new[] { "Connected vpn.example.com" }, events);
                Assert.True(second.IsConnected);
                first.Disconnect();
            }
        }

        [Fact]
        public void ProtocolsAndStrategies()
        {
            // Only PPTP and L2TP are offered, although the strategy mapping below also covers
            // IKEv2 and AUTO.
            using (var provider = new RasVPNProvider("TestProtocols", () => "psk"))
                Assert.Equal(new[] { ConnectionType.PPTP, ConnectionType.L2TP }, provider.GetAvailableProtocols().ToArray());

            // AUTO maps to IKEv2-only, the same as IKEv2.
            Assert.Equal(RasVpnStrategy.IkeV2Only, ConnectionType.AUTO.ToRasVpnStrategy());
            Assert.Equal(RasVpnStrategy.IkeV2Only, ConnectionType.IKEv2.ToRasVpnStrategy());
            Assert.Equal(RasVpnStrategy.L2tpOnly, ConnectionType.L2TP.ToRasVpnStrategy());
            Assert.Equal(RasVpnStrategy.PptpOnly, ConnectionType.PPTP.ToRasVpnStrategy());
        }

        [Fact]
        public void OpenVpnHelperRaisesManagementFatalsAndReportsUnreachableService()
        {
            // Port 0 lets the system pick a free loopback port, which the helper then uses as its
            // management port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var helper = new WindowsOpenVPNHelper { ManagementPort = ((IPEndPoint)listener.LocalEndpoint).Port };
                var tap = new ManualResetEventSlim();
                var fatal = new ConcurrentQueue<string>();
                var done = new ManualResetEventSlim();
                int exitCode = 0;
                Exception error = null;
                helper.TapDriverInstallationRequired += (s, e) => tap.Set();
                helper.FatalError += (s, e) => fatal.Enqueue(e.Message);

                helper.Connect("vpn.example.com", "ca.crt", "udp", (code, e) => { exitCode = code; error = e; done.Set(); });

                // The test plays the management interface: the helper is the one that connects.
                using (var management = listener.AcceptTcpClient())
                {
                    // The TAP-adapter fatal must raise TapDriverInstallationRequired rather than
                    // FatalError. The info line raises neither.
                    byte[] lines = Encoding.ASCII.GetBytes(">INFO:OpenVPN Management Interface\r\n>FATAL:There are no TAP-Windows adapters on this system.\r\n>FATAL:Cannot open TUN/TAP dev\r\n");
                    management.GetStream().Write(lines, 0, lines.Length);
                    Assert.True(tap.Wait(10000));
                    Assert.True(SpinWait.SpinUntil(() => fatal.Count > 0, 10000));
                }
                // This is checked after the management connection is closed, so no further lines
                // can arrive.
                Assert.Equal(new[] { "Cannot open TUN/TAP dev" }, fatal);

                // With the management connection gone, the callback must report exit code -1 and
                // an exception.
                Assert.True(done.Wait(10000));
                Assert.Equal(-1, exitCode);
                Assert.NotNull(error);
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails.
                listener.Stop();
            }
        }
    }
}
