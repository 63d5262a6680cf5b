using System;
using System.IO;
using Brabevik;
using Brabevik.Logging;
using Brabevik.Windows;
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
        public void FontTypeInitializerFailureIsFoundInInnerChain()
        {
            var font = new TypeInitializationException("System.Windows.Media.FontFamily", new IOException());
            Assert.True(RepairFonts.IsFontTypeIntializerException(new Exception("a", new InvalidOperationException("b", font))));
            Assert.False(RepairFonts.IsFontTypeIntializerException(new TypeInitializationException("Other.Type", null)));
            Assert.False(RepairFonts.IsFontTypeIntializerException(new Exception("System.Windows.Media.FontFamily")));
        }
    }
}
