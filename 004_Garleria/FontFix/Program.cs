using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Brabevik.Info;
using Brabevik.Logging;
using Brabevik.Windows;

namespace Brabevik.WPF.FontFix
{
    /// <summary>
    /// Repairs the system fonts (see RepairFonts), then starts the program named by the first
    /// argument with the rest.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            Log.BasicConfigure(Path.Combine(AppInfo.LogDirectory, "fontfix.log"), "{Asctime} : {Category,10} : {LevelName} : {Message} : {InterestingObjects}");
            LogC.FileName = "fontfix";

            var repairFonts = new RepairFonts();
            repairFonts.OnUpdateStatus += s => Log.Info("REPAIR FONTS", s);
            // A failed repair is only logged, so the target program still starts.
            try
            {
                repairFonts.Repair();
            }
            catch (Exception e)
            {
                Log.Exception("REPAIR FONTS", e);
            }

            if (args.Length > 0)
                Process.Start(args[0], String.Join(" ", args.Skip(1)));
            // LogC only buffers lines; without this Flush nothing from the run reaches the file.
            LogC.Flush();
        }
    }
}
