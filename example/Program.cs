using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace EvleNo.Example
{
    // dotnet run --project example -- [--config FOLDER] [GUID ...]
    // Loads EvleNo with the given stand-in mods installed, runs a few frames, prints what it
    // logged and wrote, and unloads it.
    public static class Program
    {
        public static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "--config");
            string folder = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
            string[] guids = args.Where((_, i) => at < 0 || (i != at && i != at + 1)).ToArray();
            Start start = Start.Load(folder, guids);
            if (start.Log == null)
                return 1;
            for (int i = 0; i < 5; i++)
                start.Frame();
            start.Unload();
            int warnings = start.Log.Lines.Count(l => l.Level == LogLevel.Warning);
            int errors = start.Log.Lines.Count(l => l.Level == LogLevel.Error);
            System.Console.WriteLine($"EvleNo logged {start.Log.Lines.Count} lines: {warnings} warnings, {errors} errors.");
            System.Console.WriteLine($"Config folder {start.ConfigFolder}: " + string.Join(", ", Directory.GetFiles(start.ConfigFolder).Select(Path.GetFileName)));
            return errors == 0 ? 0 : 1;
        }
    }
}
