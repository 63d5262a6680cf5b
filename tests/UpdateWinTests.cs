using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Update.Win;
using Xunit;

namespace Tests
{
    public class UpdateWinTests : IDisposable
    {
        private readonly string _update = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update");

        public void Dispose()
        {
            if (Directory.Exists(_update))
                Directory.Delete(_update, true);
        }

        private string Installer(string name, DateTime written)
        {
            string path = Path.Combine(_update, name);
            // The script drops a marker next to itself, so the test can tell which installer was
            // started.
            File.WriteAllText(path, "#!/bin/sh\ntouch \"$0.ran\"\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            // The last-write time decides which installer counts as newest; the content of both is
            // the same.
            File.SetLastWriteTimeUtc(path, written);
            return path;
        }

        [Fact]
        public void StartsTheNewestInstaller()
        {
            Directory.CreateDirectory(_update);
            string older = Installer("setup-1.sh", DateTime.UtcNow.AddHours(-1));
            string newer = Installer("setup-2.sh", DateTime.UtcNow);

            new WinUpdateHandler().StartApplicationUpdate();

            Assert.True(SpinWait.SpinUntil(() => File.Exists(newer + ".ran"), 10000));
            Assert.False(File.Exists(older + ".ran"));
        }

        [Fact]
        public void StartsNothingWithoutInstaller()
        {
            // The first call runs with no update directory at all, the second with an empty one;
            // neither may create a file.
            new WinUpdateHandler().StartApplicationUpdate();
            Directory.CreateDirectory(_update);
            new WinUpdateHandler().StartApplicationUpdate();
            Assert.Empty(Directory.GetFiles(_update));
        }
    }
}
