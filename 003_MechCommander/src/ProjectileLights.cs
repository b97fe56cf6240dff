/*
 * FxLights loads FxLight assets from Resources on first use: weapon records keyed by name, and
 * effect records in 32 slots indexed by EffectType. Each public lookup calls Load first, which
 * returns at once after the first load. ProjectileLightRenderer is a single MonoBehaviour created
 * by Ensure; in each LateUpdate it walks every shot slot, asks FxLights for the shot weapon's
 * record, and then places, tints and enables one pooled Light for that slot or switches it off.
 * WeaponName matches a name against a caller's existence test, trying aliases and a stripped 'c'
 * prefix.
 */
using System;
using System.Collections.Generic;
using Demech2;
using UnityEngine;

/// Light records for projectiles, by weapon and by effect type, loaded from
/// resources on first use.
public static class FxLights
{
    private static Dictionary<string, FxLight> s_weapons;
    private static FxLight[] s_effects;

    private static void Load()
    {
        // s_weapons doubles as the loaded flag; it is assigned before the effect records are read.
        if (s_weapons != null)
        {
            return;
        }
        // Keys ignore case, and a later asset with the same Weapon overwrites an earlier one.
        s_weapons = new Dictionary<string, FxLight>(StringComparer.OrdinalIgnoreCase);
        foreach (FxLight light in Resources.LoadAll<FxLight>("ProjectileLights"))
        {
            if (!string.IsNullOrEmpty(light.Weapon))
            {
                s_weapons[light.Weapon] = light;
            }
        }
        s_effects = new FxLight[32];
        // A generated record already in a slot is kept; any other is replaced.
        foreach (FxLight light in Resources.LoadAll<FxLight>("EffectLights"))
        {
            int type = (int)light.EffectType;
            // Effect types outside 0..31 are ignored.
            if (type >= 0 && type < s_effects.Length
                && (s_effects[type] == null || s_effects[type].name != GeneratedName(type)))
            {
                s_effects[type] = light;
            }
        }
    }

    public static Dictionary<string, FxLight> Weapons
    {
        get
        {
            Load();
            // Returns the live dictionary, so changes a caller makes persist.
            return s_weapons;
        }
    }

    /// The asset name a generated effect record carries.
    public static string GeneratedName(int p_type)
    {
        // Type 10 gives "Effect0A" followed by the EffectType name, or by the number when the enum
        // has no such member.
        return string.Format("Effect{0:X2} {1}", p_type, (EffectType)p_type);
    }

    public static FxLight ForWeapon(int p_weaponType)
    {
        Load();
        FxLight dedicated = WeaponFx.LightOf(p_weaponType);
        if (dedicated != null)
        {
            // A weapon with its own record never falls back to the default one.
            return dedicated.Enabled ? dedicated : null;
        }
        FxLight light;
        // The fallback is the record whose Weapon is "Default" in any case, and only while it is
        // enabled.
        return s_weapons.TryGetValue("Default", out light) && light.Enabled ? light : null;
    }

    /// A weapon's own light while the projectile is in flight; PPCs only.
    public static FxLight ForFlight(int p_weaponType)
    {
        Load();
        FxLight light = WeaponFx.LightOf(p_weaponType);
        return light != null && light.InFlight && WeaponFx.IsPpc(p_weaponType) ? light : null;
    }

    /// The enabled light recorded for an effect type, or null.
    public static FxLight ForEffect(int p_type)
    {
        Load();
        // Out-of-range types read as empty slots.
        FxLight light = p_type >= 0 && p_type < s_effects.Length ? s_effects[p_type] : null;
        return light != null && light.Enabled ? light : null;
    }

    private static readonly Dictionary<string, string> s_aliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "LLASER", "LLAS" }, { "MLASER", "MLAS" }, { "SLASER", "SLAS" },
            { "xAC2", "AC2" }, { "xAC5", "AC5" }, { "xAC10", "AC10" },
            { "xAC20", "AC20" }, { "InfSRM", "inSRM" }, { "Inf SRM", "inSRM" },
            { "InfSSRM", "inSSRM" }, { "Torpedo", "Torp" },
        };

    /// The weapon's name as given, then its alias, and both again without a
    /// leading 'c'; null when none is known.
    public static string WeaponName(string p_name, Func<string, bool> p_has)
    {
        if (string.IsNullOrEmpty(p_name))
        {
            return null;
        }
        // At most two passes. For "cLLASER", pass 0 tests "cLLASER" and finds no alias, then
        // strips the 'c'; pass 1 tests "LLASER" and then its alias "LLAS". Only a lowercase 'c' is
        // stripped, and a lone "c" is left as it is.
        for (int depth = 0; depth < 2; depth++)
        {
            if (p_has(p_name))
            {
                return p_name;
            }
            string alias;
            if (s_aliases.TryGetValue(p_name, out alias) && p_has(alias))
            {
                return alias;
            }
            if (depth == 0 && p_name.Length > 1 && p_name[0] == 'c')
            {
                p_name = p_name.Substring(1);
                continue;
            }
            break;
        }
        return null;
    }
}

