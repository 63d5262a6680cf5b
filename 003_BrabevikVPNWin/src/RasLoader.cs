using System;
using System.IO;
using System.Reflection;
using Brabevik.FileSystem;
using Brabevik.Info;

namespace Brabevik.VPN.Win
{
    public static class RasLoader
    {
        private static readonly object _lock = new object();
        private static Assembly _rasAssembly;

        /// <summary>
        /// Must run before any DotRas type is touched, or the runtime tries to bind DotRas from the
        /// probe path and fails before this handler is registered.
        /// </summary>
        public static void HookAssemblyResolve()
        {
            // Each call adds another handler; a second call does no harm, because every handler
            // returns the same loaded assembly.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {

                // Only DotRas requests are answered here; returning null lets the default probing
                // and other handlers deal with everything else.
                if (args.Name.ToLower().Contains("dotras"))
                {
                    lock (_lock)
                        return _rasAssembly ?? (_rasAssembly = LoadRasDLL());
                }
                return null;
            };
        }

        private static Assembly LoadRasDLL()
        {
            string dir = PathHelper.Combine(AppInfo.AppDirectory, "Providers", "DotRas", "Lib");
            string assemblyName = "DotRas.Win8.dll";
            // Any OS not listed, including Win8 and later, falls through to the Win8 build.
            switch (Platform.OSVersion)
            {
                case Brabevik.Info.OperatingSystem.XP:
                    assemblyName = "DotRas.XP.dll";
                    break;
                case Brabevik.Info.OperatingSystem.Vista:
                    assemblyName = "DotRas.Win2K8.dll";
                    break;
                case Brabevik.Info.OperatingSystem.Win7:
                    assemblyName = "DotRas.Win7.dll";
                    break;
            }

            var fullPath = Path.Combine(dir, assemblyName);
            Console.WriteLine("Loading {0}", fullPath);
            // Loading from bytes means the DLL file is not held open, but the assembly has no load
            // location, and each call loads a fresh copy, so the handler keeps the first.
            return Assembly.Load(File.ReadAllBytes(fullPath));
        }
    }
}
