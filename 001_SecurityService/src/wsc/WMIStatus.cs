using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using SharedDesktop.Brand;

namespace Engine.Win.wsc
{
    /// <summary>
    /// Registers the product with Windows Security Center as an AntiVirusProduct through WMI.
    /// </summary>
    public static class WMIStatus
    {
        private const string SCOPE = @"root\SecurityCenter2";
        /// <summary>
        /// FindProduct matches on this GUID, so changing it leaves entries written earlier
        /// unmatched.
        /// </summary>
        private const string INSTANCE_GUID = "{5A1E2C47-8F0B-4D3A-9E61-2B7C4D8F0A13}";

        // productState: antivirus provider (0x04), real-time protection on (0x10) or off (0x00),
        // definitions up to date (0x00).
        private const int STATE_ENABLED = 0x041000;
        private const int STATE_DISABLED = 0x040000;

        public static void Install()
        {
            // Both signed paths name this process's own executable, so Install records whichever
            // program calls it.
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            using (var productClass = new ManagementClass(SCOPE, "AntiVirusProduct", null))
            using (var product = productClass.CreateInstance())
            {
                product["displayName"] = Config.Instance.BrandName;
                product["instanceGuid"] = INSTANCE_GUID;
                product["pathToSignedProductExe"] = exe;
                product["pathToSignedReportingExe"] = exe;
                product["productState"] = STATE_ENABLED;
                // "R" gives the RFC 1123 form in GMT.
                product["timestamp"] = DateTime.UtcNow.ToString("R");
                product.Put();
            }
        }

        public static void Uninstall()
        {
            // Does nothing when no entry carries INSTANCE_GUID.
            using (var product = FindProduct())
                product?.Delete();
        }

        /// <summary>
        /// Does nothing until Install has written the entry; only the state and timestamp change.
        /// </summary>
        public static void UpdateState(bool enabled)
        {
            using (var product = FindProduct())
            {
                if (product == null)
                    return;
                product["productState"] = enabled ? STATE_ENABLED : STATE_DISABLED;
                product["timestamp"] = DateTime.UtcNow.ToString("R");
                product.Put();
            }
        }

        /// <summary>
        /// Compares instanceGuid without regard to case and returns null when no instance matches.
        /// </summary>
        private static ManagementObject FindProduct()
        {
            using (var productClass = new ManagementClass(SCOPE, "AntiVirusProduct", null))
                return productClass.GetInstances().Cast<ManagementObject>()
                    .FirstOrDefault(p => INSTANCE_GUID.Equals(p["instanceGuid"] as string, StringComparison.OrdinalIgnoreCase));
        }
    }
}