/// One point light per live projectile, on the projectile's model, in the colour
/// and intensity of its weapon's light record.
public sealed class ProjectileLightRenderer : MonoBehaviour
{
    /// <summary>
    /// Shot ages are divided by this, so 362 ticks make 2 seconds.
    /// </summary>
    private const float TicksPerSecond = 181f;

    private static ProjectileLightRenderer s_instance;
    private Light[] lights = new Light[0];

    public static void Ensure()
    {
        // Unity's null test also covers a destroyed instance, so a new one is made after
        // destruction.
        if (s_instance == null)
        {
            GameObject go = new GameObject("ProjectileLights");
            s_instance = go.AddComponent<ProjectileLightRenderer>();
        }
    }

    private void LateUpdate()
    {
        // The pool grows to the current slot count and never shrinks; new entries stay null until
        // Create fills them.
        if (lights.Length < Shots.SlotCount)
        {
            Array.Resize(ref lights, Shots.SlotCount);
        }
        for (int i = 0; i < Shots.SlotCount; i++)
        {
            Shot p = Shots.g_shots[i];
            FxLight effect = null;
            // A slot lights only when it holds a shot with nonzero flags and a shown object; with
            // NativeMercs set, the shot's m_volleyLight must also be true.
            if (p != null && p.m_flags != 0 && p.m_object != null && p.m_object.Shown
                && (!EditionWeapons.NativeMercs || SimExt.X(p).m_volleyLight))
            {
                effect = FxLights.ForWeapon(p.m_weapon);
            }
            if (effect == null)
            {
                // Idle lights are disabled, not destroyed, so the slot's next shot reuses them.
                if (lights[i] != null && lights[i].enabled)
                {
                    lights[i].enabled = false;
                }
                continue;
            }
            Light light = lights[i] != null ? lights[i] : Create(i);
            float age = p.m_age / TicksPerSecond;
            float lifetime = p.m_lifetime / TicksPerSecond;
            Transform model = p.m_object.Transform;
            // The light is re-parented only when the model changes; with a zero local position it
            // then sits on the model's origin and follows it.
            if (model != null && light.transform.parent != model)
            {
                light.transform.SetParent(model, false);
                light.transform.localPosition = Vector3.zero;
            }
            else if (model == null)
            {
                // Without a model, the light is moved to the object's converted position every
                // frame.
                light.transform.position = WorldSounds.ToWorld(p.m_object.Position);
            }
            light.color = effect.Color;
            // Ages are in seconds, and the slot index times 0.37 (1.11 for slot 3) gives each slot
            // a different last argument.
            light.intensity = effect.IntensityAt(age, lifetime, age + lifetime, i * 0.37f);
            light.range = effect.RangeFor(p.m_object.Radius, false);
            LightShadows wanted = effect.Shadows ? LightShadows.Hard : LightShadows.None;
            if (light.shadows != wanted)
            {
                light.shadows = wanted;
            }
            light.enabled = true;
        }
    }

    private Light Create(int p_slot)
    {
        GameObject go = new GameObject("Shot light " + p_slot);
        go.transform.SetParent(transform, false);
        Light light = go.AddComponent<Light>();
        // HDRP lights need HDAdditionalLightData next to the Light; the Lumen unit comes from
        // HDRP.
        go.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
        light.type = LightType.Point;
        light.lightUnit = UnityEngine.Rendering.LightUnit.Lumen;
        light.shadows = LightShadows.None;
        light.enabled = false;
        lights[p_slot] = light;
        return light;
    }

    private void OnDestroy()
    {
        // Only the registered instance clears the static, so a destroyed duplicate leaves it in
        // place.
        if (s_instance == this)
        {
            s_instance = null;
        }
    }
}
