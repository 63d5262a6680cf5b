/*
 * Maps protocol choices to DotRas VPN strategies for dialing.
 */
using DotRas;

namespace Brabevik.VPN.Win
{
    public static class RasExtensions
    {
        public static RasVpnStrategy ToRasVpnStrategy(this ConnectionType connectionType)
        {
            switch (connectionType)
            {
                case ConnectionType.IKEv2:
                    return RasVpnStrategy.IkeV2Only;
                case ConnectionType.L2TP:
                    return RasVpnStrategy.L2tpOnly;
                case ConnectionType.PPTP:
                    return RasVpnStrategy.PptpOnly;
                // AUTO is dialed as IKEv2 only, and any other value gets the Default strategy.
                case ConnectionType.AUTO:
                    return RasVpnStrategy.IkeV2Only;
                default:
                    return RasVpnStrategy.Default;
            }
        }
    }
}
