/*
 * Holds one animation table per campaign project and reports which cel each animation slot is
 * showing. For creates tables on demand under a lock, AdvanceAnimations steps all stored tables,
 * and Reset drops tables for projects no longer in use. Table wraps the simulation's slot and
 * frame arrays and adds range checks. It loads frames as textures through CelTextures, using the
 * campaign palette or else the mission palette. The static one-argument methods act on the active
 * campaign's table, and the ones taking a project act on that project's table.
 */
using System.Collections.Generic;
using UnityEngine;

// Animated cel textures, one animation table per loaded campaign. The static members forward to
// the active campaign's table (AnimatedTextures.Local) or to the table of a given project.
public static class AnimatedTextures
{
    public const int CelTable = 8;

    /// <summary>
    /// These bound slot indices and frames per set. Slot and Frame check nothing themselves, so the
    /// public readers test the index against these bounds first.
    /// </summary>
    private const int AnimationCount = 512;
    private const int FramesPerSet = 32;

    /// <summary>
    /// Guards s_tables only; the tables' own contents are not locked.
    /// </summary>
    private static readonly object s_lock = new object();
    private static readonly Dictionary<MWImporter.PrjFile, Table> s_tables = new Dictionary<MWImporter.PrjFile, Table>();

    /// <summary>
    /// Returned for every null project and never stored in s_tables, so AdvanceAnimations never
    /// steps it.
    /// </summary>
    private static readonly Table s_unopened = new Table();

