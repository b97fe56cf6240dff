using UnityEngine;

namespace Demech2
{
    /// <summary>
    /// One armament launch profile.
    /// </summary>
    public readonly struct WeaponDef
    {
        /// <summary>
        /// Projectile kind.
        /// </summary>
        public readonly int m_shotType;

        /// <summary>
        /// Hit effect.
        /// </summary>
        public readonly int m_impact;

        /// <summary>
        /// Muzzle effect 1.
        /// </summary>
        public readonly int m_launchEffect;

        /// <summary>
        /// Muzzle effect 2, often -1.
        /// </summary>
        public readonly int m_launchEffect2;

        /// <summary>
        /// Continues hold-to-fire while the trigger stays on.
        /// </summary>
        public readonly int m_autoRepeat;

        /// <summary>
        /// Spawns the shot trace.
        /// </summary>
        public readonly int m_launchesShot;

        /// <summary>
        /// Homing class code.
        /// </summary>
        public readonly int m_guided;

        /// <summary>
        /// Rounds per burst.
        /// </summary>
        public readonly int m_volley;

        /// <summary>
        /// Bursts per ammo unit.
        /// </summary>
        public readonly int m_volleysPerBin;

        /// <summary>
        /// Fire sound id.
        /// </summary>
        public readonly int m_sound;

        /// <summary>
        /// Downward acceleration, signed.
        /// </summary>
        public readonly int m_gravity;

        /// <summary>
        /// Launch speed, units per second.
        /// </summary>
        public readonly int m_speed;

        /// <summary>
        /// Damage.
        /// </summary>
        public readonly float m_damage;

        /// <summary>
        /// Own heat gained firing.
        /// </summary>
        public readonly float m_heat;

        /// <summary>
        /// Target heat.
        /// </summary>
        public readonly float m_shotHeat;

        /// <summary>
        /// Damage &lt;&lt;16.
        /// </summary>
        public readonly int m_damageFx;

        /// <summary>
        /// Own heat &lt;&lt;16.
        /// </summary>
        public readonly int m_heatFx;

        /// <summary>
        /// Target heat &lt;&lt;16.
        /// </summary>
        public readonly int m_shotHeatFx;

        /// <summary>
        /// Lock band floor, units.
        /// </summary>
        public readonly int m_shortRange;

        /// <summary>
        /// Lock band ceiling, units.
        /// </summary>
        public readonly int m_longRange;

        /// <summary>
        /// Time to reload.
        /// </summary>
        public readonly int m_recycle;

        /// <summary>
        /// Time between burst rounds.
        /// </summary>
        public readonly int m_interval;

        /// <summary>
        /// Time before self-destruct.
        /// </summary>
        public readonly int m_lifetime;

        /// <summary>
        /// FX_SOUND index.
        /// </summary>
        public readonly int SoundId
        {
            // A def built through the copy constructor with the flag set uses its sound id as is.
            // Every other def maps it through the host's animation layer.
            get { return prjSound ? m_sound : Host.Anim.MapSoundId(m_sound); }
        }

        /// <summary>
        /// Weapon name, diagnostics.
        /// </summary>
        public readonly string m_name;

        /// <summary>
        /// Runtime extension payload; index by the owning table.
        /// </summary>
        public readonly object m_ext;

        /// <summary>
        /// m_sound is already an FX_SOUND id.
        /// </summary>
        private readonly bool prjSound;

        /// <summary>
        /// Cached bundled rows. Built once on first access to Table.
        /// </summary>
        private static WeaponDef[] s_classic;

        /// <summary>
        /// One row.
        /// </summary>
        private WeaponDef(
            int p_shotType,
            int p_impact,
            int p_launchEffect,
            int p_launchEffect2,
            int p_autoRepeat,
            int p_launchesShot,
            int p_guided,
            int p_volley,
            int p_volleysPerBin,
            int p_sound,
            int p_gravity,
            int p_speed,
            float p_damage,
            float p_heat,
            float p_shotHeat,
            int p_shortRange,
            int p_longRange,
            int p_recycle,
            int p_interval,
            int p_lifetime,
            string p_name)
        {
            m_shotType = p_shotType;
            m_impact = p_impact;
            m_launchEffect = p_launchEffect;
            m_launchEffect2 = p_launchEffect2;
            m_autoRepeat = p_autoRepeat;
            m_launchesShot = p_launchesShot;
            m_guided = p_guided;
            m_volley = p_volley;
            m_volleysPerBin = p_volleysPerBin;
            m_sound = p_sound;
            m_gravity = p_gravity;
            m_speed = p_speed;
            m_damage = p_damage;
            m_heat = p_heat;
            m_shotHeat = p_shotHeat;
            // The 16.16 copies are truncated toward zero. A damage of 2.5 gives 163840, and 0.3
            // gives 19660 rather than 19661.
            m_damageFx = (int)(p_damage * 65536f);
            m_heatFx = (int)(p_heat * 65536f);
            m_shotHeatFx = (int)(p_shotHeat * 65536f);
            m_shortRange = p_shortRange;
            m_longRange = p_longRange;
            m_recycle = p_recycle;
            m_interval = p_interval;
            m_lifetime = p_lifetime;
            m_name = p_name;
            // Plain rows carry no extension and a mapped sound. Only the copy constructor sets
            // either.
            m_ext = null;
            prjSound = false;
        }

        /// <summary>
        /// Copy of p_def carrying ext and the p_soundIsPrjId flag.
        /// </summary>
        public WeaponDef(WeaponDef p_def, bool p_soundIsPrjId, object p_ext)
        {
            // Starts from a full copy of p_def, so every launch value and fixed-point value
            // matches the source. Only the extension and the sound flag differ.
            this = p_def;
            m_ext = p_ext;
            prjSound = p_soundIsPrjId;
        }

        /// <summary>
        /// Builds one row, deriving the fixed-point values.
        /// </summary>
        public static WeaponDef Create(
            int p_shotType,
            int p_impact,
            int p_launchEffect,
            int p_launchEffect2,
            int p_autoRepeat,
            int p_launchesShot,
            int p_guided,
            int p_volley,
            int p_volleysPerBin,
            int p_sound,
            int p_gravity,
            int p_speed,
            float p_damage,
            float p_heat,
            float p_shotHeat,
            int p_shortRange,
            int p_longRange,
            int p_recycle,
            int p_interval,
            int p_lifetime,
            string p_name)
        {
            return new WeaponDef(
                p_shotType,
                p_impact,
                p_launchEffect,
                p_launchEffect2,
                p_autoRepeat,
                p_launchesShot,
                p_guided,
                p_volley,
                p_volleysPerBin,
                p_sound,
                p_gravity,
                p_speed,
                p_damage,
                p_heat,
                p_shotHeat,
                p_shortRange,
                p_longRange,
                p_recycle,
                p_interval,
                p_lifetime,
                p_name);
        }

        /// <summary>
        /// The bundled rows, loaded once.
        /// </summary>
        public static WeaponDef[] Table
        {
            // Caches the first load. A missing or bad armament file throws here from Load, and
            // every later access retries the load.
            get { return s_classic ?? (s_classic = LoadClassic()); }
        }

        /// <summary>
        /// One row per armament table entry.
        /// </summary>
        private static WeaponDef[] LoadClassic()
        {
            ArmamentRow[] rows = SimTables.Armament;
            var defs = new WeaponDef[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                ArmamentRow r = rows[i];
                // Argument order must match the constructor: the JSON field names differ from the
                // def's field names.
                defs[i] = Create(
                    r.projectile, r.hitEffect, r.muzzleFx, r.muzzleFxAlt,
                    r.repeats, r.spawnsShot, r.homing, r.burst,
                    r.burstsPerMag, r.soundId, r.gravityScale, r.velocity,
                    r.dmg, r.firingHeat, r.targetHeat, r.minLock, r.maxLock,
                    r.cooldown, r.burstGap, r.ttl, r.label);
            }
            return defs;
        }

        /// <summary>
        /// The active weapon roster, the host's choice.
        /// </summary>
        public static WeaponDef[] Defs
        {
            get { return Host.Weapons.Defs; }
        }

        /// <summary>
        /// Row by kind, empty for a kind outside Defs.
        /// </summary>
        public static WeaponDef Of(int p_type)
        {
            WeaponDef[] defs = Defs;
            // A kind outside the roster yields default: zero fields, a null name, and a sound that
            // still goes through mapping.
            return p_type >= 0 && p_type < defs.Length
                ? defs[p_type]
                : default;
        }

        /// <summary>
        /// The host's local row for a weapon kind.
        /// </summary>
        public static WeaponDef Local(int p_type)
        {
            return Host.Weapons.Local(p_type);
        }

        /// <summary>
        /// True when the weapon kind takes a picker slot.
        /// </summary>
        public bool Selectable
        {
            get { return Host.Weapons.Selectable(this); }
        }
    }
}
