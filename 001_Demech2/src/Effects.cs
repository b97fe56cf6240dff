/*
 * Keeps a fixed pool of 256 effect slots for explosions and debris, plus a growing nuke blast and
 * fire heating, all measured in 16.16 fixed point and game ticks. A spawn request packs an effect
 * kind in its low byte and impact flags in its high byte. SpawnEffectEx remaps the kind by those
 * flags, picks or claims a slot, places and lights its scene object, may take the effect camera,
 * and then may play a sound. UpdateEffects runs each tick: it advances the nuke, adds fire heat,
 * applies splash damage, counts lifetimes down by Clock.g_deltaTime and resets expired slots. The
 * statics g_impactFx, g_explosionSound, s_lightKelvin and g_launchEffectFiringObj are set just
 * before a spawn and read by it. MissionObjective and NavPoint are plain data holders.
 */
using UnityEngine;

namespace Demech2;

public static class Effects
{
    /// <summary>
    /// Immutable description of one effect kind: lifetime in ticks, palette flash index, sound id
    /// and odds, and whether it takes the camera, needs a pooled scene object or deals damage.
    /// </summary>
    public readonly struct EffectInfo
    {
        public readonly int m_duration;

        public readonly int m_flash;

        public readonly int m_sound;

        /// <summary>
        /// Percent chance that the sound plays; -1 means always. For example, 30 plays only when a
        /// roll of 0..99 comes out below 30.
        /// </summary>
        public readonly int m_soundChance;

        public readonly bool m_camera;

        public readonly bool m_needsObject;

        public readonly bool m_damages;

        /// <summary>
        /// Extra host data, left null by the table constructor.
        /// </summary>
        public readonly object m_ext;

        /// <summary>
        /// When true, m_sound is already the final id and SoundId returns it as is; otherwise
        /// SoundId maps it through Host.Anim.MapSoundId.
        /// </summary>
        private readonly bool m_prjSound;

        public int SoundId
        {
            get
            {
                if (!m_prjSound)
                {
                    return Host.Anim.MapSoundId(m_sound);
                }

                return m_sound;
            }
        }

        /// <summary>
        /// Table rows store the three flags as ints, and any nonzero value becomes true.
        /// </summary>
        public EffectInfo(int p_duration, int p_flash, int p_sound, int p_soundChance, int p_camera, int p_needsObject, int p_damages) {
            m_duration = p_duration;
            m_flash = p_flash;
            m_sound = p_sound;
            m_soundChance = p_soundChance;
            m_camera = p_camera != 0;
            m_needsObject = p_needsObject != 0;
            m_damages = p_damages != 0;
            m_ext = null;
            m_prjSound = false;
        }

        /// <summary>
        /// Copies every field of the base entry and then overrides only the extra data and the
        /// sound-id mode.
        /// </summary>
        public EffectInfo(EffectInfo p_info, bool p_soundIsPrjId, object p_ext) {
            this = p_info;
            m_ext = p_ext;
            m_prjSound = p_soundIsPrjId;
        }
    }

    /// <summary>
    /// One pool slot. m_type of -1 together with a null m_object means the slot is unbound and
    /// Claim may take it.
    /// </summary>
    public sealed class Effect
    {
        public ISceneObject m_object;

        public FixVec m_position;

        /// <summary>
        /// Ticks remaining. UpdateEffects subtracts Clock.g_deltaTime each tick and resets the slot
        /// once this reaches zero or below.
        /// </summary>
        public int m_timeLeft;

        public bool m_active;

        public bool m_hasCamera;

        public object m_ext;

        /// <summary>
        /// ResetEffectSlot does not clear this, so an expired slot stays bound to its kind and is
        /// reused by later spawns of that same kind.
        /// </summary>
        public int m_type = -1;

        public int m_animation = -1;

        public int m_billboard;

        /// <summary>
        /// Passed to the damage calls as the attacker. -1 means no owner, and the ownerless spawn
        /// helpers pass -2.
        /// </summary>
        public int m_owner = -1;
    }

    private static class BlastKinds
    {
        /// <summary>
        /// Built once, on first access, with one entry per row of SimTables.BlastKinds in row
        /// order.
        /// </summary>
        internal static readonly EffectInfo[] All = Load();

