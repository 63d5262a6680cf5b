using Brabevik;

namespace SystemToolsWindows.Firewall
{
    public static class FirewallInstallHelper
    {
        private const string TASK_NAME = "SecurityServiceFirewall";

        /// <summary>
        /// /F deletes without asking, so the call never waits for console input.
        /// </summary>
        public static void RemoveScheduledTask()
        {
            Shell.Exec("schtasks", "/Delete", "/TN", TASK_NAME, "/F");
        }
    }
}
