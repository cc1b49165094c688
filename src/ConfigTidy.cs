using System;
using System.IO;
using System.Linq;
using BepInEx;

namespace EvleNo
{
    // Two tidies of other mods' config files, for warnings those mods give at every start:
    //
    // - LetMeTameYou's default tame list: comment lines with a tab in them get two spaces for
    //   each tab instead, and nothing else changes.
    //
    // - StarLevelSystem's location resets: the berry bushes are taken out of its Berries group,
    //   but only when its Foraging group already covers them.
    static class ConfigTidy
    {
        internal static void Run()
        {
            Try("LetMeTameYou tame list", TameListTabs);
            Try("StarLevelSystem location resets", BerryBushes);
        }

        static void Try(string what, Action fix)
        {
            // Each tidy fails on its own, so one that throws does not stop the other. The
            // innermost exception's message is logged.
            try { fix(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Config tidy ({what}) skipped: {ex.GetBaseException().Message}"); }
        }

        static void TameListTabs()
        {
            string path = Path.Combine(Paths.ConfigPath, "LetMeTameYou_DefaultTameList.yml");
            if (!File.Exists(path)) return;
            string content = File.ReadAllText(path);
            // The file is left untouched, and unwritten, when it has no tab at all.
            if (content.IndexOf('\t') < 0) return;

            // The file is split on '\n' and joined with '\n', so "\r\n" endings keep their '\r'
            // and come back as they were.
            string[] lines = content.Split('\n');
            int changed = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                // Only comment lines change: "\t# x" becomes "  # x", while tabs in data lines are
                // left as they are.
                if (lines[i].IndexOf('\t') >= 0 && lines[i].TrimStart(' ', '\t').StartsWith("#"))
                {
                    lines[i] = lines[i].Replace("\t", "  ");
                    changed++;
                }
            }
            // The file is written only when a line changed.
            if (changed == 0) return;
            File.WriteAllText(path, string.Join("\n", lines));
            Plugin.Log.LogInfo($"Config tidy: replaced tabs with spaces in {changed} comment lines of LetMeTameYou_DefaultTameList.yml, so LetMeTameYou stops warning about them.");
        }

        static readonly string[] Bushes = { "RaspberryBush", "BlueberryBush", "CloudberryBush" };

        static void BerryBushes()
        {
            string path = Path.Combine(Paths.ConfigPath, "StarLevelSystem", "LocationResetSettings.yaml");
            if (!File.Exists(path)) return;
            var lines = File.ReadAllLines(path).ToList();

            // Only when the Foraging group is there, is not commented out and lists $Pickable,
            // which already covers those bushes. Otherwise Berries is left standing.
            bool covered = false;
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].Trim() == "Foraging:" && !lines[i].TrimStart().StartsWith("#"))
                    for (int j = i + 1; j < lines.Count && (lines[j].StartsWith("    ") || lines[j].Trim().Length == 0); j++)
                        if (lines[j].Trim() == "- $Pickable") covered = true;
            if (!covered) return;

            var removed = new System.Collections.Generic.List<string>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim() != "Berries:" || lines[i].TrimStart().StartsWith("#")) continue;
                // The indent counts leading whitespace characters, tabs and spaces alike.
                int indent = lines[i].Length - lines[i].TrimStart().Length;
                for (int j = i + 1; j < lines.Count; j++)
                {
                    string next = lines[j];
                    int nextIndent = next.Length - next.TrimStart().Length;
                    // The Berries block ends at the first non-blank line indented no deeper than
                    // "Berries:" itself.
                    if (next.Trim().Length > 0 && nextIndent <= indent) break;
                    // Only "- Name" items are matched, and only when the name equals a bush name
                    // exactly.
                    string item = next.Trim().StartsWith("- ") ? next.Trim().Substring(2).Trim() : null;
                    if (item != null && Array.IndexOf(Bushes, item) >= 0)
                    {
                        removed.Add(item);
                        lines.RemoveAt(j);
                        // RemoveAt moves the next line into j, so j steps back to look at it.
                        j--;
                    }
                }
            }
            if (removed.Count == 0) return;
            File.WriteAllLines(path, lines);
            Plugin.Log.LogInfo($"Config tidy: took {string.Join(", ", removed.ToArray())} out of StarLevelSystem's Berries group; its Foraging group already resets them, so nothing changes and it stops warning.");
        }
    }
}
