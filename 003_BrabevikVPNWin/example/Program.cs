using System;
using System.Linq;
using System.Security;
using System.Runtime.CompilerServices;
using Brabevik.VPN;
using Brabevik.VPN.Win;
using Brabevik.VPN.Win.Providers;

namespace VpnExample
{
    /// <summary>
    /// Connects over L2TP with RasVPNProvider, prints its figures and disconnects.
    /// Arguments: server user password l2tp-key
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // Any other count prints the usage and connects nothing.
            if (args.Length != 4)
            {
                Console.WriteLine("usage: VpnExample.exe server user password l2tp-key");
                return;
            }

            // Mono loads a class's field types with the class, so DotRas must be resolvable before
            // the method that creates RasVPNProvider is compiled.
            RasLoader.HookAssemblyResolve();
            Run(args);
        }

        /// <summary>
        /// NoInlining keeps Run's body, which names RasVPNProvider, from being compiled into Main
        /// before the resolve hook is in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run(string[] args)
        {
            // args[3] is read only when the provider asks for the pre-shared key.
            using (var provider = new RasVPNProvider("ExampleVPN", () => args[3]))
            {
                provider.Connecting += (s, host, error, context) => Console.WriteLine("Connecting to {0}", host);
                provider.Connected += (s, host, error, context) => Console.WriteLine("Connected to {0}", host);
                provider.Disconnecting += (s, host, error, context) => Console.WriteLine("Disconnecting from {0}", host);
                provider.Disconnected += (s, host, error, context) => Console.WriteLine("Disconnected from {0}", host);
                provider.ConnectError += (s, host, error, context) => Console.WriteLine("Connection error: {0}", error.Message);

                // A handler rather than fixed credentials, so they are produced each time an entry
                // is written.
                provider.Initialize(() => new UserPass { Username = args[1], Password = ToSecureString(args[2]) });
                provider.Connect(args[0], ConnectionType.L2TP);

                Console.WriteLine("IsConnected: {0}", provider.IsConnected);
                Console.WriteLine("ConnectedDuration: {0}", provider.ConnectedDuration);
                Console.WriteLine("Usage: {0} bytes sent, {1} bytes received", provider.Usage.BytesTransmitted, provider.Usage.BytesReceived);

                provider.Disconnect();
            }
        }

        /// <summary>
        /// Copies each character; the source string itself stays in memory as given.
        /// </summary>
        static SecureString ToSecureString(string text)
        {
            var secure = new SecureString();
            foreach (char c in text)
                secure.AppendChar(c);
            return secure;
        }
    }
}
