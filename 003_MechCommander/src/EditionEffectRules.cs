/*
 * Supplies the effect rules that the base effect code calls into. They pick the info table for an
 * effect type, decide whether a new effect crowds an existing one, pin an effect to the shape it
 * hit, and apply the per-update damage of damaging effects and nukes. The edition flags on
 * EditionEffects (Gbl, Mercs, Titanium, TiFx) pick the branch in most methods. Spawned stores the
 * followed shape through X(), UpdateDamage reads it back each update to move the effect, and
 * ResetSlot clears it on an EffectSlotExt extension. Area damage goes to mechs, world things and
 * debris chunks with the same centre, radius and rate.
 */
using Demech2;
using static Demech2.Effects;
using static Demech2.Host;
using UnityEngine;

/* The around-scene effect rules per edition: effects that follow a
 * movable shape, crowd radii, damage rings and nuke damage. */
public sealed class EditionEffectRules : EffectRules
{
    public override EffectInfo[] Info
    {
        get { return EditionEffects.Info; }
    }

    public override int TypeCount
    {
        // Without TiFx the count stops below type 35, which UpdateDamage treats as a nuke;
        // UpdateDamage also returns false without TiFx.
        get { return EditionEffects.TiFx ? 36 : 32; }
    }

    public override EffectInfo LocalInfo(int p_type)
    {
        // Without net rules the shared Effects.Info entry for the type is returned as is. With net
        // rules the table is picked in order Mercs, Titanium, IsGhostBearsLegacy, base, and the
        // first match wins.
        if (!Net.NetRules)
        {
            return Demech2.Effects.Info[p_type];
        }
        EffectInfo[] t_table = EditionWeapons.NativeMercs ? EditionEffects.MercsEffectInfo
            : EditionWeapons.NativeTitanium ? EditionEffects.TitaniumEffectInfo
            : EditionHost.Variant.IsGhostBearsLegacy ? EditionEffects.GblEffectInfo
            : Demech2.Effects.BaseInfo;
        // The type is first mapped to a visual type. Any value outside the chosen table falls back
        // to entry 3, so a visual type of -1 or one equal to the table length reads entry 3.
        int t_visual = Fx.EffectVisualType(p_type);
        return t_table[t_visual >= 0 && t_visual < t_table.Length ? t_visual : 3];
    }

    /// <summary>
    /// In the plain edition only existing effects of type below 23 are compared. Titanium also
    /// compares types above 33 and skips the check when the new info has flag 2. GBL and Mercs
    /// exclude types 23..33 and flag 2 the same way. Titanium uses the exact length and the others
    /// ApproxLength, all against the same threshold. For example, a type 30 effect never crowds in
    /// any edition.
    /// </summary>
    public override bool Crowds(Effect p_other, EffectInfo p_info, FixVec p_at)
    {
        if (!EditionEffects.Gbl && !EditionEffects.Mercs)
        {
            if (!EditionEffects.Titanium)
            {
                if (p_other.m_type < 23)
                {
                    return (p_other.m_position - p_at).ApproxLength < 32768000;
                }
            }
            else if ((p_other.m_type < 23 || p_other.m_type > 33) && ((p_info.X().m_flags & 2) == 0))
            {
                return (p_other.m_position - p_at).Length < 32768000;
            }
            return false;
        }
        if ((p_other.m_type >= 23 && p_other.m_type <= 33) || ((p_info.X().m_flags & 2) != 0))
        {
            return false;
        }
        return (p_other.m_position - p_at).ApproxLength < 32768000;
    }

    public override void ResetSlot(Effect p_effect)
    {
        EffectSlotExt t_ext = p_effect.m_ext as EffectSlotExt;
        // A different extension type, or none, leaves the effect untouched.
        if (t_ext != null)
        {
            t_ext.m_follow = null;
        }
    }

    public override void Spawned(Effect p_effect, EffectInfo p_info, Shape p_hit, ref FixVec p_at)
    {
        // Cleared first so that the effect never starts with a shape from an earlier use.
        p_effect.X().m_follow = null;
        if (p_effect.m_object == null || (p_info.X().m_flags & 1) == 0)
        {
            return;
        }
        // Only effects with a scene object and info flag 1 get here. A hit shape with kind bit 256
        // and without bit 1024 becomes the followed shape, and both p_at and the effect's position
        // move to its FX centre.
        if (p_hit != null && (p_hit.Kind & 1024) == 0 && (p_hit.Kind & 256) != 0)
        {
            p_effect.X().m_follow = p_hit;
            p_at = p_hit.FxCenter;
            p_effect.m_position = p_at;
            return;
        }
        // Otherwise the effect gets a fixed lifetime from now: the frame time plus 182 under GBL,
        // 181 elsewhere.
        p_effect.m_timeLeft = Clock.g_deltaTime + (EditionEffects.Gbl ? 182 : 181);
    }

    public override bool FixedRadius(int p_type, out float p_radius)
    {
        p_radius = 0;
        // Only under net rules. A false result leaves p_radius at 0, since TryGetValue sets its
        // out value to the default when the type is missing.
        return Net.NetRules && EditionEffects.TitaniumEffectRadius.TryGetValue(p_type, out p_radius);
    }

