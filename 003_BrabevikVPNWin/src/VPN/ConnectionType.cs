namespace Brabevik.VPN
{
    public enum ConnectionType
    {
        /// <summary>
        /// AUTO is 0, the value of an unset ConnectionType.
        /// </summary>
        AUTO,
        PPTP,
        L2TP,
        IKEv2
    }
}
