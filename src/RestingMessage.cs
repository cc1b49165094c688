/*
 * After each environment status update for the local player, shows a comfort message when resting
 * begins. s_wasResting keeps the previous state, so only the change from not resting to resting
 * triggers it. s_lastShown and the configured cooldown limit how often the message can appear. The
 * message lists up to the configured number of suggestions from Comfort.Build and points to the
 * console command when there are more.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EvleNo
{
    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    internal static class RestingMessage
    {
        private static bool s_wasResting;
        /// <summary>
        /// Starts far in the past so the cooldown doesn't hold back the first rest.
        /// </summary>
        private static float s_lastShown = -10000f;

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            bool resting = __instance.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting);
            bool started = resting && !s_wasResting;
            // Updated before the checks, so a start that the setting or the cooldown suppresses is
            // used up and won't show later during the same rest.
            s_wasResting = resting;
            if (!started || !Plugin.ComfortRestingMessage.Value || Time.time - s_lastShown < Plugin.ComfortMessageCooldown.Value)
            {
                return;
            }
            s_lastShown = Time.time;

            var report = Comfort.Build(__instance);
            string text = $"Comfort {report.Current} (best so far {report.MaxReached:0}, Comfort is King needs 20)";
            if (report.Suggestions.Count > 0)
            {
                text += "\nTo raise it: " + string.Join(", ", report.Suggestions.Take(Plugin.ComfortSuggestions.Value).Select(Comfort.Describe));
                // Suggestions are cut to the configured count, e.g. 5 of 8 are shown, followed by
                // a pointer to the full list.
                if (report.Suggestions.Count > Plugin.ComfortSuggestions.Value)
                {
                    text += ", ... (/comfort lists all)";
                }
            }
            __instance.Message(MessageHud.MessageType.TopLeft, text);
        }
    }
}