    public override bool UpdateDamage(Effect effect, EffectInfo info)
    {
        bool t_gbl = EditionEffects.Gbl;
        bool t_mercs = EditionEffects.Mercs;
        // Without TiFx this returns false and does nothing; otherwise it returns true even when no
        // damage is dealt.
        if (!EditionEffects.TiFx)
        {
            return false;
        }
        // A following effect snaps to its shape's current FX centre on every update, and its scene
        // object, if any, is moved to match.
        if (((info.X().m_flags & 1) != 0) && (effect.X().m_follow != null))
        {
            effect.m_position = effect.X().m_follow.FxCenter;
            effect.m_object?.SetPosition(effect.m_position.ToFloat());
        }

        // Nuke types are 35 in Mercs, and 22 and 35 elsewhere. War mist adds type 22 in Mercs, so
        // types 22 and 35 bypass the splash-damage setting in every edition.
        bool t_nuke = t_mercs ? effect.m_type == 35 : (effect.m_type == 22 || effect.m_type == 35);
        bool t_warMist = t_nuke || (t_mercs && effect.m_type == 22);
        long t_radius = 0;
        bool t_hasRadius = Demech2.Effects.DamageRadius(effect, out t_radius);
        if (info.m_damages && (t_nuke || t_hasRadius))
        {
            // Outside Mercs, type 22 grows by 28 and type 35 by 24 per unit of elapsed duration,
            // times 65536; other types use the DamageRadius value. Example: type 35 with duration
            // 100 and 60 left gives 40 * 24 * 65536 = 62914560.
            long t_radiusNow = effect.m_type == 22 && !t_mercs ? (info.m_duration - effect.m_timeLeft) * 28L * 65536
                : effect.m_type == 35 ? (info.m_duration - effect.m_timeLeft) * 24L * 65536
                : t_radius;
            // Mechs are hit only with splash damage on or for war mist. GBL adds the heat rate,
            // Mercs uses the GBL routine with no heat, and the rest use the Titanium routine.
            if (SimMain.g_difficulty.m_splashDamage || t_warMist)
            {
                if (t_gbl)
                {
                    EditionMechDamage.DamageMechsInRadiusGbl(effect.m_owner, effect.m_position, t_radiusNow, info.X().m_damageRateFx, info.X().m_heatRateFx);
                }
                else if (t_mercs)
                {
                    EditionMechDamage.DamageMechsInRadiusGbl(effect.m_owner, effect.m_position, t_radiusNow, info.X().m_damageRateFx, 0);
                }
                else
                {
                    EditionMechDamage.DamageMechsInRadiusTitanium(effect.m_owner, effect.m_position, t_radiusNow, info.X().m_damageRateFx);
                }
            }
            // World things, while a world exists, and debris chunks are hit regardless of the
            // splash setting.
            if (SimMain.g_world != null)
            {
                Shots.DamageThingsInRadius(SimMain.g_world, effect.m_owner, effect.m_position, t_radiusNow, info.X().m_damageRateFx);
            }
            Debris.DamageChunksInRadius(effect.m_position, t_radiusNow, info.X().m_damageRateFx);
        }
        return true;
    }

    public override bool UpdateNuke(FixVec p_at, long p_radius)
    {
        // Checks Mercs, then Titanium, then GBL, and the first set flag decides. Mercs and GBL use
        // rate 0x1000 with the approximate-distance routine and no heat; Titanium uses 0x10000000
        // with exact distance. The owner is -2 for Mercs and Titanium and -1 for GBL. With no flag
        // set nothing is damaged and the result is false.
        if (EditionEffects.Mercs)
        {
            EditionMechDamage.DamageMechsInRadiusGbl(-2, p_at, p_radius, 0x1000, 0);
            if (SimMain.g_world != null)
            {
                Shots.DamageThingsInRadius(SimMain.g_world, -2, p_at, p_radius, 0x1000);
            }
            Debris.DamageChunksInRadius(p_at, p_radius, 0x1000);
            return true;
        }
        if (EditionEffects.Titanium)
        {
            EditionMechDamage.DamageMechsInRadiusTitanium(-2, p_at, p_radius, 0x10000000);
            if (SimMain.g_world != null)
            {
                Shots.DamageThingsInRadius(SimMain.g_world, -2, p_at, p_radius, 0x10000000);
            }
            Debris.DamageChunksInRadius(p_at, p_radius, 0x10000000);
            return true;
        }
        if (EditionEffects.Gbl)
        {
            EditionMechDamage.DamageMechsInRadiusGbl(-1, p_at, p_radius, 0x1000, 0);
            if (SimMain.g_world != null)
            {
                Shots.DamageThingsInRadius(SimMain.g_world, -1, p_at, p_radius, 0x1000);
            }
            Debris.DamageChunksInRadius(p_at, p_radius, 0x1000);
            return true;
        }
        return false;
    }
}
