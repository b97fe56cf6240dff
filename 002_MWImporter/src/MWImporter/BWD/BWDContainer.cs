/*
 * Collects the chunks read from one BWD file, so they can be found by file instead of by walking
 * the tree. BwdLoadState.bwdContainer holds one container per upper-cased file path, and the chunk
 * loaders create it on first use. A single-valued field keeps the last chunk of its kind that was
 * assigned.
 */
using System.Collections.Generic;

namespace MWImporter.BWD
{
    public class BWDContainer
    {
        public MWBWDFile bwd;
        public BWDStar.Star.Faction faction;
        public BWDGp gp;
        public BWDGPS gps;
        public BWDMusi musi;
        public BWDPalg palg;
        /// <summary>
        /// Each dictionary is keyed by arrival order within the file: a loader uses the current
        /// Count as the next key, so keys run 0, 1, 2 and so on.
        /// </summary>
        public Dictionary<int, BWDBlk> blk = new();
        public Dictionary<int, BWDBlockTransform> blkx = new();
        public Dictionary<int, BWDBmid> bmid = new();
        public Dictionary<int, BWDBmpj> bmpj = new();
        public Dictionary<int, BWDBsec> bsec = new();
        public Dictionary<int, BWDGt> gt = new();
        public Dictionary<int, BWDIncl> incl = new();
        public Dictionary<int, BWDMtbl> mtbl = new();
        public Dictionary<int, BWDNavP> navp = new();
        public Dictionary<int, BWDObj> obj = new();
        public Dictionary<int, BWDPofo> pofo = new();
        public Dictionary<int, BWDStar> star = new();
        public Dictionary<int, BWDPtbl> path = new();
        public Dictionary<int, BWDTsk> tasks = new();
    }
}
