/*
 * Binds per-skill death-loss shares and XP multipliers into the config, and applies them through
 * two Harmony prefixes on Skills. On first setup it can take its defaults from the SkillLoss mod's
 * config file. Bind must run before either prefix fires, because the public entries stay null
 * until then. The dictionaries hold only the enum's declared skills; any other skill id falls back
 * to the "Other skills" entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

/// <summary>
/// Per-skill shares of the game's death skill loss, and per-skill XP multipliers.
///
/// Loss amounts are per skill: 0 keeps the skill, 1 is the game's normal loss, and the value multiplies
/// that loss. XP amounts multiply the gain, so 2 is double XP.
/// </summary>
internal static class SkillSettings
{
    internal static ConfigEntry<bool> LossEnabled = null!;
    internal static ConfigEntry<bool> XpEnabled = null!;
    internal static ConfigEntry<float> OtherLoss = null!;
    internal static ConfigEntry<float> OtherXp = null!;

    private static readonly Dictionary<Skills.SkillType, ConfigEntry<float>> Loss = new();
    private static readonly Dictionary<Skills.SkillType, ConfigEntry<float>> Xp = new();

    private const string LossSection = "6 - Skill loss on death";
    private const string XpSection = "7 - Skill XP";

    /// <summary>
    /// Gives direct access to the private skill dictionary, so the death prefix can change each
    /// Skill's level in place.
    /// </summary>
    private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
        AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

    private static readonly AccessTools.FieldRef<Skills, Player> Owner =
        AccessTools.FieldRefAccess<Skills, Player>("m_player");

    /// <summary>
    /// Enum.GetValues yields only declared members, so skill ids added by other mods never appear
    /// here.
    /// </summary>
    private static IEnumerable<Skills.SkillType> VanillaSkills()
    {
        return Enum.GetValues(typeof(Skills.SkillType)).Cast<Skills.SkillType>()
            .Where(s => s != Skills.SkillType.None && s != Skills.SkillType.All);
    }

    private static string Label(Skills.SkillType skill)
    {
        // Puts a space where a lowercase letter meets an uppercase one, so a name like RunFast
        // becomes "Run Fast". A run of capitals is not split.
        return Regex.Replace(skill.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
    }

    /// <summary>
    /// Binds every setting. When the file holds this section neither as "6 - Skill loss on death" nor
    /// as "5 - Skill loss on death", the amounts of the SkillLoss mod's config are used as defaults.
    /// </summary>
    internal static void Bind(ConfigFile config, Func<string, AcceptableValueBase?, ConfigDescription> synced)
    {
        // The text is read before any Bind call writes the file, so the header check sees only
        // what was already on disk. If either the current or the "5 -" section header is present,
        // imported stays null and every default is 1.
        var existing = File.Exists(config.ConfigFilePath)
            ? File.ReadAllText(config.ConfigFilePath)
            : "";
        var imported = !existing.Contains("[6 - Skill loss on death]") && !existing.Contains("[5 - Skill loss on death]")
            ? ReadSkillLossConfig()
            : null;

        LossEnabled = config.Bind(LossSection, "Enabled", true,
            synced("Use the per-skill amounts in this section when a player dies, instead of the game's own skill loss.", null));
        XpEnabled = config.Bind(XpSection, "Enabled", true,
            synced("Use the per-skill XP multipliers in this section.", null));

        foreach (var skill in VanillaSkills())
        {
            var label = Label(skill);
            // The lookup key is kind plus "|" plus label, for example "Loss|Run Fast". The
            // imported amount only sets the default, so a value already stored in this file still
            // wins.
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
            synced("XP multiplier for skills added by other mods.", new AcceptableValueRange<float>(0f, 10f)));

        // imported has entries only when the SkillLoss file existed and at least one of its lines
        // parsed.
        if (imported is { Count: > 0 })
        {
            Plugin.Log.LogInfo($"Copied {imported.Count} skill settings from Mirfin.SkillLoss.cfg into this config.");
        }
    }

    private static float LossFor(Skills.SkillType skill)
    {
        // Any skill not bound above, such as one added by another mod, uses OtherLoss.
        return Loss.TryGetValue(skill, out var entry) ? entry.Value : OtherLoss.Value;
    }

    private static float XpFor(Skills.SkillType skill)
    {
        return Xp.TryGetValue(skill, out var entry) ? entry.Value : OtherXp.Value;
    }

    /// <summary>
    /// The loss and XP amounts out of the SkillLoss mod's config, if that file exists.
    /// </summary>
    private static Dictionary<string, float> ReadSkillLossConfig()
    {
        var amounts = new Dictionary<string, float>();
        var file = Path.Combine(Paths.ConfigPath, "Mirfin.SkillLoss.cfg");
        if (!File.Exists(file))
        {
            return amounts;
        }

        string? section = null;
        // Only lines under a section whose title starts with "Loss" or "XP" are read. Any other
        // section sets section to null, so its lines are skipped until the next matching header.
        foreach (var line in File.ReadAllLines(file))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                var title = trimmed.Substring(1, trimmed.Length - 2);
                section = title.StartsWith("Loss") ? "Loss" : title.StartsWith("XP") ? "XP" : null;
                continue;
            }

            if (section == null || trimmed.StartsWith("#"))
            {
                continue;
            }

            var equals = trimmed.IndexOf('=');
            // Skips lines with no '=' and lines that start with '='.
            if (equals <= 0)
            {
                continue;
            }

            var key = trimmed.Substring(0, equals).Trim();
            // The invariant culture makes "0.5" parse the same on any system locale. Unparsable
            // values are dropped, and a repeated key keeps its last value.
            if (float.TryParse(trimmed.Substring(equals + 1).Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
            {
                amounts[section + "|" + key] = amount;
            }
        }

        return amounts;
    }

    private static float Imported(Dictionary<string, float>? imported, string kind, string name, float fallback)
    {
        return imported != null && imported.TryGetValue(kind + "|" + name, out var amount) ? amount : fallback;
    }

    /// <summary>
    /// Lowers each skill by the game's death factor times its configured amount and clears its
    /// accumulator. The vanilla method is skipped.
    /// </summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills))]
    internal static class DeathLoss
    {
        /// <summary>
        /// Returning true when loss is disabled lets the game's own method run. Otherwise it
        /// returns false, and the game's loss is fully replaced.
        /// </summary>
        private static bool Prefix(Skills __instance, float factor)
        {
            if (!LossEnabled.Value)
            {
                return true;
            }

            var any = false;
            foreach (var pair in SkillData(__instance))
            {
                var amount = LossFor(pair.Key);
                // A zero amount leaves the skill untouched, including its accumulator.
                if (amount <= 0f)
                {
                    continue;
                }

                var data = pair.Value;
                // For example, level 40 with factor 0.05 and amount 0.5 loses 40 × 0.05 × 0.5 = 1,
                // leaving 39. An amount of 2 doubles the game's loss.
                data.m_level -= data.m_level * factor * amount;
                data.m_accumulator = 0f;
                any = true;
            }

            var player = Owner(__instance);
            // The lowered-skills message appears only if at least one skill actually dropped and
            // the Skills object has a player.
            if (any && player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
            }

            return false;
        }
    }

    /// <summary>
    /// Scales every skill gain by the skill's XP multiplier.
    /// </summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    internal static class XpGain
    {
        /// <summary>
        /// Multiplies the gain factor before RaiseSkill uses it. For example, factor 1 with
        /// multiplier 2 becomes 2, and a multiplier of 0 gives no gain.
        /// </summary>
        private static void Prefix(Skills.SkillType skillType, ref float factor)
        {
            if (XpEnabled.Value)
            {
                factor *= XpFor(skillType);
            }
        }
    }
}
