/*
 * Holds the state that every chunk loader shares during a BWD load, reached through the static
 * Current or through tree.State. It carries a palette, per-file containers and global registries
 * of the chunks read so far. Loaders append to the registries with the current Count as key, so
 * keys follow load order across all files loaded with one state. Reset replaces the collections it
 * names and restores the scalar defaults before a new load.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MWImporter.BWD
{
    public class BwdLoadState
    {
        public static BwdLoadState Current = new BwdLoadState();
        public Color[] pal = new Color[256];
        /// <summary>
        /// Keyed by a file's full path in upper case; loaders add the entry the first time they
        /// need it.
        /// </summary>
        public Dictionary<string, BWDContainer> bwdContainer = new();

        public bool active = default;

        public BWDBlockTransform transform = null;
        public Dictionary<int, BWDBlockTransform> transforms = new();
        /// <summary>
        /// BWDObj adds each object to the entry with key Count - 1, so entries here must be keyed 0
        /// to n-1, with the newest block last.
        /// </summary>
        public Dictionary<int, BWDBlk> blocks = new();
        public Dictionary<int, BWDObj> objects = new();
        public Dictionary<int, BWDGt> gameThings = new();
        public Dictionary<int, BWDGp> gamePieces = new();
        public Dictionary<int, BWDGPS> GPSs = new();
        public Dictionary<int, BWDMtbl> missionTables = new();
        public Dictionary<int, BWDMtbl.MissionObjective> objectives = new();
        public Dictionary<int, BWDNavP> navPs = new();
        public Dictionary<int, BWDStar> stars = new();
        public Dictionary<int, BWDPtbl> paths = new();
        public Dictionary<int, BWDTsk> tasks = new();
        public int index = -1;
        /// <summary>
        /// Set by BWDIncl to the including file's path; GT, MTBL and PTBL copy it into their
        /// bwdRoot.
        /// </summary>
        public string parentBWD = string.Empty;
        public string palette = string.Empty;
        public void Reset()
        {
            pal = new UnityEngine.Color[256];
            bwdContainer = new Dictionary<string, BWDContainer>();

            transform = null;
            transforms = new Dictionary<int, BWDBlockTransform>();
            blocks = new Dictionary<int, BWDBlk>();
            objects = new Dictionary<int, BWDObj>();
            gameThings = new Dictionary<int, BWDGt>();
            gamePieces = new Dictionary<int, BWDGp>();
            GPSs = new Dictionary<int, BWDGPS>();
            missionTables = new Dictionary<int, BWDMtbl>();
            navPs = new Dictionary<int, BWDNavP>();
            stars = new Dictionary<int, BWDStar>();
            tasks = new Dictionary<int, BWDTsk>();
            paths = new Dictionary<int, BWDPtbl>();
            active = false;
            index = -1;
            parentBWD = string.Empty;
            palette = string.Empty;
        }
    }
}
