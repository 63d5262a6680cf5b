using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Brabevik.Hardware
{
    public static class UniqueID
    {
        /// <summary>
        /// A hex SHA-256 digest of the machine's name, processor count, bitness and network
        /// adapter addresses, so it is the same on every call on one machine.
        /// </summary>
        public static string GenerateUniqueHardwareID()
        {
            // Adapters without an address are left out, and the rest are sorted ordinally so
            // enumeration order cannot change the digest.
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(m => m.Length > 0)
                .OrderBy(m => m, StringComparer.Ordinal);
            // A new machine name, processor count or adapter changes the ID.
            string facts = String.Join("|", new[] { Environment.MachineName, Environment.ProcessorCount.ToString(), Environment.Is64BitOperatingSystem.ToString() }.Concat(macs));

            using (var sha = SHA256.Create())
                return String.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(facts)).Select(b => b.ToString("x2")));
        }
    }
}
