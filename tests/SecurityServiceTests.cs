using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class SecurityServiceTests
    {
        [Fact]
        public async Task RunModeHostsTheServices()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SecurityService.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--run")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };

            using (var process = Process.Start(info))
            {
                try
                {
                    var ready = Task.Run(() =>
                    {
                        string line;
                        while ((line = process.StandardOutput.ReadLine()) != null)
                            if (line == "Press a key to exit")
                                return true;
                        return false;
                    });
                    Assert.True(await Task.WhenAny(ready, Task.Delay(60000)) == ready);
                    Assert.True(await ready);
                    Assert.False(process.HasExited);
                }
                finally
                {
                    process.Kill();
                }
            }
        }
    }
}
