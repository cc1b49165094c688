/*
 * Dims the particles and lights spawned by hit, status, weapon and impact effects. Harmony
 * prefixes on the game methods that fire those effects store the running instance in a
 * thread-static context field, and finalizers restore the previous value afterwards. A postfix on
 * EffectList.Create asks Of which context, if any, owns the list being created. It then scales the
 * colour, size and light intensity of what was spawned using the plugin's dim settings. Effect
 * lists created outside every patched call are never touched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace EvleNo;

internal static class CombatEffects
{
    /// <summary>
    /// Field references to private owner fields, used by Of to tell whether a Player caused an
    /// attack, projectile or area hit.
    /// </summary>
    private static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
    private static readonly AccessTools.FieldRef<Aoe, Character> AreaOwner = AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Attacker = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    /// <summary>
    /// Caches the m_tickEffect field per concrete status effect type, null included, so reflection
    /// runs once per type.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo> TickFields = new();

    /// <summary>
    /// Each thread has its own copy, starting null; a field is set only while a matching patched
    /// method runs.
    /// </summary>
    [ThreadStatic] private static Character hitCharacter;
    [ThreadStatic] private static StatusEffect status;
    [ThreadStatic] private static Attack attack;
    [ThreadStatic] private static Projectile projectile;
    [ThreadStatic] private static Aoe area;

    internal static readonly Type[] Patches =
    {
        typeof(CreatureHits), typeof(StatusStart), typeof(StatusTick), typeof(Weapons),
        typeof(Projectiles), typeof(Areas), typeof(Created)
    };

    /// <summary>
    /// A destroyed or null character fails the Unity boolean check; players count only when
    /// DimOnPlayers is on.
    /// </summary>
    private static bool Counts(Character character) => character && (!character.IsPlayer() || Plugin.DimOnPlayers.Value);

    /// <summary>
    /// With all three factors at or above 0.999 dimming would change almost nothing, so the postfix
    /// skips the work; opacity 1, brightness 0.5, size 1 is active.
    /// </summary>
    private static bool Active => Plugin.DimEnabled.Value && (
        Plugin.DimOpacity.Value < 0.999f || Plugin.DimBrightness.Value < 0.999f || Plugin.DimSize.Value < 0.999f);

    /// <summary>
    /// Returns null when the type has no m_tickEffect field or its value is not an EffectList.
    /// </summary>
    private static EffectList TickEffect(StatusEffect effect)
    {
        Type type = effect.GetType();
        if (!TickFields.TryGetValue(type, out FieldInfo field))
        {
            TickFields[type] = field = AccessTools.Field(type, "m_tickEffect");
        }
        return field?.GetValue(effect) as EffectList;
    }

    // Which kind of effect list this is.
    private enum Source { None, Status, CreatureHit, Weapon, Impact }

    /// <summary>
    /// The first context that claims the list decides, and if its setting is off the result is None
    /// even when a later context would also match. Status and creature-hit lists need a character
    /// that Counts accepts, while weapon and impact lists need a Player as owner.
    /// </summary>
    private static Source Of(EffectList list)
    {
        // Either list is accepted, whichever of the two status patches set the context.
        if (status != null && Counts(status.m_character) &&
            (list == status.m_startEffects || list == TickEffect(status)))
        {
            return Plugin.DimStatus.Value ? Source.Status : Source.None;
        }
        if (hitCharacter && Counts(hitCharacter) &&
            (list == hitCharacter.m_hitEffects || list == hitCharacter.m_critHitEffects || list == hitCharacter.m_backstabHitEffects))
        {
            return Plugin.DimCreatureHits.Value ? Source.CreatureHit : Source.None;
        }
        // GetWeapon may return null, and then only the attack's own hit effect can match.
        if (attack != null && Attacker(attack) is Player &&
            (list == attack.m_hitEffect || list == attack.GetWeapon()?.m_shared.m_hitEffect))
        {
            return Plugin.DimWeapons.Value ? Source.Weapon : Source.None;
        }
        if (projectile && ProjectileOwner(projectile) is Player && list == projectile.m_hitEffects)
        {
            return Plugin.DimImpacts.Value ? Source.Impact : Source.None;
        }
        if (area && AreaOwner(area) is Player && list == area.m_hitEffects)
        {
            return Plugin.DimImpacts.Value ? Source.Impact : Source.None;
        }
        return Source.None;
    }

    // startColor is scaled in place so shared material instances are left untouched.
    private static void Dim(ParticleSystem system, float opacity, float brightness, float size)
    {
        // MainModule is a handle, so setting its properties changes the particle system itself.
        ParticleSystem.MainModule main = system.main;
        main.startColor = Scale(main.startColor, opacity, brightness);
        main.startSizeMultiplier *= size;
    }

    /// <summary>
    /// (1, 0.5, 0.2, 1) with opacity 0.5 and brightness 0.8 becomes (0.8, 0.4, 0.16, 0.5).
    /// </summary>
    private static Color Scale(Color color, float opacity, float brightness) =>
        new(color.r * brightness, color.g * brightness, color.b * brightness, color.a * opacity);

    /// <summary>
    /// Builds a new gradient from scaled key copies with the same blend mode; a null gradient gives
    /// null.
    /// </summary>
    private static Gradient Scale(Gradient gradient, float opacity, float brightness)
    {
        if (gradient == null)
        {
            return null;
        }
        GradientColorKey[] colors = gradient.colorKeys;
        for (int i = 0; i < colors.Length; i++)
        {
            // Opacity is passed as 1 so colour keys get brightness only; transparency goes on the
            // alpha keys below.
            colors[i].color = Scale(colors[i].color, 1f, brightness);
        }
        GradientAlphaKey[] alphas = gradient.alphaKeys;
        for (int i = 0; i < alphas.Length; i++)
        {
            alphas[i].alpha *= opacity;
        }
        Gradient result = new() { mode = gradient.mode };
        result.SetKeys(colors, alphas);
        return result;
    }

    /// <summary>
    /// Each gradient mode is rebuilt with scaled colours and other modes are returned as is; for
    /// RandomColor the gradient constructor yields Gradient mode, so the mode is set back.
    /// </summary>
    private static ParticleSystem.MinMaxGradient Scale(ParticleSystem.MinMaxGradient value, float opacity, float brightness) =>
        value.mode switch
        {
            ParticleSystemGradientMode.Color => new ParticleSystem.MinMaxGradient(Scale(value.color, opacity, brightness)),
            ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(Scale(value.colorMin, opacity, brightness), Scale(value.colorMax, opacity, brightness)),
            ParticleSystemGradientMode.Gradient => new ParticleSystem.MinMaxGradient(Scale(value.gradient, opacity, brightness)),
            ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(Scale(value.gradientMin, opacity, brightness), Scale(value.gradientMax, opacity, brightness)),
            ParticleSystemGradientMode.RandomColor => new ParticleSystem.MinMaxGradient(Scale(value.gradient, opacity, brightness)) { mode = ParticleSystemGradientMode.RandomColor },
            _ => value
        };

    /// <summary>
    /// Makes the damaged character the context, so its hit, crit and backstab effects can be
    /// recognised.
    /// </summary>
    [HarmonyPatch]
    internal static class CreatureHits
    {
        [UsedImplicitly]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Character), "ApplyDamage");
            yield return AccessTools.Method(typeof(Character), "RPC_Damage");
        }

        [UsedImplicitly]
        private static void Prefix(Character __instance, out Character __state)
        {
            // Saving the previous value lets a nested patched call restore the outer character
            // instead of clearing it.
            __state = hitCharacter;
            hitCharacter = __instance;
        }

        /// <summary>
        /// Harmony finalizers run even when the method throws, so the context cannot stay set after
        /// the call.
        /// </summary>
        [UsedImplicitly]
        private static void Finalizer(Character __state) => hitCharacter = __state;
    }

    [HarmonyPatch(typeof(StatusEffect), "TriggerStartEffects")]
    internal static class StatusStart
    {
        [UsedImplicitly]
        private static void Prefix(StatusEffect __instance, out StatusEffect __state)
        {
            __state = status;
            status = __instance;
        }

        [UsedImplicitly]
        private static void Finalizer(StatusEffect __state) => status = __state;
    }

    /// <summary>
    /// Makes the SE_Burning, SE_Poison or SE_Stats effect the context during its update, so its
    /// tick effects are recognised.
    /// </summary>
    [HarmonyPatch]
    internal static class StatusTick
    {
        [UsedImplicitly]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SE_Burning), nameof(StatusEffect.UpdateStatusEffect));
            yield return AccessTools.Method(typeof(SE_Poison), nameof(StatusEffect.UpdateStatusEffect));
            yield return AccessTools.Method(typeof(SE_Stats), nameof(StatusEffect.UpdateStatusEffect));
        }

        [UsedImplicitly]
        private static void Prefix(StatusEffect __instance, out StatusEffect __state)
        {
            __state = status;
            status = __instance;
        }

        [UsedImplicitly]
        private static void Finalizer(StatusEffect __state) => status = __state;
    }

    /// <summary>
    /// Of dims this attack's effects only when the attacker is a Player.
    /// </summary>
    [HarmonyPatch]
    internal static class Weapons
    {
        [UsedImplicitly]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
            yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
        }

        [UsedImplicitly]
        private static void Prefix(Attack __instance, out Attack __state)
        {
            __state = attack;
            attack = __instance;
        }

        [UsedImplicitly]
        private static void Finalizer(Attack __state) => attack = __state;
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class Projectiles
    {
        [UsedImplicitly]
        private static void Prefix(Projectile __instance, out Projectile __state)
        {
            __state = projectile;
            projectile = __instance;
        }

        [UsedImplicitly]
        private static void Finalizer(Projectile __state) => projectile = __state;
    }

    [HarmonyPatch(typeof(Aoe), "OnHit")]
    internal static class Areas
    {
        [UsedImplicitly]
        private static void Prefix(Aoe __instance, out Aoe __state)
        {
            __state = area;
            area = __instance;
        }

        [UsedImplicitly]
        private static void Finalizer(Aoe __state) => area = __state;
    }

    [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
    internal static class Created
    {
        // Dims what was just created rather than replacing the effect.
        [UsedImplicitly]
        private static void Postfix(EffectList __instance, GameObject[] __result)
        {
            if (__result == null || __result.Length == 0 || !Active)
            {
                return;
            }
            // Outside every patched call no context is set and nothing can match, so Of is
            // skipped.
            if (status == null && !hitCharacter && attack == null && !projectile && !area)
            {
                return;
            }
            Source source = Of(__instance);
            if (source == Source.None)
            {
                return;
            }

            // Factors are capped at 1 so effects are never brightened; size stays at least 0.1, so
            // a setting of 0.02 still leaves a tenth.
            float opacity = Mathf.Clamp01(Plugin.DimOpacity.Value);
            float brightness = Mathf.Clamp01(Plugin.DimBrightness.Value);
            float size = Mathf.Clamp(Plugin.DimSize.Value, 0.1f, 1f);

            foreach (GameObject instance in __result)
            {
                if (!instance)
                {
                    continue;
                }
                // True includes inactive children, so parts enabled later are already dimmed.
                foreach (ParticleSystem system in instance.GetComponentsInChildren<ParticleSystem>(true))
                {
                    Dim(system, opacity, brightness, size);
                }
                foreach (Light light in instance.GetComponentsInChildren<Light>(true))
                {
                    // Opacity 0.5 and brightness 0.8 leave 40 percent of the intensity.
                    light.intensity *= opacity * brightness;
                }
            }
        }
    }
}
