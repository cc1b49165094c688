/*
 * Handles a console command that reports comfort for the local player. It builds one Comfort
 * report and prints several lines from it: the current and best-reached values, a shelter warning,
 * the reachable maximum and any suggestions. Say sends each line to the console when the command
 * came with a context, and to the plugin log otherwise.
 */
namespace EvleNo
{
    internal static class ComfortCommand
    {
        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            var player = Player.m_localPlayer;
            // Without a local player there is nothing to measure, so the command prints one line
            // and stops.
            if (player == null)
            {
                Say(args, "Load into a world with a character first.");
                return;
            }
            var report = Comfort.Build(player);
            Say(args, $"Comfort here {report.Current}, best so far {report.MaxReached:0} " +
                      "(Comfort is King needs 20).");
            if (!report.InShelter)
            {
                Say(args, "  You are not under a roof: pieces only count in a shelter.");
            }
            Say(args, $"  With the pieces you know, the most you can reach is {report.BestKnown}." +
                      (report.Locked > 0 ? $" Pieces you haven't unlocked yet add up to {report.Locked} more." : ""));
            // The early return also skips the "Within 10 m" header, so that header only appears
            // when at least one suggestion follows it.
            if (report.Suggestions.Count == 0)
            {
                Say(args, "  Nothing you know would raise it here.");
                return;
            }
            Say(args, "  Within 10 m, add:");
            foreach (var suggestion in report.Suggestions)
            {
                Say(args, "    " + Comfort.Describe(suggestion));
            }
        }

        private static void Say(Terminal.ConsoleEventArgs args, string text)
        {
            // Both a null args and a null Context fall back to the log, so output from a call made
            // without a console still shows up somewhere.
            if (args?.Context != null)
            {
                args.Context.AddString(text);
            }
            else
            {
                Plugin.Log.LogInfo(text);
            }
        }
    }
}
