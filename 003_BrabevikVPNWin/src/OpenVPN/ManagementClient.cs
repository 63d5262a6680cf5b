using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Brabevik.OpenVPN
{
    /// <summary>
    /// Reads OpenVPN's management interface on 127.0.0.1 and raises Fatal with the text of each
    /// ">FATAL:" line. OpenVPN opens the interface only once it runs, so connecting is retried.
    /// </summary>
    public class ManagementClient : IDisposable
    {
        private const string FATAL = ">FATAL:";
        /// <summary>
        /// Retried every 500 ms, so about 60 tries before the thread gives up without raising
        /// anything.
        /// </summary>
        private static readonly TimeSpan ConnectFor = TimeSpan.FromSeconds(30);

        private readonly int _port;
        /// <summary>
        /// volatile, so Run on its own thread sees the flag that Dispose sets.
        /// </summary>
        private volatile bool _disposed;
        private TcpClient _client;

        public event EventHandler<MessageArgs> Fatal;

        public ManagementClient(int port)
        {
            _port = port;
        }

        public void Start()
        {
            // A background thread never keeps the process alive.
            new Thread(Run) { IsBackground = true, Name = "OpenVPN management" }.Start();
        }

        private void Run()
        {
            DateTime until = DateTime.UtcNow + ConnectFor;
            while (!_disposed)
            {
                try
                {
                    _client = new TcpClient();
                    _client.Connect(IPAddress.Loopback, _port);
                    break;
                }
                catch (SocketException)
                {
                    // The failed TcpClient is closed; the next pass makes a new one.
                    _client.Close();
                    if (DateTime.UtcNow > until)
                        return;
                    Thread.Sleep(500);
                }
            }

            try
            {
                using (var reader = new StreamReader(_client.GetStream()))
                {
                    string line;
                    while (!_disposed && (line = reader.ReadLine()) != null)
                    {
                        // Only the text after the prefix is passed on, e.g. ">FATAL:cannot open"
                        // gives "cannot open".
                        if (line.StartsWith(FATAL) && Fatal != null)
                            Fatal(this, new MessageArgs(line.Substring(FATAL.Length)));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // The connection ended: OpenVPN exited or this client was disposed.
            }
        }

        public void Dispose()
        {
            // Closing the client ends a blocked ReadLine in Run, which then leaves through the
            // catch.
            _disposed = true;
            if (_client != null)
                _client.Close();
        }
    }
}
