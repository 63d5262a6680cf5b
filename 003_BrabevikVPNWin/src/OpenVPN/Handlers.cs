using System;

namespace Brabevik.OpenVPN
{
    /// <summary>
    /// Handed to Connect and called by the platform's connect work.
    /// </summary>
    public delegate void ConnectWorkCallback(int exitCode, Exception error);

    public delegate void KillConnectionCallback(Exception error);

    public class MessageArgs : EventArgs
    {
        public MessageArgs(string message)
        {
            Message = message;
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public string Message { get; private set; }
    }
}
