using System;
using System.Security;

namespace Brabevik.VPN
{
    public delegate void ConnectionStateHandler(object sender, string host, Exception error, object userContext);

    /// <summary>
    /// Asked for the user's credentials each time an entry is written.
    /// </summary>
    public delegate UserPass UserPassHandler();

    /// <summary>
    /// Asked for the L2TP pre-shared key.
    /// </summary>
    public delegate string L2TPSecretHandler();

    /// <summary>
    /// Only the password is held as a SecureString; Username stays plain text.
    /// </summary>
    public class UserPass
    {
        public string Username { get; set; }
        public SecureString Password { get; set; }
    }
}
