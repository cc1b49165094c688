/*
 * Registers the comfort console command and reads the highest comfort the player profile has
 * recorded, for the comfort report.
 */
using System;

namespace EvleNo;

internal static class ComfortHelper
{
    internal const string OriginalModId = "com.sampleauthor.comforthelper";

    internal static void RegisterCommand()
    {
        new Terminal.ConsoleCommand("comfort", "Your comfort here and the pieces that would raise it (EvleNo)",
            ComfortCommand.Run);
    }

    /// <summary>
    /// Returns 0 when no game, profile, achievement or stat is found.
    /// </summary>
    internal static float MaxComfort()
    {
        Achievement achievement = null;
        if (Achievements.m_instance != null)
        {
            foreach (AchievementList list in Achievements.m_instance.m_achievementLists)
            {
                foreach (Achievement candidate in list.m_achievements)
                {
                    // The last match across all lists wins.
                    if (candidate != null && candidate.m_id == "GrindComfort")
                    {
                        achievement = candidate;
                    }
                }
            }
        }

        PlayerProfile profile = Game.instance?.GetPlayerProfile();
        if (profile == null || achievement == null)
        {
            return 0f;
        }
        // The achievement's difficulty requirement picks which stats entry holds the recorded
        // HighestComfort.
        PlayerProfile.PlayerStats stats = profile.m_playerStats[(int)achievement.m_difficultyRequirement];
        return stats != null && stats.m_stats.TryGetValue(PlayerStatType.HighestComfort, out float best) ? best : 0f;
    }

    internal static readonly Type[] Patches = { typeof(ComfortTabPatches), typeof(RestingMessage) };
}
