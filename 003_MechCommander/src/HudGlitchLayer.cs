/*
 * Draws one quad per packed HUD element, sampling that element's cell of a texture atlas, and
 * passes per-element tear values to the material through extra UV channels. Elements first collect
 * HUD geometry into pieces, one per run of same-texture additions, and track its screen bounds.
 * Show relies on each element's Screen, Slot and Packed having been set beforehand. It rebuilds
 * the vertex list and marks the mesh dirty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public sealed class HudGlitchLayer : MaskableGraphic
{
    public sealed class Piece
    {
        public Texture Texture;
        public readonly List<UIVertex> Vertices = new List<UIVertex>();
        public readonly List<int> Indices = new List<int>();
        public Mesh Mesh;
    }

    public sealed class Element
    {
        public int Key;
        public string Label;
        public Vector2 Min;
        public Vector2 Max;
        /// <summary>
        /// Count of Pieces in use; list entries past it are kept for reuse, along with their
        /// meshes.
        /// </summary>
        public int PieceCount;
        public RectInt Screen; // integer screen rect the mesh fills exactly
        public RectInt Slot; // content's cell in the atlas
        public bool Packed; // only packed elements are drawn
        public readonly List<Piece> Pieces = new List<Piece>();

        public bool Empty => PieceCount == 0;

        public void Reset(int p_key, string p_label)
        {
            Key = p_key;
            Label = p_label;
            // Inverted extremes, so the first added vertex sets both bounds.
            Min = new Vector2(float.MaxValue, float.MaxValue);
            Max = new Vector2(float.MinValue, float.MinValue);
            PieceCount = 0;
            Packed = false;
        }

        /// <summary>
        /// Copies every vertex from p_firstVertex to the end and every index from p_firstIndex to
        /// the end. A call with the same texture as the last piece extends that piece.
        /// </summary>
        public void Add(Texture p_texture, List<UIVertex> p_vertices, int p_firstVertex, List<int> p_indices, int p_firstIndex)
        {
            Piece piece = PieceCount > 0 ? Pieces[PieceCount - 1] : null;
            if (piece == null || piece.Texture != p_texture)
            {
                if (Pieces.Count == PieceCount) Pieces.Add(new Piece { Mesh = new Mesh { name = "HUD glitch piece" } });
                piece = Pieces[PieceCount++];
                piece.Texture = p_texture;
                piece.Vertices.Clear();
                piece.Indices.Clear();
            }

            // Shifts indices into the piece's own numbering. Example: the piece holds 8 vertices
            // and p_firstVertex is 20, so rebase is -12 and index 20 becomes 8.
            int rebase = piece.Vertices.Count - p_firstVertex;
            for (int i = p_firstVertex; i < p_vertices.Count; i++)
            {
                UIVertex v = p_vertices[i];
                piece.Vertices.Add(v);
                Min = Vector2.Min(Min, v.position);
                Max = Vector2.Max(Max, v.position);
            }

            for (int i = p_firstIndex; i < p_indices.Count; i++)
                piece.Indices.Add(p_indices[i] + rebase);
        }

        public void Release()
        {
            foreach (Piece piece in Pieces)
                Destroy(piece.Mesh);
            Pieces.Clear();
            PieceCount = 0;
        }
    }

    private readonly List<UIVertex> vertices = new List<UIVertex>();
    private readonly List<int> indices = new List<int>();

    private Texture source;

    public Texture Source
    {
        get => source;
        set
        {
            if (source == value) return;
            source = value;
            SetMaterialDirty();
        }
    }

    public override Texture mainTexture => source != null ? source : Texture2D.whiteTexture;

    /// <summary>
    /// Maps the low 24 bits of the combined hash into [0, 1). HashCode.Combine is seeded per
    /// process, so values stay stable within a run but differ between runs.
    /// </summary>
    public static float Hash(int p_key, int p_step, int p_salt)
        => (System.HashCode.Combine(p_key, p_step, p_salt) & 0xFFFFFF) / 16777216f;

    /// <summary>
    /// Divides RenderClock by 181 to get seconds. The step advances 20 to 60 times a second,
    /// depending on the key, and a new episode starts 1.5 times a second. About 35% of episodes
    /// tear. Within one, a step is a full tear (1) with 20% odds, otherwise 0.2 to 0.45.
    /// </summary>
    public static float Tear(int p_key, out int p_step)
    {
        float ticks = SimClock.RenderClock / 181f;
        float rate = 20f + 40f * Hash(p_key, 0, 1);
        p_step = Mathf.FloorToInt(ticks * rate + Hash(p_key, 0, 2) * 1000f);
        int episode = Mathf.FloorToInt(ticks * 1.5f + Hash(p_key, 0, 3) * 1000f);
        if (Hash(p_key, episode, 4) >= 0.65f) return 0f;
        return Hash(p_key, p_step, 5) < 0.2f ? 1f : 0.2f + 0.25f * Hash(p_key, p_step, 6);
    }

    /// <summary>Element key for a HUD group.</summary>
    public static int GroupKey(int p_group) => System.HashCode.Combine(3, p_group);

    public void Show(List<Element> p_elements, Matrix4x4 p_fromScreen, int p_atlasWidth, int p_atlasHeight)
    {
        vertices.Clear();
        indices.Clear();

        Vector2 atlas = new Vector2(p_atlasWidth, p_atlasHeight);
        foreach (Element e in p_elements)
        {
            if (!e.Packed) continue;
            int key = e.Key;
            float tear = Tear(key, out int step);
            float shift = Mathf.Floor(Hash(key, step, 7) * 997f);

            RectInt screen = e.Screen;
            RectInt slot = e.Slot;
            // A tearing quad grows by 30% of its size plus 12 on each side; a 100x40 rect gets 42
            // and 24.
            Vector2 pad = tear > 0f ? new Vector2(screen.width, screen.height) * 0.3f + Vector2.one * 12f : Vector2.zero;
            Vector2 min = screen.min - pad;
            Vector2 max = screen.max + pad;
            // Offset from screen space into atlas pixels. Padded corners therefore map outside the
            // slot, and the slot bounds travel in uv2.
            Vector2 toSlot = slot.min - screen.min;
            // Packs a constant 1, a row shift from 0 to 996, and the tear amount.
            Vector4 info = new Vector4(1f, shift, tear, 0f);
            Vector4 rect = new Vector4(slot.xMin / atlas.x, slot.yMin / atlas.y, slot.xMax / atlas.x, slot.yMax / atlas.y);
            int first = vertices.Count;
            Corner(new Vector2(min.x, min.y));
            Corner(new Vector2(max.x, min.y));
            Corner(new Vector2(max.x, max.y));
            Corner(new Vector2(min.x, max.y));
            indices.Add(first);
            indices.Add(first + 1);
            indices.Add(first + 2);
            indices.Add(first);
            indices.Add(first + 2);
            indices.Add(first + 3);

            void Corner(Vector2 p_screen)
            {
                Vector2 uv = (p_screen + toSlot) / atlas;
                vertices.Add(new UIVertex
                {
                    position = (Vector2)p_fromScreen.MultiplyPoint3x4(p_screen),
                    color = Color.white,
                    uv0 = new Vector4(uv.x, uv.y, 0f, 0f),
                    uv1 = info,
                    uv2 = rect
                });
            }
        }

        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper p_helper)
    {
        p_helper.Clear();
        if (vertices.Count == 0) return;
        p_helper.AddUIVertexStream(vertices, indices);
    }
}
