using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using EvleNo.Example;
using UnityEngine;
using Xunit;

// Harmony patches and the stand-ins' statics are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvleNo.Tests
{
    // The plugin started as the start starts it: a fresh stand-in world, a fresh config folder
    // (prepare may put files in it first) and the given stand-in mods installed. Dispose unloads it.
    public sealed class Started : IDisposable
    {
        public Start Start { get; }
        public string Folder => Start.ConfigFolder;

        public Started(params string[] guids) : this(null, guids) { }

        public Started(Action<string> prepare, params string[] guids)
        {
            Host.Reset();
            // A fresh game: its console has only the commands registered from now on, the wind
            // blows at full strength and Epic Loot has no loot tables.
            Terminal.commands.Clear();
            Windmill.s_windIntensity = 1f;
            EpicLoot.LootRoller.LootTables.Clear();
            string folder = Path.Combine(Path.GetTempPath(), "evleno-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            prepare?.Invoke(folder);
            Start = Start.Load(folder, guids);
            Assert.NotNull(Start.Log);
        }

        // What the plugin logged at that level, in order.
        public List<string> Lines(LogLevel level) => Start.Log.Lines.Where(l => l.Level == level).Select(l => l.Text).ToList();

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Start.Frame();
        }

        public void Dispose()
        {
            Start.Unload();
            Host.Reset();
            Directory.Delete(Folder, true);
        }
    }
}
