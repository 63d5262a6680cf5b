using System;
using System.IO;
using Brabevik;
using Brabevik.Logging;
using Brabevik.Windows;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SharedLibraryTests
    {
        [Fact]
        public void LogWritesConfiguredFormatAboveLevelOnFlush()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            var echo = new StringWriter();
            LogC.Flush(); // lines that other tests left in the buffer
            Log.BasicConfigure(file, "{Category,10}|{LevelName}|{Message}|{InterestingObjects}", null, LoggingLevel.INFO, echo);

            Log.Info("VPN", "server {0}", "a.example");
            Log.Objects(LoggingLevel.DEBUG, "DIALER", new { State = 1 }, "left out");
            Log.Objects(LoggingLevel.ERROR, "DIALER", new { State = 2, Code = "x" }, "failed");
            Assert.False(File.Exists(file));

            LogC.Flush();
            Assert.Equal(new[] { "       VPN|INFO|server a.example|", "    DIALER|ERROR|failed|State=2, Code=x" }, File.ReadAllLines(file));
            Assert.Equal(File.ReadAllText(file), echo.ToString());
        }

        public class Sample : Loadable<Sample>
        {
            public string Name { get; set; }
        }

        public class Missing : Loadable<Missing>
        {
            public string Name { get; set; }
        }

        [Fact]
        public void LoadableReadsXmlOrMakesNew()
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample.xml"), "<Sample><Name>Ann</Name></Sample>");
            Assert.Equal("Ann", Sample.Instance.Name);
            Assert.Null(Missing.Instance.Name);
        }

        [Fact]
        public void RemoveInvalidCharactersDropsEachInvalidCharacter()
        {
            Assert.Equal("arial.ttf", RepairFonts.RemoveInvalidCharacters("ar/i/al.ttf"));
            Assert.Equal("arial.ttf", RepairFonts.RemoveInvalidCharacters("arial.ttf"));
        }

        [Fact]
        public void RepairKeepsFontEntryHoldingFullPath()
        {
            const string fontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
            string font = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ttf");
            File.WriteAllText(font, "");
            using (var fonts = Registry.LocalMachine.CreateSubKey(fontsKey))
                fonts.SetValue("Test (TrueType)", font);
            try
            {
                new RepairFonts().Repair();
            }
            catch (Exception)
            {
                // the font folder, font cache services and broadcast are Windows-only
            }
            Assert.Equal(font, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + fontsKey, "Test (TrueType)", null));
            using (var fonts = Registry.LocalMachine.OpenSubKey(fontsKey, true))
                fonts.DeleteValue("Test (TrueType)", false);
            File.Delete(font);
        }

        [Fact]
        public void FontTypeInitializerFailureIsFoundInInnerChain()
        {
            var font = new TypeInitializationException("System.Windows.Media.FontFamily", new IOException());
            Assert.True(RepairFonts.IsFontTypeIntializerException(new Exception("a", new InvalidOperationException("b", font))));
            Assert.False(RepairFonts.IsFontTypeIntializerException(new TypeInitializationException("Other.Type", null)));
            Assert.False(RepairFonts.IsFontTypeIntializerException(new Exception("System.Windows.Media.FontFamily")));
        }
    }
}
