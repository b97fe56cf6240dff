using System;
using UnityEngine;

namespace Demech2
{
    /// <summary>
    /// One weapon group as the cockpit's group pass sees it.
    /// </summary>
    public sealed class WeaponSlot
    {
        /// <summary>
        /// Slot not in play on this mech this mission.
        /// </summary>
        public const int Empty = -1;

        /// <summary>
        /// Disarmed and cooling, or between burst shots.
        /// </summary>
        public const int Recycling = 0;

        /// <summary>
        /// Loaded and selectable.
        /// </summary>
        public const int Ready = 1;

        /// <summary>
        /// Between burst shots without the gun broken.
        /// </summary>
        public const int Firing = 2;

        /// <summary>
        /// Locked on, trigger held, waiting on a lock.
        /// </summary>
        public const int Held = 3;

        /// <summary>
        /// Weapon-same-group word while the slot cycles.
        /// </summary>
        public int m_group;

        /// <summary>
        /// Per-weapon recycle clock.
        /// </summary>
        public int m_time;

        /// <summary>
        /// Target class the slot's selection prefers.
        /// </summary>
        public int m_targetKind;

        /// <summary>
        /// Per-slot volley counter.
        /// </summary>
        public int m_volley;

        /// <summary>
        /// Slot status, -1 when empty.
        /// </summary>
        public int m_status = -1;

        /// <summary>
        /// Slot index, 0-9.
        /// </summary>
        public int m_slotId;

        /// <summary>
        /// Slot's own index in its mech's table.
        /// </summary>
        public int m_index;

        /// <summary>
        /// Records sharing the slot.
        /// </summary>
        public int m_binCount;

        /// <summary>
        /// Cycling group runs in firing order, 0 lowest.
        /// </summary>
        public int m_binIndex;

        /// <summary>
        /// Group's AmmoBin record index.
        /// </summary>
        public int m_bin;

        /// <summary>
        /// Weapon kind, -1 when empty.
        /// </summary>
        public int m_type = -1;

        /// <summary>
        /// Slot state, -1 when empty.
        /// </summary>
        public int m_state = -1;

        /// <summary>
        /// Target, -1 none.
        /// </summary>
        public int m_target = -1;

        /// <summary>
        /// Ammo record, -1 none.
        /// </summary>
        public int m_ammo = -1;

        /// <summary>
        /// Hardpoint, -1 none.
        /// </summary>
        public int m_hardpoint = -1;

        /// <summary>
        /// Bank rounds of weapon record 0..m_binCount-1.
        /// </summary>
        public int[] m_bins = new int[10];

        /// <summary>
        /// Cloned with the slot, null without a profile extension.
        /// </summary>
        public object m_ext;

        /// <summary>
        /// The slot with its weapon rows copied.
        /// </summary>
        public WeaponSlot Clone()
        {
            // MemberwiseClone shares reference fields, so the bin array and the extension are
            // copied separately below.
            WeaponSlot c = (WeaponSlot)MemberwiseClone();
            c.m_bins = (int[])m_bins.Clone();
            // Only an ICloneable extension is deep-copied. Any other extension object stays shared
            // between the original and the clone.
            ICloneable e = m_ext as ICloneable;
            if (e != null)
            {
                c.m_ext = e.Clone();
            }
            return c;
        }
    }

    /// <summary>
    /// One armor section's persistent mission state.
    /// </summary>
    public sealed class MechSection
    {
        /// <summary>
        /// Section internal reserve, 0-255.
        /// </summary>
        public int m_internal;

        /// <summary>
        /// Slots in use.
        /// </summary>
        public int m_slotCount;

        /// <summary>
        /// Section flags, CFG.SEC_* bits.
        /// </summary>
        public int m_flags;

        /// <summary>
        /// Section armor.
        /// </summary>
        public int[] m_armor = new int[2];

        /// <summary>
        /// Slot contents.
        /// </summary>
        public readonly int[] m_slots = new int[12];
    }

    /// <summary>
    /// One ammo bin the cockpit's bin pass sees.
    /// </summary>
    public sealed class AmmoBin
    {
        /// <summary>
        /// Rounds left, 0-255.
        /// </summary>
        public int m_shots;

        /// <summary>
        /// Bin type id, 0-15.
        /// </summary>
        public int m_id;

        /// <summary>
        /// The Weapon table record, -1 when empty.
        /// </summary>
        public int m_type = -1;

        /// <summary>
        /// Weapon slot id, -1 when empty.
        /// </summary>
        public int m_weapon = -1;

        /// <summary>
        /// Round damage, 0.0-255.0.
        /// </summary>
        public float m_damage;

        /// <summary>
        /// Round firing heat, 0.0-255.0.
        /// </summary>
        public float m_shotHeat;

        /// <summary>
        /// Round target heat, 0.0-4.0.
        /// </summary>
        public float m_heat;

        /// <summary>
        /// Round damage, &lt;&lt;16.
        /// </summary>
        public int m_damageFx;

        /// <summary>
        /// Cloned with the bin, null without a profile extension.
        /// </summary>
        public object m_ext;
    }

    /// <summary>
    /// Startup knobs the director copies into each mech.
    /// </summary>
    public sealed class DifficultyCfg
    {
        /// <summary>
        /// Player never spends ammo.
        /// </summary>
        public bool m_unlimitedAmmo;

        /// <summary>
        /// Player takes no shot, crit, fire, or scrape damage.
        /// </summary>
        public bool m_invulnerable;

        /// <summary>
        /// Combat-layer splash damage ticks are on.
        /// </summary>
        public bool m_splashDamage;

        /// <summary>
        /// Combat-layer collision damage ticks are on.
        /// </summary>
        public bool m_collisionDamage;

