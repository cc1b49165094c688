namespace EvleNo
{
    using BepInEx.Configuration;
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// Per skill settings for skill XP and skill loss on death. One setting per vanilla skill,
    /// one slot for skills added by other mods (their names aren't known at compile time).
    internal static class SkillSettings
    {
        /// <summary>
        /// These are assigned in Bind, and the patches read them, so Bind must run before any skill
        /// is lowered or raised.
        /// </summary>
        internal static ConfigEntry<bool> LossEnabled;
        internal static ConfigEntry<bool> XpEnabled;
        internal static ConfigEntry<float> OtherLoss;
        internal static ConfigEntry<float> OtherXp;

        private const string LossSection = "5 - Skill loss on death";
        private const string XpSection = "6 - Skill XP";

        /// <summary>
        /// Vanilla skills have their own entry; anything missing from these maps falls back to the
        /// Other settings.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, ConfigEntry<float>> Loss = new Dictionary<Skills.SkillType, ConfigEntry<float>>();
        private static readonly Dictionary<Skills.SkillType, ConfigEntry<float>> Xp = new Dictionary<Skills.SkillType, ConfigEntry<float>>();

        // Skills keeps these privately; reading them avoids a copy of the data.
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
            AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
        private static readonly AccessTools.FieldRef<Skills, Player> Owner =
            AccessTools.FieldRefAccess<Skills, Player>("m_player");

        /// Every skill the game defines (not None or All), in enum order.
        private static IEnumerable<Skills.SkillType> VanillaSkills() =>
            Enum.GetValues(typeof(Skills.SkillType)).Cast<Skills.SkillType>()
                .Where(s => s != Skills.SkillType.None && s != Skills.SkillType.All);

        /// "AxeBattleaxes" (an enum name) -> "Axe Battleaxes" (what the config file shows).
        private static string Label(Skills.SkillType skill) =>
            Regex.Replace(skill.ToString(), "(?<=[a-z])(?=[A-Z])", " ");

        /// <summary>
        /// Registers the settings. Values from the older skill config file are copied over
        /// the first time, so nobody loses what they had set.
        /// </summary>
        internal static void Bind(ConfigFile config, Func<string, AcceptableValueBase, ConfigDescription> synced)
        {
            // Importing happens only when this config doesn't exist yet or has no loss section.
            // Once it is saved, the old file is never read again.
            Dictionary<string, float> imported = !File.Exists(config.ConfigFilePath) ||
                !File.ReadAllText(config.ConfigFilePath).Contains("[" + LossSection + "]")
                ? ReadSkillLossConfig() : null;

            // Sections 5 and 6, so the skills sort directly under the other settings.
            LossEnabled = config.Bind(LossSection, "Enabled", true,
                synced("Use the per-skill amounts below when a player dies, instead of the game's own skill loss.", null));
            XpEnabled = config.Bind(XpSection, "Enabled", true,
                synced("Use the per-skill XP multipliers below.", null));
            foreach (var skill in VanillaSkills())
            {
                var label = Label(skill);
                // Labels must match the key names in the old file, since imported values are
                // looked up by "Loss|Label".
                Loss[skill] = config.Bind(LossSection, label, Imported(imported, "Loss", label, 1f),
                    synced("Share of the game's death skill loss. 0 = no loss, 0.5 = half, 1 = the game's normal loss.",
                        new AcceptableValueRange<float>(0f, 2f)));
                Xp[skill] = config.Bind(XpSection, label, Imported(imported, "XP", label, 1f),
                    synced("XP multiplier. 1 = normal, 2 = double, 5 = five times.",
                        new AcceptableValueRange<float>(0f, 10f)));
            }
            OtherLoss = config.Bind(LossSection, "Other skills", 1f,
                synced("Skills added by other mods. 0 = no loss, 1 = the game's normal loss.",
                    new AcceptableValueRange<float>(0f, 2f)));
            OtherXp = config.Bind(XpSection, "Other skills", 1f,
                synced("XP multiplier for skills added by other mods.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Import is null when skipped, and empty when the old file is absent or has no usable
            // lines.
            if (imported != null && imported.Count > 0)
            {
                Plugin.Log.LogInfo($"Copied {imported.Count} skill settings from ExampleAuthor.SkillLoss.cfg into this config.");
            }
        }

        /// <summary>The share of the game's loss for this skill (other mods' skills use the Other setting).</summary>
        private static float LossFor(Skills.SkillType skill) =>
            Loss.TryGetValue(skill, out var entry) ? entry.Value : OtherLoss.Value;

        private static float XpFor(Skills.SkillType skill) =>
            Xp.TryGetValue(skill, out var entry) ? entry.Value : OtherXp.Value;

        /// <summary>Reads the old per-skill config file into "Loss|Name" and "XP|Name" keys.</summary>
        private static Dictionary<string, float> ReadSkillLossConfig()
        {
            var result = new Dictionary<string, float>();
            // The old file path is fixed under the BepInEx config folder.
            var path = Path.Combine(BepInEx.Paths.ConfigPath, "ExampleAuthor.SkillLoss.cfg");
            if (!File.Exists(path))
            {
                return result;
            }
            string section = null;
            foreach (var line in File.ReadAllLines(path))
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    var name = trimmed.Substring(1, trimmed.Length - 2);
                    // Section names are matched by prefix, so any section starting with "Loss" or
                    // "XP" feeds the same kind; keys from other sections are ignored.
                    section = name.StartsWith("Loss") ? "Loss" : name.StartsWith("XP") ? "XP" : null;
                    continue;
                }
                if (section == null || trimmed.StartsWith("#"))
                {
                    continue;
                }
                var cut = trimmed.IndexOf('=');
                // Invariant culture is used so "0.5" parses the same on machines with a comma
                // decimal separator; unparsable values are dropped.
                if (cut > 0 && float.TryParse(trimmed.Substring(cut + 1).Trim(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    // A later duplicate key overwrites an earlier one.
                    result[section + "|" + trimmed.Substring(0, cut).Trim()] = value;
                }
            }
            return result;
        }

        private static float Imported(Dictionary<string, float> imported, string kind, string name, float fallback) =>
            imported != null && imported.TryGetValue(kind + "|" + name, out var value) ? value : fallback;

        /// <summary>Lowers each skill by its own share of the game's loss; skills with no share keep their level.</summary>
        [HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills))]
        internal static class DeathLoss
        {
            private static bool Prefix(Skills __instance, float factor)
            {
                // When disabled, vanilla runs untouched.
                if (!LossEnabled.Value)
                {
                    return true;
                }
                var lowered = false;
                foreach (var entry in SkillData(__instance))
                {
                    var share = LossFor(entry.Key);
                    if (share <= 0f)
                    {
                        continue;
                    }
                    var skill = entry.Value;
                    // Each skill loses a share of its own level. For example, level 50, factor
                    // 0.05 and share 0.5 lose 1.25, leaving 48.75. A share of 2 doubles the loss.
                    skill.m_level -= skill.m_level * factor * share;
                    // Partial progress toward the next level is lost along with the levels.
                    skill.m_accumulator = 0f;
                    lowered = true;
                }
                var player = Owner(__instance);
                if (lowered && player != null)
                {
                    // The message is shown only if at least one skill was lowered.
                    player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
                }
                // Always skips vanilla, so the loss isn't applied twice.
                return false;
            }
        }

        /// <summary>Scales skill XP by the skill's multiplier.</summary>
        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        internal static class XpGain
        {
            private static void Prefix(Skills.SkillType skillType, ref float factor)
            {
                if (XpEnabled.Value)
                {
                    // A multiplier of 0 stops the skill from gaining any XP.
                    factor *= XpFor(skillType);
                }
            }
        }
    }
}