    /// <summary>
    /// Runs at subsystem registration on entering play mode, so tables from an earlier play session
    /// are not carried over when the domain is not reloaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        lock (s_lock) s_tables.Clear();
        s_unopened.Reset();
    }

    public static Table For(MWImporter.PrjFile p_prj)
    {
        if (p_prj == null) return s_unopened;       // no campaign this run: still data, nothing plays

        lock (s_lock)
        {
            if (!s_tables.TryGetValue(p_prj, out Table table)) s_tables[p_prj] = table = new Table();
            return table;
        }
    }

    public static Table Local => For(MWImporter.MWArchive.Instance.Prj);

    // Advances every campaign's table once.
    public static void AdvanceAnimations()
    {
        Table[] tables;
        lock (s_lock)
        {
            tables = new Table[s_tables.Count];
            // Copies under the lock and advances outside it, so stepping the tables never holds
            // the lock; a table created meanwhile waits for the next call.
            s_tables.Values.CopyTo(tables, 0);
        }
        foreach (Table table in tables) table.AdvanceAnimations();
    }

    public static void Reset(MWImporter.PrjFile p_prj)
    {
        lock (s_lock)
        {
            var stale = new List<MWImporter.PrjFile>();
            // Keeps the requested project and the World and Local asset sources' projects and
            // drops every other table. The kept World and Local tables are not reset; only p_prj's
            // table is.
            foreach (MWImporter.PrjFile key in s_tables.Keys) if (key != p_prj && key != AssetSource.World.Prj && key != AssetSource.Local.Prj) stale.Add(key);
            foreach (MWImporter.PrjFile key in stale) s_tables.Remove(key);
        }
        // For creates the table if p_prj had none, so a reset table for p_prj exists afterwards.
        For(p_prj).Reset();
    }

    // Facade over the active campaign's cel table (AnimatedTextures.Local).
    public static int AddAnimFrame(int p_resourceId, int p_set) => Local.AddAnimFrame(p_resourceId, p_set);
    public static int StartAnimation(int p_index, int p_set) => Local.StartAnimation(p_index, p_set);
    public static void SetAnimMode(int p_index, int p_mode) => Local.SetAnimMode(p_index, p_mode);
    public static void SetAnimFrame(int p_index, int p_frame) => Local.SetAnimFrame(p_index, p_frame);
    public static void SetAnimDelay(int p_index, int p_delay) => Local.SetAnimDelay(p_index, p_delay);
    public static bool IsDrawn(int p_index) => Local.IsDrawn(p_index);
    public static int FirstResource(int p_index) => Local.FirstResource(p_index);
    public static int CurrentFrame(int p_index) => Local.CurrentFrame(p_index);
    public static int CurrentResource(int p_index) => Local.CurrentResource(p_index);
    public static bool Animates(int p_index) => Local.Animates(p_index);
    public static List<int> SetFrames(int p_index) => Local.SetFrames(p_index);

    public static Texture2D CurrentTexture(MWImporter.PrjFile p_prj, int p_index, bool p_transparent) => For(p_prj).CurrentTexture(p_prj, p_index, p_transparent);
    public static string CurrentCelName(MWImporter.PrjFile p_prj, int p_index) => For(p_prj).CurrentCelName(p_prj, p_index);
    public static Texture2D CurrentAlphaTexture(MWImporter.PrjFile p_prj, int p_index) => For(p_prj).CurrentAlphaTexture(p_prj, p_index);
    public static Texture2D LoadAlphaCel(MWImporter.PrjFile p_prj, int p_resourceId) => For(p_prj).LoadAlphaCel(p_prj, p_resourceId);
    public static Texture2D[] LoadCel(MWImporter.PrjFile p_prj, int p_resourceId) => For(p_prj).LoadCel(p_prj, p_resourceId);
    public static Vector2Int FrameSize(MWImporter.PrjFile p_prj, int p_index) => For(p_prj).FrameSize(p_prj, p_index);

    // One campaign's animation state and the palette its cels are decoded against.
    public sealed class Table
    {
        /// <summary>
        /// When null, cels decode against MissionData.pal; Reset sets it back to null.
        /// </summary>
        public Color[] Palette;

        public readonly Demech2.AnimationTable Sim = new Demech2.AnimationTable();

        public int LumaResourceId
        {
            get => Sim.g_lumaResourceId;
            set => Sim.g_lumaResourceId = value;
        }

        public void AdvanceAnimations() => Sim.AdvanceAnimations(SimClock.RenderClock);
        public int AddAnimFrame(int p_resourceId, int p_set) => Sim.AddAnimFrame(p_resourceId, p_set);
        public int StartAnimation(int p_index, int p_set) => Sim.StartAnimation(p_index, p_set);
        public void InitAnimations() => Sim.InitAnimations();
        public void SetAnimMode(int p_index, int p_mode) => Sim.SetAnimMode(p_index, p_mode);
        public void SetAnimFrame(int p_index, int p_frame) => Sim.SetAnimFrame(p_index, p_frame);
        public void SetAnimDelay(int p_index, int p_delay) => Sim.SetAnimDelay(p_index, p_delay);
        public bool IsDrawn(int p_index) => Sim.IsDrawn(p_index);

        public void Reset()
        {
            Sim.Reset();
            Palette = null;
        }

        /// <summary>
        /// No bounds check: an index outside 0..AnimationCount-1 throws here.
        /// </summary>
        private Demech2.AnimationTable.Animation Slot(int p_index) => Sim.g_animations[p_index];

        /// <summary>
        /// Returns a reference into the simulation's frame array, so writes through it such as
        /// m_useCount++ change the table itself.
        /// </summary>
        private ref Demech2.AnimationTable.AnimFrame Frame(int p_set, int p_frame) => ref Sim.g_animFrames[p_set, p_frame];

        public int FirstResource(int p_index)
        {
            if (p_index < 0 || p_index >= AnimationCount) return -1;
            Demech2.AnimationTable.Animation slot = Slot(p_index);
            // A negative flag or set marks an unused slot, which is reported as -1 just like an
            // out-of-range index.
            if (slot.m_flags < 0 || slot.m_set < 0) return -1;
            return Frame(slot.m_set, 0).m_resourceId;
        }

        public int CurrentFrame(int p_index)
        {
            // Gives -1 when IsDrawn is false; AnimatedFaceTexture uses that value to keep its last
            // frame.
            if (!IsDrawn(p_index)) return -1;
            return Slot(p_index).m_frame;
        }

        public int CurrentResource(int p_index)
        {
            if (!IsDrawn(p_index)) return -1;
            Demech2.AnimationTable.Animation slot = Slot(p_index);
            return Frame(slot.m_set, slot.m_frame).m_resourceId;
        }

        public Texture2D CurrentTexture(MWImporter.PrjFile p_prj, int p_index, bool p_transparent)
        {
            if (!IsDrawn(p_index)) return null;
            Demech2.AnimationTable.Animation slot = Slot(p_index);
            ref Demech2.AnimationTable.AnimFrame frame = ref Frame(slot.m_set, slot.m_frame);
            // The use count rises on every request, even when the cel then fails to load; m_loaded
            // is set only after a successful load.
            frame.m_useCount++;
            Texture2D[] cel = LoadCel(p_prj, frame.m_resourceId);
            if (cel == null) return null;
            frame.m_loaded = true;
            // The cel comes back as an array of textures: index 1 is taken for the transparent
            // form, index 0 otherwise.
            return cel[p_transparent ? 1 : 0];
        }

        public string CurrentCelName(MWImporter.PrjFile p_prj, int p_index)
        {
            if (!IsDrawn(p_index)) return null;
            Demech2.AnimationTable.Animation slot = Slot(p_index);
            return p_prj.GetResourceName("CEL", Frame(slot.m_set, slot.m_frame).m_resourceId);
        }

        public Texture2D CurrentAlphaTexture(MWImporter.PrjFile p_prj, int p_index)
        {
            if (!IsDrawn(p_index)) return null;
            Demech2.AnimationTable.Animation slot = Slot(p_index);
            ref Demech2.AnimationTable.AnimFrame frame = ref Frame(slot.m_set, slot.m_frame);
            frame.m_useCount++;
            Texture2D alpha = LoadAlphaCel(p_prj, frame.m_resourceId);
            if (alpha == null) return null;
            frame.m_loaded = true;
            return alpha;
        }

        public Texture2D LoadAlphaCel(MWImporter.PrjFile p_prj, int p_resourceId)
            => CelTextures.Get(p_prj, p_resourceId, CelTextures.Kind.Alpha, Palette ?? MissionData.pal)?[0];

        public Texture2D[] LoadCel(MWImporter.PrjFile p_prj, int p_resourceId)
            => CelTextures.Get(p_prj, p_resourceId, CelTextures.Kind.Anim, Palette ?? MissionData.pal);

        public bool Animates(int p_index)
            => p_index >= 0 && p_index < AnimationCount && Slot(p_index).m_flags >= 0 && Slot(p_index).m_delay != 0;

        public List<int> SetFrames(int p_index)
        {
            var frames = new List<int>();
            if (p_index < 0 || p_index >= AnimationCount) return frames;
            Demech2.AnimationTable.Animation slot = Slot(p_index);
            if (slot.m_flags < 0 || slot.m_set < 0) return frames;
            // A set is read up to the first frame whose resource id is 0 or less, or FramesPerSet
            // frames; for example, ids 5, 6, 7, 0, 9 give [5, 6, 7].
            for (int i = 0; i < FramesPerSet && Frame(slot.m_set, i).m_resourceId > 0; i++)
                frames.Add(Frame(slot.m_set, i).m_resourceId);
            return frames;
        }

        public Vector2Int FrameSize(MWImporter.PrjFile p_prj, int p_index)
        {
            if (p_index >= 0 && p_index < AnimationCount)
            {
                Demech2.AnimationTable.Animation slot = Slot(p_index);
                // Unlike FirstResource, this does not test m_flags; only the set and the first
                // frame's resource id are checked.
                if (slot.m_set >= 0 && Frame(slot.m_set, 0).m_resourceId > 0)
                {
                    Texture2D[] cel = LoadCel(p_prj, Frame(slot.m_set, 0).m_resourceId);
                    if (cel != null) return TextureMods.LogicalSize(cel[0]);
                }
            }
            // An out-of-range index, an empty set or a failed load all give 64 by 64.
            return new Vector2Int(64, 64);
        }
    }
}