        /// <summary>
        /// Radar contacts may promote to heat tracks.
        /// </summary>
        public bool m_heatTracking;

        /// <summary>
        /// Enemy Skill 0-10.
        /// </summary>
        public int m_enemySkill;

        /// <summary>
        /// Radar instruments installed and powered.
        /// </summary>
        public bool m_radar;
    }

    /// <summary>
    /// The static tons-to-config record: chassis constants, sections,
    /// weapon slots, and ammo bins.
    /// </summary>
    public sealed class MechConfig
    {
        /// <summary>
        /// Armor one extra-armor unit adds under network rules.
        /// </summary>
        public const int NetArmorPerLevel = 4;

        /// <summary>
        /// Per-section armor one extra armor unit adds, for the
        /// machine the caller runs.
        /// </summary>
        public static int ArmorPerLevel(bool p_local)
        {
            // Network rules override the local/other split so every machine adds the same armor
            // per unit.
            return Host.Net.NetRules
                ? NetArmorPerLevel
                : (p_local ? LocalArmorPerLevel : OtherArmorPerLevel);
        }

        /// <summary>
        /// Weapon slots per machine, the host's choice.
        /// </summary>
        public static int SlotCount
        {
            // Read each time a MechConfig is built. Changing the host's count later does not
            // resize existing configs.
            get { return Host.Weapons.SlotCount; }
        }

        /// <summary>
        /// Ammo one weapon slot carries.
        /// </summary>
        public int AmmoOf(WeaponSlot p_slot)
        {
            return Host.Weapons.AmmoOf(this, p_slot);
        }

        /// <summary>
        /// Chassis tonnage.
        /// </summary>
        public int m_tons;

        /// <summary>
        /// Eight armor sections.
        /// </summary>
        public readonly MechSection[] m_sections = new MechSection[8];

        /// <summary>
        /// Top speed.
        /// </summary>
        public int m_topSpeed;

        /// <summary>
        /// Displayed speed.
        /// </summary>
        public int m_kph;

        /// <summary>
        /// Heat dump, engine rating.
        /// </summary>
        public int m_cooling;

        /// <summary>
        /// Jump fuel carried.
        /// </summary>
        public int m_jumpFuel;

        /// <summary>
        /// Jump jets.
        /// </summary>
        public int m_jumpJets;

        /// <summary>
        /// Jump thrust.
        /// </summary>
        public int m_jumpThrust;

        /// <summary>
        /// T_CLASS.MECH.JUMPS and T_CLASS.MECH.LARGE.
        /// </summary>
        public int m_flags;

        /// <summary>
        /// Weapon list length.
        /// </summary>
        public int m_weaponCount;

        /// <summary>
        /// Ammo list length.
        /// </summary>
        public int m_ammoBinCount;

        /// <summary>
        /// Salvage value, k-credits.
        /// </summary>
        public int m_value;

        /// <summary>
        /// Weapon slots: SlotCount rows.
        /// </summary>
        public readonly WeaponSlot[] m_weapons;

        /// <summary>
        /// Bins per m_ammoBinCount.
        /// </summary>
        public readonly AmmoBin[] m_ammoBins = new AmmoBin[25];

        /// <summary>
        /// Profile extension, null without a profile application.
        /// </summary>
        public object m_ext;

        /// <summary>
        /// Creates the sections, weapon slots, and ammo bins.
        /// </summary>
        public MechConfig()
        {
            for (int i = 0; i < 8; i++)
            {
                m_sections[i] = new MechSection();
            }
            // Sized from the host's slot count at construction. The other arrays use fixed sizes
            // of 8 and 25.
            m_weapons = new WeaponSlot[SlotCount];
            for (int i = 0; i < m_weapons.Length; i++)
            {
                m_weapons[i] = new WeaponSlot();
            }
            for (int i = 0; i < 25; i++)
            {
                m_ammoBins[i] = new AmmoBin();
            }
        }

        /// <summary>
        /// Armor per extra-armor unit for the local machine.
        /// </summary>
        public static int LocalArmorPerLevel = 4;

        /// <summary>
        /// Armor per extra-armor unit for other machines.
        /// </summary>
        public static int OtherArmorPerLevel = 3;
    }

    /// <summary>
    /// Published by selection, cleared when nothing is designated.
    /// </summary>
    public sealed class PlayerTargetInfo
    {
        /// <summary>
        /// -1 none.
        /// </summary>
        public int m_target = -1;

        /// <summary>
        /// Range, units.
        /// </summary>
        public int m_distance;

        /// <summary>
        /// Weapon capability, units.
        /// </summary>
        public int m_range;

        /// <summary>
        /// Last seen position.
        /// </summary>
        public Vector3Int m_position;

        /// <summary>
        /// World heading to it, mod 4096.
        /// </summary>
        public int m_heading;

        /// <summary>
        /// Elevation to it.
        /// </summary>
        public int m_pitch;

        /// <summary>
        /// Clears target and zeroes the conversions.
        /// </summary>
        public void Reset()
        {
            // Position and angles are zeroed as well, so stale place data never outlives the
            // target.
            m_target = -1;
            m_distance = m_range = 0;
            m_position = Vector3Int.zero;
            m_heading = m_pitch = 0;
        }

        /// <summary>
        /// Takes the place only, not which target it is.
        /// </summary>
        public void CopyPlace(PlayerTargetInfo p_info)
        {
            // m_target is left alone, so copying a place between infos keeps each one's own
            // target.
            m_distance = p_info.m_distance;
            m_range = p_info.m_range;
            m_position = p_info.m_position;
            m_heading = p_info.m_heading;
            m_pitch = p_info.m_pitch;
        }
    }
}