        private static EffectInfo[] Load()
        {
            BlastKindRow[] rows = SimTables.BlastKinds;
            EffectInfo[] array = new EffectInfo[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                BlastKindRow blastKindRow = rows[i];
                array[i] = new EffectInfo(blastKindRow.lifeTicks, blastKindRow.paletteFlash, blastKindRow.soundId, blastKindRow.soundOdds, blastKindRow.followCam, blastKindRow.wantsTarget, blastKindRow.hurts);
            }

            return array;
        }
    }

    /// <summary>
    /// Entries stay null until FirstEffects runs, and both spawn and update test g_effects[0] for
    /// null to detect this.
    /// </summary>
    public static readonly Effect[] g_effects = new Effect[c_slotCount];

    /// <summary>
    /// These impact flags match the 0x100, 0x200 and 0x400 bits that SpawnEffectEx reads from the
    /// high byte of the requested type.
    /// </summary>
    public const int c_impactMech = 256;

    public const int c_impactThing = 512;

    public const int c_impactGround = 1024;

    public const int c_slotCount = 256;

    /// <summary>
    /// Index where Claim starts its search. FirstEffects sets it to 0.
    /// </summary>
    public static int g_nextEffectRecord;

    /// <summary>
    /// Set by SpawnLaunchEffect and cleared only when a spawned kind of 23 or higher with a scene
    /// object is placed at it.
    /// </summary>
    private static Transform g_launchEffectFiringObj;

    private static int g_nukeTimeLeft;

    private static long g_nukeMaxRadius;

    private static long g_nukeRadius;

    private static FixVec g_nukePosition;

    /// <summary>
    /// One-shot value: SpawnEffectEx reads it and clears it before any early return, then hands it
    /// to LightEffect.
    /// </summary>
    public static object g_impactFx;

    /// <summary>
    /// Passed to PlaySoundAt. SpawnExplosion raises it only for the length of its own call.
    /// </summary>
    public static bool g_explosionSound;

    /// <summary>
    /// Colour temperature passed to LightEffect. EmitWreckSmoke sets it just around its explosion
    /// spawn and then sets it back to 0.
    /// </summary>
    private static float s_lightKelvin;

    public static EffectInfo[] BaseInfo => BlastKinds.All;

    /// <summary>
    /// Host table indexed by the remapped kind. SpawnEffectEx rejects kinds at or above
    /// Host.Effects.TypeCount before indexing it.
    /// </summary>
    public static EffectInfo[] Info => Host.Effects.Info;

    private static EffectInfo LocalInfo(int p_type) => Host.Effects.LocalInfo(p_type);

    /// <summary>
    /// Allocates and resets every slot. New slots start with m_type -1. SpawnEffectEx calls this
    /// lazily if the pool is still empty.
    /// </summary>
    public static void FirstEffects()
    {
        for (int i = 0; i < c_slotCount; i++)
        {
            g_effects[i] = new Effect();
            ResetEffectSlot(i);
        }

        g_nextEffectRecord = 0;
        Host.Fx.ResetEffectLooks();
        g_nukeTimeLeft = 0;
        Debris.ZeroChunx();
    }

    /// <summary>
    /// Clears only the runtime state. The kind binding and scene object are left in place, and then
    /// the host resets its own data.
    /// </summary>
    public static void ResetEffectSlot(int p_index)
    {
        Effect effect = g_effects[p_index];
        effect.m_position = FixVec.Zero;
        effect.m_timeLeft = 0;
        effect.m_active = false;
        effect.m_hasCamera = false;
        effect.m_owner = -1;
        Host.Effects.ResetSlot(effect);
    }

