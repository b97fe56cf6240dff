using System;
using System.Collections.Generic;
using UnityEngine;

namespace Demech2
{
    /// <summary>
    /// Holds the nine AIT brains, read through a caller's reader, and
    /// picks a brain per hostile type and entry from the script pick
    /// table. Entry 0 stays empty.
    /// </summary>
    public static class AiScripts
    {
        /// <summary>
        /// Built lazily from the script pick table and cached, so the JSON is only read the first
        /// time a script is picked.
        /// </summary>
        private static int[] Picks
        {
            get
            {
                if (s_picks != null)
                {
                    return s_picks;
                }
                ScriptPick[] pairs = SimTables.ScriptPicks;
                // Flattened as leader/follower pairs: pair i sits at 2*i and 2*i+1, so a follower
                // flag of 0 or 1 selects within the pair.
                int[] p = new int[pairs.Length * 2];
                for (int i = 0; i < pairs.Length; i++)
                {
                    p[i * 2] = pairs[i].leader;
                    p[i * 2 + 1] = pairs[i].follower;
                }
                return s_picks = p;
            }
        }

        /// <summary>
        /// The pick at an entry offset: sixteen entries per block, the
        /// last block holding fifteen.
        /// </summary>
        private static int TableEntry(int p_entry, int p_follower)
        {
            // A negative entry, e.g. a negative script number added to a table base, picks no
            // script rather than indexing before the array.
            if (p_entry < 0)
            {
                return 0;
            }

            // Blocks are sixteen entries wide, the same spacing as the table bases below. Entry 37
            // is block 2, index 5.
            int block = p_entry / ArtilleryTable;
            int index = p_entry % ArtilleryTable;
            // The last accepted entry is 5*16+14 = 94. Anything past it returns 0, the "no script"
            // pick.
            if (block > 5 || (block == 5 && index >= 15))
            {
                return 0;
            }
            // p_follower must be 0 or 1. Any other value reaches past the pair, or off the array.
            return Picks[index * 2 + p_follower];
        }

        /// <summary>
        /// Script 1..9 picks for AI type and archetype (leader and
        /// follower index the sixteen-entry table), 0 for none.
        /// </summary>
        public static int ScriptFor(int p_type, int p_script, int p_follower)
        {
            int table;
            // Types 5 and 8 share the helicopter block. Unlisted types get no script.
            switch (p_type)
            {
                case 1: table = MechTable; break;
                case 3: table = ArtilleryTable; break;
                case 6: table = WandererTable; break;
                case 2: table = TruckTable; break;
                case 4: table = TankTable; break;
                case 5:
                case 8: table = HelicopterTable; break;
                default: return 0;
            }
            return TableEntry(table + p_script, p_follower);
        }

        /// <summary>
        /// A brain by index 1..9, or null.
        /// </summary>
        public static Script Get(int p_index)
        {
            // Slot 0 is never filled, so index 0 and anything above 9 both yield null.
            if (p_index <= 0 || p_index >= s_scripts.Length)
            {
                return null;
            }
            return s_scripts[p_index];
        }

        /// <summary>
        /// Reads AIT 1..9 through the reader; a missing one leaves its
        /// entry null with a warning.
        /// </summary>
        public static void LoadAIScripts(Func<int, byte[]> p_read)
        {
            // Reloading replaces every slot, so a brain that fails to read this time drops to null
            // rather than keeping an older copy.
            s_scripts[0] = null;
            for (int i = 0; i < 9; i++)
            {
                // The reader receives 1-based AIT numbers and may return null for a missing file.
                byte[] bytes = p_read(i + 1);
                s_scripts[i + 1] = bytes != null ? new Script(bytes) : null;
                if (bytes == null)
                {
                    Debug.LogWarning($"AiScripts: no AIT {i + 1}");
                }
            }
        }

        /// <summary>
        /// One brain's step table.
        /// </summary>
        public sealed class Script
        {
            /// <summary>
            /// The entry-point word at index (byte offset index * 2),
            /// zero outside the table.
            /// </summary>
            public int Word(int p_index)
            {
                // Entry-point words are little-endian 16-bit pairs. Index 3 reads bytes 6 and 7.
                int at = p_index * 2;
                // Both bytes must lie inside the table, so a table with an odd length hides its
                // last byte.
                if (at < 0 || at + 2 > data.Length)
                {
                    return 0;
                }
                return BitConverter.ToUInt16(data, at);
            }

            private readonly byte[] data;
            private readonly Dictionary<int, Mech.AiRule> rules =
                new Dictionary<int, Mech.AiRule>();

            /// <summary>
            /// Wraps the raw step table.
            /// </summary>
            public Script(byte[] p_data)
            {
                data = p_data;
            }

            /// <summary>
            /// The step at a byte offset, decoded once and cached; null
            /// outside the table.
            /// </summary>
            public Mech.AiRule RuleAt(int p_at)
            {
                // A step needs 11 bytes, but 12 are demanded. A step that starts within 12 bytes
                // of the end counts as outside.
                if (p_at < 0 || p_at + 12 > data.Length)
                {
                    return null;
                }

                Mech.AiRule r;
                // Cached by byte offset, so callers share one AiRule instance per step and see
                // each other's changes to it.
                if (rules.TryGetValue(p_at, out r))
                {
                    return r;
                }
                // Layout: message, target, arg (2 bytes each), one transition byte, then new state
                // and new target, which start at odd offsets 7 and 9.
                r = new Mech.AiRule
                {
                    m_message = BitConverter.ToInt16(data, p_at),
                    m_target = BitConverter.ToUInt16(data, p_at + 2),
                    m_arg = BitConverter.ToInt16(data, p_at + 4),
                    m_transition = data[p_at + 6],
                    m_newState = BitConverter.ToInt16(data, p_at + 7),
                    m_newTarget = BitConverter.ToInt16(data, p_at + 9),
                };
                rules[p_at] = r;
                return r;
            }
        }

        private static int[] s_picks;

        private const int MechTable = 0;
        private const int ArtilleryTable = 16;
        private const int WandererTable = 32;
        private const int TruckTable = 48;
        private const int TankTable = 64;
        private const int HelicopterTable = 80;

        private static readonly Script[] s_scripts = new Script[10];
    }
}
