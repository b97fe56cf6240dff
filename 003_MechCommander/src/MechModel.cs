/*
 * Attaches motion playback to an existing mech object by walking the records of one BWD resource
 * from a .PRJ file. ListAnimated finds BWD resources that have both an ANIM record and a
 * reel-motion TSK record. AnimateExisting adds this component and runs Animate, which creates and
 * registers a MotionPlayer, loads animation files, starts reel motion tasks and queues a sound.
 * The component acts as the player's sound host and removes the player from SimLoop when
 * destroyed.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Demech2;
using MWImporter;

public sealed class MechModel : MonoBehaviour, IMotionSoundHost
{
    /// <summary>
    /// TSK records whose S16(8) equals this value are treated as reel motion tasks.
    /// </summary>
    private const int ReelMotionKind = 3;

    public MotionPlayer Player
    {
        get;
        private set;
    }

    public string BwdName
    {
        get;
        private set;
    }

    public static List<KeyValuePair<string, int>> ListAnimated(PrjFile p_prj)
    {
        List<KeyValuePair<string, int>> result = new List<KeyValuePair<string, int>>();
        foreach (int bwd in p_prj.GetResourceIds("BWD"))
        {
            bool hasMotion = false;
            bool hasReel = false;
            foreach (BwdRecord tag in BwdStream.Read(p_prj, bwd))
            {
                hasMotion |= tag.Tag == "ANIM";
                hasReel |= tag.Tag == "TSK" && tag.S16(8)
                    == ReelMotionKind;
                // Stops reading records once both kinds are found.
                if (hasMotion && hasReel)
                {
                    break;
                }
            }
            if (hasMotion && hasReel)
            {
                result.Add(new KeyValuePair<string, int>(p_prj.GetResourceName(
                    "BWD", bwd), bwd));
            }
        }
        // Sorted by name, ignoring case.
        result.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    public static MechModel AnimateExisting(GameObject p_root, PrjFile p_prj, int p_bwd,
        Func<int, Transform> p_findObject)
    {
        MechModel model = p_root.AddComponent<MechModel>();
        // The name is set before Animate so load errors can include it.
        model.BwdName = p_prj.GetResourceName("BWD", p_bwd);
        model.Animate(p_prj, p_bwd, p_findObject);
        return model;
    }

    /// <summary>Resolves a .PRJ object name to its resource id; -1 when absent.</summary>
    public static int FindBwd(PrjFile p_prj, string p_name)
    {
        // With duplicate names, the first id in GetResourceIds order wins.
        foreach (int bwd in p_prj.GetResourceIds("BWD"))
        {
            if (string.Equals(p_prj.GetResourceName("BWD", bwd), p_name,
                StringComparison.OrdinalIgnoreCase))
            {
                return bwd;
            }
        }
        return -1;
    }

    private void Animate(PrjFile p_prj, int p_bwd, Func<int, Transform> p_findObject)
    {
        MotionPlayer player = null;
        // Records are handled in stream order, so each TSK and ASND record uses the player from
        // the latest GP record before it, or null if none has come yet.
        foreach (BwdRecord tag in BwdStream.Read(p_prj, p_bwd))
        {
            switch (tag.Tag)
            {
                case "GP":
                    player = new MotionPlayer
                        { m_index = SimLoop.NextPlayerIndex(),
                          m_type = tag.S16(10), m_isLocal = true,
                          m_soundHost = this };
                    // Registering with SimLoop hands the player to the loop; OnDestroy undoes it.
                    Player = player;
                    SimLoop.AddPlayer(player);
                    break;
                case "ANIM":
                    // A load result of 0 is logged as an error, and the remaining records are
                    // still read.
                    if (Reels.LoadAnimFile(p_prj, tag.Ref(8)) == 0)
                    {
                        Debug.LogError("MechModel: " + BwdName + " animfile "
                            + tag.Ref(8).Name + " didn't load (Error 0x4f)");
                    }
                    break;
                case "TSK":
                    if (tag.S16(8) == ReelMotionKind)
                    {
                        SimLoop.Ensure();
                        SimLoop.DetachedTasks.CreateDetachedTask(new ReelMotionTask(player,
                            p_findObject), tag.S32(10), tag.Text(14));
                    }
                    break;
                case "ASND":
                    if (player == null || player.m_aiMode)
                    {
                        break;
                    }
                    BwdResourceRef sample = tag.Ref(8);
                    player.m_pendingSound = sample.Id;
                    // An id of -1 means the sample is looked up by name instead.
                    if (player.m_pendingSound == -1)
                    {
                        player.m_pendingSound = PrjCache.FindResourceIdByName(p_prj,
                            11, sample.Name);
                    }
                    break;
            }
        }
    }

    public void PlaySoundAt(int p_sound)
    {
        // The sound position is given relative to the eye in sim units.
        EffectSound.PlaySoundAt(WorldSounds.EyeUnits - WorldSounds.ToUnits(transform.position),
            p_sound, Eyepoint.g_inCockpitView, false);
    }

    private void OnDestroy()
    {
        // Player is null when no GP record was read.
        if (Player != null)
        {
            SimLoop.RemovePlayer(Player);
        }
    }
}