    /// <summary>
    /// Binds the first unbound slot from g_nextEffectRecord onward to p_type and returns its index,
    /// or returns -1 if none is free.
    /// </summary>
    private static int Claim(int p_type)
    {
        for (int i = g_nextEffectRecord; i < c_slotCount; i++)
        {
            Effect effect = g_effects[i];
            if (effect.m_type == -1 && effect.m_object == null)
            {
                effect.m_type = p_type;
                effect.m_active = false;
                Host.Fx.ClaimEffectLook(i, p_type);
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// A host-fixed radius (a float turned into fixed point) wins. Otherwise the scene object's
    /// radius is used, and with no object the result is false with radius 0.
    /// </summary>
    public static bool DamageRadius(Effect p_effect, out long p_radius)
    {
        if (Host.Effects.FixedRadius(p_effect.m_type, out var p_value))
        {
            p_radius = Fixed.FromFloatL(p_value);
            return true;
        }

        p_radius = ((p_effect.m_object != null) ? Fixed.FromFloatL(p_effect.m_object.Radius) : 0L);
        return p_effect.m_object != null;
    }

    public static void SpawnEffect(int p_owner, int p_type, FixVec p_at, FixVec p_camera, Shape p_hit = null)
    {
        SpawnEffectEx(p_owner, p_type, p_at, p_camera, Vector3.zero, p_hit);
    }

    public static void SpawnEffect(int p_owner, int p_type, Vector3 p_at, Vector3 p_camera, Shape p_hit = null)
    {
        SpawnEffect(p_owner, p_type, FixVec.FromFloat(p_at), FixVec.FromFloat(p_camera), p_hit);
    }

    /// <summary>
    /// Ownerless spawn that uses the position as the camera point and applies the given Euler
    /// angles to the object.
    /// </summary>
    public static void SpawnRotatedEffect(int p_type, Vector3 p_angles, FixVec p_at)
    {
        SpawnEffectEx(-2, p_type, p_at, p_at, p_angles);
    }

    /// <summary>
    /// The position stays zero because placement for kinds 23 and up copies the stashed transform
    /// instead.
    /// </summary>
    public static void SpawnLaunchEffect(int p_type, Transform p_firingObj)
    {
        g_launchEffectFiringObj = p_firingObj;
        SpawnEffectEx(-2, p_type, FixVec.Zero, FixVec.Zero, Vector3.zero);
    }

    /// <summary>
    /// Saving and restoring in finally leaves the flag as it was, even for nested spawns or when an
    /// exception is thrown.
    /// </summary>
    public static void SpawnExplosion(int p_owner, int p_type, FixVec p_at, FixVec p_camera, Shape p_hit = null)
    {
        bool explosionSound = g_explosionSound;
        g_explosionSound = true;
        try
        {
            SpawnEffect(p_owner, p_type, p_at, p_camera, p_hit);
        }
        finally
        {
            g_explosionSound = explosionSound;
        }
    }

    public static void SpawnExplosion(int p_owner, int p_type, Vector3 p_at, Vector3 p_camera, Shape p_hit = null)
    {
        SpawnExplosion(p_owner, p_type, FixVec.FromFloat(p_at), FixVec.FromFloat(p_camera), p_hit);
    }

    /// <summary>
    /// Splits the type, remaps the kind, fills a slot if the kind needs one, queues a follow-up
    /// spawn, then rolls for the sound. Negative or out-of-range kinds do nothing.
    /// </summary>
    public static void SpawnEffectEx(int p_owner, int p_type, FixVec p_at, FixVec p_camera, Vector3 p_angles, Shape p_hit = null)
    {
        if (g_effects[0] == null)
        {
            FirstEffects();
        }

        object impactFx = g_impactFx;
        g_impactFx = null;
        bool flatSound = false;
        bool spawnSmoke = false;
        int smokeType = -1;
        if (p_type < 0)
        {
            return;
        }

        // Example: 0x0403 gives flags 0x0400 and kind 3, which the switch turns into kind 12 plus
        // a follow-up spawn.
        int impactFlags = p_type & 0xFF00;
        p_type &= 0xFF;
        if (p_type >= Host.Effects.TypeCount)
        {
            return;
        }

        // Bit 0x4000 forces a non-positional sound.
        if ((impactFlags & 0x4000) != 0)
        {
            flatSound = true;
        }

        switch (p_type)
        {
            case 0:
                if ((impactFlags & 0x2000) != 0)
                {
                    p_type = 14;
                }
                else if ((impactFlags & 0x400) != 0)
                {
                    p_type = 9;
                }

                break;
            case 1:
                if ((impactFlags & 0x2000) != 0)
                {
                    p_type = 15;
                }
                else if ((impactFlags & 0x400) != 0)
                {
                    p_type = 9;
                }

                break;
            case 2:
                if ((impactFlags & 0x2000) != 0)
                {
                    p_type = 16;
                }
                else if ((impactFlags & 0x400) != 0)
                {
                    p_type = 9;
                }

                break;
            case 3:
            case 4:
            case 34:
            case 35:
                // For these four kinds the 0x400 flag is checked before 0x2000, and the 0x200 flag
                // picks 20 for kind 4 and 19 for the rest. The follow-up value 267 is 0x010B,
                // meaning kind 11 with flag 0x100, so it scatters 4 debris pieces.
                if ((impactFlags & 0x400) != 0)
                {
                    p_type = 12;
                }
                else if ((impactFlags & 0x2000) != 0)
                {
                    p_type = 17;
                }
                else if ((impactFlags & 0x200) != 0)
                {
                    p_type = ((p_type == 4) ? 20 : 19);
                }

                spawnSmoke = true;
                smokeType = 267;
                break;
            case 5:
                // With the 0x100 flag the effect moves to the camera point's X and Z, keeps its
                // own Y, and becomes kind 8.
                if ((impactFlags & 0x100) != 0)
                {
                    p_at.X = p_camera.X;
                    p_at.Z = p_camera.Z;
                    p_type = 8;
                    break;
                }

                if ((impactFlags & 0x400) != 0)
                {
                    p_type = 9;
                    break;
                }

                if ((impactFlags & 0x2000) != 0)
                {
                    p_type = 18;
                }

                break;
            case 6:
                if ((impactFlags & 0x400) != 0)
                {
                    p_type = 21;
                }

                break;
            // Kind 11 never takes a slot of its own. It scatters debris and returns: 16 pieces
            // with 0x1000, 4 pieces with 0x100 or 0x200, and 8 otherwise.
            case 11:
            {
                int count;
                if ((impactFlags & 0x1000) != 0)
                {
                    count = 16;
                }
                else if ((impactFlags & 0x100) != 0)
                {
                    count = 4;
                }
                else if ((impactFlags & 0x200) != 0)
                {
                    count = 4;
                }
                else
                {
                    count = 8;
                }

                ScatterDebris(p_at, count);
                return;
            }
        }

        EffectInfo effectInfo = Info[p_type];
        // Computed after any remapped position. Both the camera handoff and the sound use it.
        Vector3 toEye = Host.Fx.Eyepoint - p_at.ToFloat();
        // Only kinds that need an object or take the camera use a slot. Other kinds go straight to
        // the follow-up spawn and the sound.
        if (effectInfo.m_needsObject || effectInfo.m_camera)
        {
            int crowded = 0;
            int slot = -1;
            // Active slots of this kind near the new point count as crowding. The spawn is dropped
            // at the first crowd in low detail, or else at the third. The first inactive slot is
            // picked, but if an object is needed that slot must have one unless NetRules is on.
            for (int i = 0; i < c_slotCount; i++)
            {
                Effect effect = g_effects[i];
                if (effect.m_type != p_type)
                {
                    continue;
                }

                if (effect.m_active)
                {
                    if (Host.Effects.Crowds(effect, effectInfo, p_at))
                    {
                        crowded++;
                        if (Host.Fx.LowDetail || crowded > 2)
                        {
                            return;
                        }
                    }
                }
                else if (slot < 0 && (!effectInfo.m_needsObject || effect.m_object != null || Host.Net.NetRules))
                {
                    slot = i;
                }
            }

            // Under NetRules, an unbound slot may be taken when no same-kind slot is free.
            if (slot < 0 && Host.Net.NetRules)
            {
                slot = Claim(p_type);
            }

            if (slot < 0)
            {
                return;
            }

            Effect spawned = g_effects[slot];
            spawned.m_active = true;
            spawned.m_position = p_at;
            // Adds one delta because UpdateEffects subtracts it on the first tick. With duration
            // 30 and delta 2, the slot holds 32 and then 30 after that first update.
            spawned.m_timeLeft = effectInfo.m_duration + Clock.g_deltaTime;
            spawned.m_owner = p_owner;
            // The host may move p_at by ref, and the object is placed at the adjusted point.
            Host.Effects.Spawned(spawned, effectInfo, p_hit, ref p_at);
            if (spawned.m_object != null)
            {
                if (p_type >= 23 && g_launchEffectFiringObj != null)
                {
                    Host.Fx.PlaceAtFiringObj(g_launchEffectFiringObj, spawned.m_object);
                    g_launchEffectFiringObj = null;
                }
                else
                {
                    spawned.m_object.SetRotation(Quaternion.Euler(p_angles));
                    spawned.m_object.SetPosition(p_at.ToFloat());
                }

                spawned.m_object.Show(p_shown: true);
                Host.Fx.BoostEffect(spawned.m_object, spawned.m_type);
                if (spawned.m_animation != -1)
                {
                    Host.Fx.SetAnimFrame(spawned.m_animation, 0);
                    Host.Fx.SetAnimMode(spawned.m_animation, 2);
                }
            }

            Host.Fx.LightEffect(impactFx, p_type, spawned.m_object, p_at, p_camera, effectInfo.m_camera, effectInfo.m_duration, s_lightKelvin, p_hit);
            // The camera is taken only if it is enabled and the host grants it. The slot then
            // holds the camera, and a palette flash starts if the local flash index is 0 or more.
            if (effectInfo.m_camera && Host.Fx.EffectCameraEnabled && Host.Fx.TakeEffectCamera(slot, p_camera, toEye))
            {
                spawned.m_hasCamera = true;
                int flash = LocalInfo(p_type).m_flash;
                if (flash > -1)
                {
                    ScreenFlash.StartPaletteFlash(flash, effectInfo.m_duration, 1);
                }
            }
        }

        if (spawnSmoke)
        {
            SpawnEffect(p_owner, smokeType, p_at, p_camera);
        }

        EffectInfo localInfo = LocalInfo(p_type);
        // No sound plays if the id is 0 or below, or if the roll on the Cosmetic random stream
        // misses the chance. A chance of -1 skips the roll.
        if (localInfo.m_sound <= 0 || (localInfo.m_soundChance != -1 && SimRandom.Cosmetic.RandomIntBelow(100) >= localInfo.m_soundChance))
        {
            return;
        }

        // The sound is positional only in cockpit view and only when the 0x4000 flag was not set.
        bool sound3d = Eyepoint.g_inCockpitView && !flatSound;
        EffectSound.PlaySoundAt(toEye, localInfo.SoundId, sound3d, g_explosionSound);
    }

    /// <summary>
    /// Reuses inactive kind-11 slots that have scene objects. Each piece Debris accepts activates
    /// its slot for Info[11]'s duration, with no extra delta, and is thrown. A count of 0 means up
    /// to all 256 slots.
    /// </summary>
    public static void ScatterDebris(FixVec p_at, int p_count)
    {
        int thrown = 0;
        if (p_count == 0)
        {
            p_count = c_slotCount;
        }

        for (int i = 0; i < c_slotCount; i++)
        {
            if (thrown >= p_count)
            {
                break;
            }

            Effect effect = g_effects[i];
            if (effect.m_active || effect.m_type != 11 || effect.m_object == null)
            {
                continue;
            }

            ISceneObject @object = effect.m_object;
            int piece = Debris.AddDebrisPiece(@object, 1, p_at);
            if (piece != -1)
            {
                effect.m_active = true;
                effect.m_timeLeft = Info[11].m_duration;
                Debris.ThrowDebrisPiece(piece);
                @object.Show(p_shown: true);
                thrown++;
            }
        }
    }

    public static void UpdateEffects()
    {
        // Nothing exists to update before FirstEffects has run.
        if (g_effects[0] == null)
        {
            return;
        }

        UpdateNuke();
        if (SimMain.g_difficulty.m_heatTracking)
        {
            HeatMechsNearFires();
        }

        for (int i = 0; i < c_slotCount; i++)
        {
            Effect effect = g_effects[i];
            if (!effect.m_active)
            {
                continue;
            }

            EffectInfo effectInfo = Info[effect.m_type];
            // The host gets the first say. If it does not handle damage, a damaging kind with a
            // known radius hits mechs (only when splash damage is on), world things and debris
            // chunks for 256 each tick.
            if (!Host.Effects.UpdateDamage(effect, effectInfo) && effectInfo.m_damages && DamageRadius(effect, out var p_radius))
            {
                if (SimMain.g_difficulty.m_splashDamage)
                {
                    Mech.DamageMechsInRadius(effect.m_owner, effect.m_position, p_radius, 256);
                }

                if (SimMain.g_world != null)
                {
                    Shots.DamageThingsInRadius(SimMain.g_world, effect.m_owner, effect.m_position, p_radius, 256);
                }

                Debris.DamageChunksInRadius(effect.m_position, p_radius, 256L);
            }

            effect.m_timeLeft -= Clock.g_deltaTime;
            if (effect.m_timeLeft <= 0)
            {
                // A slot holding the camera stays alive past zero until the palette fade ends, and
                // only then releases the camera.
                if (effect.m_hasCamera)
                {
                    if (ScreenFlash.GetPaletteFadeSteps() != 0)
                    {
                        continue;
                    }

                    effect.m_hasCamera = false;
                    Host.Fx.ReleaseEffectCamera();
                }

                effect.m_object?.Show(p_shown: false);
                if (effect.m_animation > 0)
                {
                    Host.Fx.SetAnimMode(effect.m_animation, 0);
                    Host.Fx.SetAnimFrame(effect.m_animation, 0);
                }

                // The kind and object remain bound, so the next spawn of this kind can reuse the
                // slot.
                ResetEffectSlot(i);
            }
        }

        Host.Fx.ShowAnimatedFaces();
    }

    /// <summary>
    /// With state time 0, spawns one kind-13 explosion lit at p_kelvin. Otherwise, with a chance of
    /// 21 in 100 (a roll of 0..20), it jitters X and Z by a normal sample shifted left 15 and
    /// spawns kind 3 on 60 percent of those, or the 267 debris scatter on the rest.
    /// </summary>
    public static void EmitWreckSmoke(int p_killer, Vector3Int p_units, int p_stateTime, float p_kelvin = 0f)
    {
        FixVec fixVec = FixVec.FromUnits(p_units);
        if (p_stateTime == 0)
        {
            s_lightKelvin = p_kelvin;
            SpawnExplosion(p_killer, 13, fixVec, fixVec);
            s_lightKelvin = 0f;
        }
        else if (SimRandom.RandomIntBelow(100) <= 20)
        {
            fixVec.X += (long)SimRandom.RandomNormal() << 15;
            fixVec.Z += (long)SimRandom.RandomNormal() << 15;
            if (SimRandom.RandomIntBelow(100) < 60)
            {
                SpawnEffect(p_killer, 3, fixVec, fixVec);
            }
            else
            {
                SpawnEffect(p_killer, 267, fixVec, fixVec);
            }
        }
    }

    /// <summary>
    /// The fade and the blast both last twice kind 22's duration. The maximum radius is the host's
    /// fixed radius times 100, else a bound kind-22 object's radius times 100, else the default.
    /// </summary>
    public static void StartNuke(Vector3Int p_at)
    {
        int flashSteps = Info[22].m_duration * 2;
        g_nukeMaxRadius = 26214400000L;
        if (Host.Effects.FixedRadius(22, out var p_value))
        {
            g_nukeMaxRadius = Fixed.FromFloatL(p_value * 100f);
        }
        else
        {
            // The search runs from the top, so the highest-index bound slot decides the radius.
            for (int slot = 255; slot >= 0; slot--)
            {
                Effect effect = g_effects[slot];
                if (effect.m_type == 22 && effect.m_object != null)
                {
                    g_nukeMaxRadius = Fixed.FromFloatL(effect.m_object.Radius * 100f);
                    break;
                }
            }
        }

        g_nukePosition = FixVec.FromUnits(p_at);
        g_nukeTimeLeft = flashSteps;
        g_nukeRadius = 0L;
        ScreenFlash.StartPaletteFade(18, flashSteps, 2);
        SpawnExplosion(-2, 22, g_nukePosition, g_nukePosition);
    }

    /// <summary>
    /// The radius grows by 200 whole units per tick of delta (delta 1 adds 200&lt;&lt;16), is
    /// capped at the maximum, and deals 4096 with owner -1 unless the host handles it.
    /// </summary>
    private static void UpdateNuke()
    {
        if (g_nukeTimeLeft <= 0)
        {
            return;
        }

        g_nukeRadius += Clock.g_deltaTime * 200L << 16;
        if (g_nukeRadius > g_nukeMaxRadius)
        {
            g_nukeRadius = g_nukeMaxRadius;
        }

        if (!Host.Effects.UpdateNuke(g_nukePosition, g_nukeRadius))
        {
            Mech.DamageMechsInRadius(-1, g_nukePosition, g_nukeRadius, 4096);
            if (SimMain.g_world != null)
            {
                Shots.DamageThingsInRadius(SimMain.g_world, -1, g_nukePosition, g_nukeRadius, 4096);
            }

            Debris.DamageChunksInRadius(g_nukePosition, g_nukeRadius, 4096L);
        }

        g_nukeTimeLeft -= Clock.g_deltaTime;
    }

    /// <summary>
    /// Each in-scene shape of kind 16 heats every mech whose PlayerFlags have neither bit 2 nor bit
    /// 4 set and whose centre is within the mech radius plus twice the shape's radius. For example,
    /// with heat radius 64 units and mech radius 0, a mech at distance 0 gains 64&gt;&gt;3=8 per
    /// tick of delta, and a mech at 32 units gains 4.
    /// </summary>
    private static void HeatMechsNearFires()
    {
        foreach (Shape shape in ShapeCollision.AllShapes)
        {
            if (shape.KindType != 16 || !shape.InScene)
            {
                continue;
            }

            long heatRadius = shape.FxRadius * 2L;
            FixVec fxCenter = shape.FxCenter;
            foreach (Mech mech in SimMain.g_mechs)
            {
                if (mech != null && (mech.PlayerFlags & 2) == 0 && (mech.PlayerFlags & 4) == 0)
                {
                    long reach = ((long)mech.m_radius << 16) + heatRadius;
                    long approxLength = (FixVec.FromUnits(mech.ObjectPosition) - fxCenter).ApproxLength;
                    if (approxLength < reach)
                    {
                        // Heat falls off linearly with distance, and the final shift right by 3
                        // drops any result under 8 whole units to 0.
                        int heat = (int)((heatRadius - heatRadius * approxLength / reach) / 65536L) >> 3;
                        mech.m_deltaHeat += heat * Clock.g_deltaTime;
                    }
                }
            }
        }
    }
}

/// <summary>
/// Holds one mission objective's settings and progress. This class has no behaviour of its own.
/// </summary>
public sealed class MissionObjective
{
    public int m_state;

    public int m_priority;

    public int m_type;

    public bool m_allConditions;

    public int m_timeLimit;

    public bool m_active;

    public bool m_listed;

    public bool m_mandatory;

    /// <summary>
    /// Both times default to -1.
    /// </summary>
    public int m_startTime = -1;

    public int m_endTime = -1;

    public int m_requiredCount;

    public int m_engagement;

    public int m_targetStar;

    public int m_targetObjective;

    public int m_targetCount;

    public string m_successSound = "";

    public string m_failSound = "";

    public string m_eventList = "";

    public string m_title = "";

    /// <summary>
    /// The array references are readonly at fixed sizes (40 targets, 8 condition entries), but
    /// their elements can still be written.
    /// </summary>
    public readonly int[] m_targets = new int[40];

    public readonly int[] m_conditionKinds = new int[8];

    public readonly int[] m_conditionObjectives = new int[8];

    public readonly int[] m_conditionStars = new int[8];
}

/// <summary>
/// Holds one named navigation point's placement, ownership and flag data, with no behaviour of its
/// own.
/// </summary>
public sealed class NavPoint
{
    public string m_name;

    public Vector3Int m_position;

    public int m_heading;

    public int m_radius;

    public int m_team;

    public int m_owner;

    public int m_flags;

    public int m_used;

    public int m_teamsReached;

    public Transform m_obj;
}
