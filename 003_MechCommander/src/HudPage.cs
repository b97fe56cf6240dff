/*
 * Turns cockpit drawing calls (palette art frames, font glyphs, lines, polygons, rectangles,
 * ellipses and external textures) into quads held in per-texture HudBatch meshes on a screen-space
 * canvas, where one source pixel is one page unit. A frame starts with Begin, which recycles the
 * batches and the glitch bookkeeping. Each drawing call then runs Place to pick the pane's spread
 * offset and glitch element before Emit or Polygon appends vertices. End uploads the CPU-side
 * atlas and either shows the batches or replays the recorded geometry through HudGlitchLayer.
 * Bitmaps are cached in one square atlas by shelf packing, and the whole atlas is wiped when the
 * palette version changes or space runs out.
 */
using System;
using System.Collections.Generic;
using Demech2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>A cockpit surface drawn as vector geometry on a screen-space canvas.  Source bitmaps and font glyphs
///  are packed into one atlas and drawn as textured quads.  Lines, fills and ellipses are shaded from their own
///  shape parameters.  Geometry is specified in source pixels.  In glitch mode the geometry of each element is
///  rendered into an offscreen atlas and shown through <see cref="HudGlitchLayer"/>.</summary>
public sealed class HudPage : MonoBehaviour, ICockpitSurface
{
    /// <summary>
    /// Side of the square atlas in texels. Allocate, Blit and the UV maths in Art all index or
    /// divide by it.
    /// </summary>
    private const int AtlasSize = 2048;

    /// <summary>
    /// Spare half-width and half-height around the page in page units, recomputed in Begin;
    /// SpreadOf scales it per pane.
    /// </summary>
    private Vector2 spread;
    /// <summary>
    /// Vertical stretch of one page unit that gives the page a 4:3 shape; for example, a 640x400
    /// page gets 640*3/4/400 = 1.2.
    /// </summary>
    private float pixelHeight = 1f;
    /// <summary>
    /// Offset of the pane being drawn, set by Place and added to every vertex position in Vertex,
    /// so Place must run before any geometry is emitted.
    /// </summary>
    private Vector2 shift;

    private Canvas canvas;
    private CanvasScaler scaler;
    private RectTransform page;
    /// <summary>
    /// Batches persist across frames and are reused in order. batchCount is how many are in use
    /// this frame, and current is the last one handed out by Use.
    /// </summary>
    private readonly List<HudBatch> batches = new List<HudBatch>();
    private int batchCount;
    private HudBatch current;

    private Texture2D atlas;
    /// <summary>
    /// CPU copy of the atlas, written by Blit. It is uploaded in End only while atlasDirty is set,
    /// and atlasPalette is the palette version the cached pixels were expanded with.
    /// </summary>
    private Color32[] atlasPixels;
    private bool atlasDirty;
    private int atlasPalette = -1;
    /// <summary>
    /// Shelf packer cursor: shelfX runs along the current row, shelfY is the row's top, and
    /// shelfHeight is the tallest entry in the row including its gap.
    /// </summary>
    private int shelfX, shelfY, shelfHeight;
    private static Material s_material;

    /// <summary>Offscreen target into which the glitched geometry is rendered each frame.</summary>
    private RenderTexture glitchAtlas;
    private HudGlitchLayer glitchLayer;
    private CommandBuffer glitchCommands;
    private MaterialPropertyBlock glitchProperties;
    private static Material s_glitchMaterial;
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    /// <summary>
    /// Texels added on each side of an element's screen rectangle when it is packed into the glitch
    /// atlas.
    /// </summary>
    private const int GlitchSlotBorder = 2;
    /// <summary>
    /// Cap on the glitch atlas height; elements whose slot would reach past it are skipped for the
    /// frame.
    /// </summary>
    private const int GlitchAtlasMaxHeight = 8192;
    /// <summary>Why the glitched geometry went where it did.  "No glitch frame yet" until the first glitch draws.</summary>
    public string GlitchStats { get; private set; } = "No glitch frame yet";
    private readonly VertexHelper glitchVertices = new VertexHelper();
    private readonly List<HudGlitchLayer.Element> glitchElements = new List<HudGlitchLayer.Element>();
    /// <summary>Elements kept across frames: clearing reuses their mesh slots (<see cref="HudGlitchLayer.Element.Reset"/>)
    ///  instead of releasing and regenerating them.</summary>
    private readonly List<HudGlitchLayer.Element> glitchElementPool = new List<HudGlitchLayer.Element>();
    /// <summary>
    /// Maps the key built in Place to the element's index in glitchElements for the current frame.
    /// </summary>
    private readonly Dictionary<int, int> glitchElementIndex = new Dictionary<int, int>();
    /// <summary>
    /// Counts full-display draws per shape id this frame, so repeated draws of one shape get
    /// separate glitch elements.
    /// </summary>
    private readonly Dictionary<int, int> glitchShapeCounts = new Dictionary<int, int>();
    /// <summary>The element this frame's geometry belongs to, or -1 when the glitch should not see it.</summary>
    private int glitchElement = -1;
    /// <summary>
    /// Snapshot of Display taken in Begin, which Place compares panes against.
    /// </summary>
    private Pane glitchDisplay;

    private struct AtlasRect { public int X, Y, Width, Height; }
    /// <summary>
    /// Cached atlas rectangles keyed by shape id, frame number and colour-6 replacement (-1 for
    /// none).
    /// </summary>
    private readonly Dictionary<(int, int, int), AtlasRect> shapeRects = new Dictionary<(int, int, int), AtlasRect>();
    /// <summary>
    /// Cached glyph rectangles keyed by font, the low byte of the character and entry 14 of the
    /// colour table.
    /// </summary>
    private readonly Dictionary<(Demech2.VfxFont, int, int), AtlasRect> glyphRects = new Dictionary<(Demech2.VfxFont, int, int), AtlasRect>();

    /// <summary>
    /// Primitive codes written into uv1.z by Vertex so the shader can choose how to shade each
    /// quad.
    /// </summary>
    private const int ArtType = 0, FillType = 1, LineType = 2, EllipseType = 3, FilledEllipseType = 4, ViewType = 5;

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>Whether the page draws through the glitch path.</summary>
    public bool Glitching { get; set; }

    /// <summary>The glitch group of the geometry being drawn; 0 for none.</summary>
    public int GlitchGroup { get; set; }

    /// <summary>
    /// Created lazily from Resources and shared by every page. It returns null when the shader is
    /// missing, and End then stays off the glitch path.
    /// </summary>
    private static Material GlitchMaterial
    {
        get
        {
            if (s_glitchMaterial == null)
            {
                Shader shader = Resources.Load<Shader>("Shaders/HudGlitch");
                if (shader == null) { Debug.LogError("HudPage: no Resources/Shaders/HudGlitch shader"); return null; }
                s_glitchMaterial = new Material(shader) { name = "HUD glitch" };
            }
            return s_glitchMaterial;
        }
    }

    /// <summary>
    /// Shared material for the batches and the glitch replay. It is loaded once and returns null
    /// when the shader cannot be found.
    /// </summary>
    private static Material Material
    {
        get
        {
            if (s_material == null)
            {
                Shader shader = Resources.Load<Shader>("Shaders/HudVector");
                if (shader == null) { Debug.LogError("HudPage: no Resources/Shaders/HudVector shader"); return null; }
                s_material = new Material(shader) { name = "HUD" };
            }
            return s_material;
        }
    }

    private static int UiLayer
    {
        // Falls back to layer 5 when no layer is named "UI".
        get { int layer = LayerMask.NameToLayer("UI"); return layer < 0 ? 5 : layer; }
    }

    /// <summary>The page's own source-pixel area.</summary>
    public Pane Screen => new Pane(0, 0, Width - 1, Height - 1);

    /// <summary>The area the canvas actually shows, in page pixels: the page plus whatever the window adds around it.</summary>
    public Pane Display
    {
        get
        {
            // The canvas rect is in canvas units, and dividing y by pixelHeight turns it into page
            // rows.
            Vector2 size = ((RectTransform)canvas.transform).rect.size;
            size.y /= pixelHeight;
            // Spare space is split evenly on both sides. For example, a 640-wide page on an
            // 852-wide canvas gives extraX = 106, so the pane runs from -106 to 745.
            int extraX = Mathf.Max(0, Mathf.RoundToInt((size.x - Width) / 2f));
            int extraY = Mathf.Max(0, Mathf.RoundToInt((size.y - Height) / 2f));
            return new Pane(-extraX, -extraY, Width - 1 + extraX, Height - 1 + extraY);
        }
    }

    public Vector2 ScreenToPage(Vector2 p_screen)
    {
        float scale = canvas.scaleFactor;
        Vector2 centre = new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height) / 2f;
        // Measured from the screen centre because the page is centred on the canvas. Dividing by
        // the scale factor gives canvas units, and y is flipped and unstretched because page y
        // points down.
        Vector2 offset = (p_screen - centre) / scale;
        return new Vector2(offset.x + Width / 2f, Height / 2f - offset.y / pixelHeight);
    }

    /// <summary>How far a pane is pushed outward: panes near the page's edges move with the spare width and height,
    ///  panes around the middle stay put.</summary>
    public Vector2 SpreadOf(Pane p_pane)
    {
        // Maps the pane centre to -1..1 across the page. Values within 0.25 of the middle give 0,
        // and the weight ramps to ±1 at 0.5. For example, on a 640 page, centre 40 gives
        // (40-320)/320 = -0.875 and a weight of -1, while centre 400 gives 0.25 and a weight of 0.
        float Weight(float p_middle, float p_half)
        {
            float position = (p_middle - p_half) / p_half;
            return Mathf.Sign(position) * Mathf.Clamp01((Mathf.Abs(position) - 0.25f) / 0.25f);
        }
        // X1 and Y1 are inclusive, so the +1 finds the true centre of the covered pixels.
        return new Vector2(spread.x * Weight((p_pane.X0 + p_pane.X1 + 1) / 2f, Width / 2f),
            spread.y * Weight((p_pane.Y0 + p_pane.Y1 + 1) / 2f, Height / 2f));
    }

    public Vector2 PageToScreen(Vector2 p_page)
    {
        float scale = canvas.scaleFactor;
        Vector2 centre = new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height) / 2f;
        // Inverse of ScreenToPage: the offset from the page centre is scaled, y is flipped and
        // stretched by pixelHeight, and the screen centre is added.
        return new Vector2((p_page.x - Width / 2f) * scale + centre.x, (Height / 2f - p_page.y) * pixelHeight * scale + centre.y);
    }

    /// <summary>
    /// Falls back to 1 before the canvas exists, so Margin stays finite.
    /// </summary>
    public float Scale => canvas != null ? canvas.scaleFactor : 1f;

    /// <summary>Builds the page: a ScreenSpaceOverlay canvas scaled against a 4:3 reference of the page's width, on
    ///  which each source pixel is one page unit wide and stretched vertically to keep the 4:3 shape.</summary>
    public static HudPage Create(string p_name, int p_width, int p_height, int p_sortingOrder)
    {
        GameObject go = new GameObject(p_name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler)) { layer = HudPage.UiLayer };
        HudPage page = go.AddComponent<HudPage>();
        page.Width = p_width;
        page.Height = p_height;
        // Example: a 640x480 page gets 640*3/4/480 = 1, so no stretch.
        page.pixelHeight = p_width * 3f / 4f / p_height;

        page.canvas = go.GetComponent<Canvas>();
        page.canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        page.canvas.sortingOrder = p_sortingOrder;
        // Vertex writes the page position, shape parameters and clip into uv1 to uv3. The canvas
        // only passes these channels through to the shader when they are enabled here.
        page.canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2 | AdditionalCanvasShaderChannels.TexCoord3;

        page.scaler = go.GetComponent<CanvasScaler>();
        page.scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // With the Expand match mode the whole 4:3 reference is always visible, and any extra
        // window area becomes the spare space that Display and spread measure.
        page.scaler.referenceResolution = new Vector2(p_width, p_width * 3f / 4f);
        page.scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

        GameObject holder = new GameObject("Page", typeof(RectTransform)) { layer = HudPage.UiLayer };
        holder.transform.SetParent(go.transform, false);
        page.page = (RectTransform)holder.transform;
        page.page.anchorMin = page.page.anchorMax = new Vector2(0.5f, 0.5f);
        page.page.pivot = new Vector2(0.5f, 0.5f);
        page.page.sizeDelta = new Vector2(p_width, p_height);
        // The holder is stretched vertically, so its children can lay out geometry in unstretched
        // page units.
        page.page.localScale = new Vector3(1f, page.pixelHeight, 1f);
        page.CreateAtlas();
        return page;
    }

    private void CreateAtlas()
    {
        // Bilinear sampling without mipmaps lets the grown fringe in Art blend art edges, and
        // Clamp keeps samples at the atlas edge from wrapping.
        atlas = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, false) { name = "HUD atlas" };
        atlas.filterMode = FilterMode.Bilinear;
        atlas.wrapMode = TextureWrapMode.Clamp;
        atlasPixels = new Color32[AtlasSize * AtlasSize];
        ClearAtlas();
    }

    private void ClearAtlas()
    {
        // Every cached rectangle is forgotten as well, so shapes and glyphs are blitted again on
        // their next use. The palette version is recorded because Blit bakes palette colours into
        // the pixels.
        System.Array.Clear(atlasPixels, 0, atlasPixels.Length);
        shapeRects.Clear();
        glyphRects.Clear();
        shelfX = shelfY = shelfHeight = 0;
        atlasDirty = true;
        atlasPalette = HudArt.PaletteVersion;
    }

    /// <summary>Places a bitmap of a shape in the atlas, row by row with a one-texel gap so neighbours do not bleed.</summary>
    private AtlasRect Allocate(int width, int height)
    {
        // The entry plus a one-texel border on each side must fit. For example, at shelfX 2000 a
        // 50-wide entry needs 2052 > 2048, so a new row starts below the tallest entry of this
        // one.
        if (shelfX + width + 2 > AtlasSize) { shelfY += shelfHeight; shelfX = shelfHeight = 0; }
        // Width -1 signals that the atlas is full. Callers then clear the atlas and retry once.
        if (shelfY + height + 2 > AtlasSize || width + 2 > AtlasSize) return new AtlasRect { Width = -1 };
        AtlasRect rect = new AtlasRect { X = shelfX + 1, Y = shelfY + 1, Width = width, Height = height };
        shelfX += width + 2;
        shelfHeight = Math.Max(shelfHeight, height + 2);
        return rect;
    }

    private void Blit(AtlasRect rect, VfxImage image, Func<int, int> color)
    {
        Color32[] palette = HudArt.Palette;
        for (int y = 0; y < image.Height; y++)
        {
            // Source row 0 is the top of the image, and atlas rows are stored bottom-up for
            // SetPixels32, so source rows are written in reverse order.
            int row = (rect.Y + image.Height - 1 - y) * AtlasSize + rect.X;
            for (int x = 0; x < image.Width; x++)
            {
                // The mapping can recolour or drop a pixel: a negative index becomes a transparent
                // texel, and other indices are masked into the 256-entry palette.
                int index = color(image.Pixels[y * image.Width + x]);
                atlasPixels[row + x] = index >= 0 ? palette[index & 0xFF] : default;
            }
        }
        atlasDirty = true;
    }

    /// <summary>Starts a frame: resets the atlas if the palette changed and recycles the meshes.</summary>
    public void Begin()
    {
        // Cached atlas pixels hold colours from the old palette, so a palette change forces every
        // bitmap to be blitted again.
        if (atlasPalette != HudArt.PaletteVersion) ClearAtlas();
        Vector2 size = ((RectTransform)canvas.transform).rect.size;
        size.y /= pixelHeight;
        // Horizontal spare space is taken only up to a 4:3 width, while vertical spare space is
        // not capped. For example, a 640x480 page on a 1000x480 canvas gives (853.3-640)/2 ≈ 106.7
        // across and 0 down.
        spread = new Vector2(Mathf.Max(0f, (Mathf.Min(size.x, Width * 4f / 3f) - Width) / 2f), Mathf.Max(0f, (size.y - Height) / 2f));
        // Meshes are emptied but their objects are kept, and End hides any batch this frame does
        // not reach.
        for (int i = 0; i < batchCount; i++) batches[i].Clear();
        batchCount = 0;
        current = null;
        glitchElements.Clear();
        glitchElementIndex.Clear();
        glitchShapeCounts.Clear();
        glitchElement = -1;
        if (Glitching) glitchDisplay = Display;
    }

    /// <summary>Chooses the glitch element for the geometry that follows: a lister's group comes first, then a shape
    ///  drawn over the whole display is numbered by shape and occurrence, and every other pane keys on its edges.</summary>
    private void Place(Pane p_pane, int p_shape = -1)
    {
        // The shift is set even when glitching is off, so every drawing entry point must call
        // Place before it emits geometry.
        shift = SpreadOf(p_pane);
        glitchElement = -1;
        if (!Glitching) return;
        int key;
        string description;
        // A nonzero GlitchGroup overrides pane and shape, so everything drawn under one group
        // shares one element.
        if (GlitchGroup != 0)
        {
            key = HudGlitchLayer.GroupKey(GlitchGroup);
            description = "group " + GlitchGroup;
        }
        else if (p_shape >= 0 && p_pane.X0 == glitchDisplay.X0 && p_pane.Y0 == glitchDisplay.Y0
            && p_pane.X1 == glitchDisplay.X1 && p_pane.Y1 == glitchDisplay.Y1)
        {
            // The occurrence count keeps repeated draws apart. For example, the second draw of
            // shape 0x12 this frame gets key Combine(1, 0x12, 1), separate from the first.
            if (!glitchShapeCounts.TryGetValue(p_shape, out int drawn)) drawn = 0;
            glitchShapeCounts[p_shape] = drawn + 1;
            key = HashCode.Combine(1, p_shape, drawn);
            description = "shape " + p_shape.ToString("x") + " #" + drawn;
        }
        else { key = HashCode.Combine(2, p_pane.X0, p_pane.Y0, p_pane.X1, p_pane.Y1); description = "pane " + p_pane; }
        // The leading 1 or 2 in the hash separates shape keys from pane keys. A key not seen this
        // frame takes the next pool entry, and the pool grows only when this frame needs more
        // elements than any earlier frame.
        if (!glitchElementIndex.TryGetValue(key, out glitchElement))
        {
            glitchElement = glitchElements.Count;
            glitchElementIndex[key] = glitchElement;
            if (glitchElementPool.Count <= glitchElement) glitchElementPool.Add(new HudGlitchLayer.Element());
            HudGlitchLayer.Element element = glitchElementPool[glitchElement];
            element.Reset(key, description);
            glitchElements.Add(element);
        }
    }

    /// <summary>Captures newly emitted geometry for the glitch path.  Capture order within an element is submission
    ///  order, so later geometry still paints over earlier geometry.</summary>
    private void Record(HudBatch p_batch, int p_firstVertex, int p_firstIndex)
    {
        // glitchElement is -1 when glitching is off or Place has not run since Begin, so nothing
        // is captured.
        if (glitchElement < 0) return;
        glitchElements[glitchElement].Add(p_batch.mainTexture, p_batch.Vertices, p_firstVertex, p_batch.Indices, p_firstIndex);
    }

    /// <summary>Uploads the atlas, empties the batches this frame left unused, and kicks the canvases.</summary>
    public void End()
    {
        // Uploads only after a Blit or ClearAtlas, so frames that reuse cached art skip the
        // texture upload.
        if (atlasDirty)
        {
            atlas.SetPixels32(atlasPixels);
            atlas.Apply(false, false);
            atlasDirty = false;
        }

        // Both materials are needed, because the replay draws with the batch material into the
        // glitch atlas and the layer shows it with the glitch material.
        bool glitch = Glitching && GlitchMaterial != null && Material != null;

        for (int i = 0; i < batches.Count; i++)
        {
            HudBatch batch = batches[i];
            // In glitch mode every batch is hidden and the glitch layer shows their geometry
            // instead. Outside it, batches past batchCount are hidden because their meshes were
            // emptied in Begin.
            bool active = i < batchCount && !glitch;
            if (batch.gameObject.activeSelf != active) batch.gameObject.SetActive(active);
            // Marks the batch so the canvas rebuilds its mesh from this frame's Vertices.
            if (active) batch.SetVerticesDirty();
        }

        if (glitch) DrawGlitch();
        if (glitchLayer != null && glitchLayer.gameObject.activeSelf != glitch) glitchLayer.gameObject.SetActive(glitch);
    }

    /// <summary>Replays the captured geometry through <seealso cref="HudGlitchLayer"/>: each element's screen rectangle
    ///  is packed into the glitch atlas, the element is rendered into its slot, and the layer shows the slots.</summary>
    private void DrawGlitch()
    {
        int screenW = UnityEngine.Screen.width, screenH = UnityEngine.Screen.height;
        // For a ScreenSpaceOverlay canvas, world space is screen pixels, so this maps page-local
        // vertex positions to screen pixels.
        Matrix4x4 toScreen = page.localToWorldMatrix;

        int packed = 0, empty = 0, atX = 0, atRow = 0, rowHeight = 0, used = 0;
        foreach (HudGlitchLayer.Element element in glitchElements)
        {
            element.Packed = false;
            if (element.Empty) continue;
            // The element's page-local bounds are turned into a screen rectangle, clamped to the
            // screen and then padded by the border, so x0 can be as low as -2.
            Vector2 a = toScreen.MultiplyPoint3x4(element.Min), b = toScreen.MultiplyPoint3x4(element.Max);
            int x0 = Mathf.Max(Mathf.FloorToInt(Mathf.Min(a.x, b.x)), 0) - GlitchSlotBorder;
            int y0 = Mathf.Max(Mathf.FloorToInt(Mathf.Min(a.y, b.y)), 0) - GlitchSlotBorder;
            int x1 = Mathf.Min(Mathf.CeilToInt(Mathf.Max(a.x, b.x)), screenW) + GlitchSlotBorder;
            int y1 = Mathf.Min(Mathf.CeilToInt(Mathf.Max(a.y, b.y)), screenH) + GlitchSlotBorder;
            if (x1 <= x0 || y1 <= y0) continue;               /* fully off-screen pieces are clipped */
            // Slots are packed in shelves as wide as the screen. When a slot does not fit on the
            // current row, the next row starts below the tallest slot so far.
            int slotWidth = Mathf.Min(x1 - x0, screenW), slotHeight = y1 - y0;
            if (atX + slotWidth > screenW) { atRow += rowHeight; atX = rowHeight = 0; }
            // Skipped elements keep Packed false and are counted as skipped in GlitchStats.
            if (atRow + slotHeight > GlitchAtlasMaxHeight) continue;   /* too many tall groups: skipped, listed below */
            element.Screen = new RectInt(x0, y0, slotWidth, slotHeight);
            element.Slot = new RectInt(atX, atRow, slotWidth, slotHeight);
            element.Packed = true;
            atX += slotWidth;
            rowHeight = Mathf.Max(rowHeight, slotHeight);
            used = Mathf.Max(used, atRow + slotHeight);
            packed++;
        }
        foreach (HudGlitchLayer.Element element in glitchElements) { if (!element.Packed && element.Empty) empty++; }
        // The height is rounded up to a multiple of 256, at least 256 and at most the cap. For
        // example, 300 used rows give 512.
        int atlasHeight = Mathf.Min(GlitchAtlasMaxHeight, Mathf.Max(256, (used + 255) / 256 * 256));
        GlitchStats = glitchElements.Count + " elements: " + packed + " packed, " + empty + " empty, "
            + (glitchElements.Count - packed - empty) + " skipped; atlas " + screenW + "x" + atlasHeight + " (" + used + " rows used)";

        // The texture is replaced only when the screen width changes or more rows are needed, so a
        // taller existing texture is kept.
        if (glitchAtlas == null || glitchAtlas.width != screenW || glitchAtlas.height < atlasHeight)
        {
            if (glitchAtlas != null) glitchAtlas.Release();
            glitchAtlas = new RenderTexture(screenW, atlasHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default) { name = "HUD glitch" };
        }

        if (glitchLayer == null)
        {
            GameObject go = new GameObject("Glitch", typeof(RectTransform), typeof(CanvasRenderer)) { layer = HudPage.UiLayer };
            go.transform.SetParent(page, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            glitchLayer = go.AddComponent<HudGlitchLayer>();
            glitchLayer.raycastTarget = false;
            glitchLayer.material = GlitchMaterial;
            glitchCommands = new CommandBuffer { name = "HUD glitch" };
            glitchProperties = new MaterialPropertyBlock();
        }
        // Moving the layer last makes it draw above the batches it replaces.
        glitchLayer.transform.SetAsLastSibling();
        glitchLayer.Source = glitchAtlas;
        // The inverse matrix lets the layer map each element's screen and slot rectangles back
        // into page-local space.
        glitchLayer.Show(glitchElements, toScreen.inverse, glitchAtlas.width, glitchAtlas.height);

        glitchCommands.Clear();
        glitchCommands.SetRenderTarget(glitchAtlas);
        // Clears colour only, to transparent, so unused areas of the atlas show nothing.
        glitchCommands.ClearRenderTarget(false, true, Color.clear);
        // The orthographic projection maps atlas pixel coordinates directly, and
        // GetGPUProjectionMatrix adapts it to the platform's clip-space conventions.
        glitchCommands.SetViewProjectionMatrices(Matrix4x4.identity,
            GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(0f, glitchAtlas.width, 0f, glitchAtlas.height, -1f, 1f), false));
        foreach (HudGlitchLayer.Element element in glitchElements)
        {
            if (!element.Packed) continue;
            // Page space goes to screen space and is then shifted from the element's screen origin
            // to its slot. For example, screen (100,50) with slot (0,0) is translated by
            // (-100,-50).
            Matrix4x4 slot = Matrix4x4.Translate(new Vector3(element.Slot.x - element.Screen.x, element.Slot.y - element.Screen.y, 0f)) * toScreen;
            for (int i = 0; i < element.PieceCount; i++)
            {
                HudGlitchLayer.Piece piece = element.Pieces[i];
                glitchVertices.Clear();
                // Each piece's mesh is refilled from its captured vertices every frame before it
                // is drawn.
                glitchVertices.AddUIVertexStream(piece.Vertices, piece.Indices);
                glitchVertices.FillMesh(piece.Mesh);
                glitchProperties.SetTexture(MainTexId, piece.Texture);
                glitchCommands.DrawMesh(piece.Mesh, slot, Material, 0, 0, glitchProperties);
            }
        }
        Graphics.ExecuteCommandBuffer(glitchCommands);
    }

    private HudBatch Use(Texture p_texture)
    {
        // Consecutive draws with the same texture share one batch. Switching textures, even back
        // to an earlier one, takes a new batch so the paint order stays correct.
        if (current != null && current.Source == p_texture) return current;
        if (batchCount == batches.Count)
        {
            // New batches stretch over the whole page holder, so their vertex positions are
            // page-local.
            GameObject go = new GameObject("Batch " + batchCount, typeof(RectTransform), typeof(CanvasRenderer)) { layer = HudPage.UiLayer };
            go.transform.SetParent(page, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            HudBatch batch = go.AddComponent<HudBatch>();
            batch.raycastTarget = false;
            batch.material = Material;
            batches.Add(batch);
        }
        current = batches[batchCount++];
        // The material is dirtied only when the batch's texture actually changes.
        if (current.Source != p_texture) { current.Source = p_texture; current.SetMaterialDirty(); }
        // Sibling order follows submission order, so later batches draw above earlier ones.
        current.transform.SetSiblingIndex(batchCount - 1);
        return current;
    }

    /// <summary>One device pixel in page units: the anti-aliasing fringe keeps this width on screen whatever the window size.</summary>
    private float Margin => 1f / Mathf.Max(Scale, 0.01f);

    /// <summary>
    /// X1 and Y1 are inclusive pixels, so 1 is added to give exclusive right and bottom edges for
    /// the shader's clip.
    /// </summary>
    private static Vector4 Edges(Pane p_pane) => new Vector4(p_pane.X0, p_pane.Y0, p_pane.X1 + 1, p_pane.Y1 + 1);

    /// <summary>Submits one quadrilateral; nothing is submitted when it lies wholly outside the clip.</summary>
    private void Emit(Texture p_texture, Vector4 p_clip, Color32 p_color, int p_type, Vector4 p_shape,
        Vector2 p_a, Vector2 p_b, Vector2 p_c, Vector2 p_d, Vector2 p_uvA, Vector2 p_uvB, Vector2 p_uvC, Vector2 p_uvD)
    {
        // A clip with no area, such as a pane intersected away by Rect, submits nothing.
        if (p_clip.z <= p_clip.x || p_clip.w <= p_clip.y) return;
        float left = Mathf.Min(Mathf.Min(p_a.x, p_b.x), Mathf.Min(p_c.x, p_d.x));
        float right = Mathf.Max(Mathf.Max(p_a.x, p_b.x), Mathf.Max(p_c.x, p_d.x));
        float top = Mathf.Min(Mathf.Min(p_a.y, p_b.y), Mathf.Min(p_c.y, p_d.y));
        float bottom = Mathf.Max(Mathf.Max(p_a.y, p_b.y), Mathf.Max(p_c.y, p_d.y));
        // Compares the quad's bounding box against the clip. Partial overlap is still emitted, and
        // the shader trims it using uv3.
        if (right <= p_clip.x || left >= p_clip.z || bottom <= p_clip.y || top >= p_clip.w) return;

        HudBatch batch = Use(p_texture);
        int first = batch.Vertices.Count;
        Vertex(batch, p_a, p_uvA, p_color, p_type, p_shape, p_clip);
        Vertex(batch, p_b, p_uvB, p_color, p_type, p_shape, p_clip);
        Vertex(batch, p_c, p_uvC, p_color, p_type, p_shape, p_clip);
        Vertex(batch, p_d, p_uvD, p_color, p_type, p_shape, p_clip);
        int firstIndex = batch.Indices.Count;
        // Two triangles, a-b-c and a-c-d, cover the quadrilateral, so the corners must be given in
        // order around it.
        batch.Indices.Add(first); batch.Indices.Add(first + 1); batch.Indices.Add(first + 2);
        batch.Indices.Add(first); batch.Indices.Add(first + 2); batch.Indices.Add(first + 3);
        Record(batch, first, firstIndex);
    }

    /// <summary>Adds one vertex, centred on the page and moved by the current pane's spread; the page position, the
    ///  primitive type, its shape parameters and the clip go to the shader in the extra channels.</summary>
    private void Vertex(HudBatch p_batch, Vector2 p_page, Vector2 p_uv, Color32 p_color, int p_type, Vector4 p_shape, Vector4 p_clip)
    {
        // Position is centred on the page with y flipped and moved by the pane shift. uv1 keeps
        // the unshifted page position, which the shader compares with the equally unshifted shape
        // parameters and clip.
        p_batch.Vertices.Add(new UIVertex
        {
            position = new Vector3(p_page.x + shift.x - Width / 2f, Height / 2f - p_page.y - shift.y, 0f),
            color = p_color,
            uv0 = new Vector4(p_uv.x, p_uv.y, 0f, 0f),
            uv1 = new Vector4(p_page.x, p_page.y, p_type, 0f),
            uv2 = p_shape,
            uv3 = p_clip
        });
    }

    /// <summary>Emits an axis-aligned quadrilateral.</summary>
    private void Box(Texture p_texture, Vector4 p_clip, Color32 p_color, int p_type, Vector4 p_shape,
        float p_x0, float p_y0, float p_x1, float p_y1, float p_u0 = 0f, float p_v0 = 0f, float p_u1 = 0f, float p_v1 = 0f)
    {
        Emit(p_texture, p_clip, p_color, p_type, p_shape,
            new Vector2(p_x0, p_y0), new Vector2(p_x1, p_y0), new Vector2(p_x1, p_y1), new Vector2(p_x0, p_y1),
            new Vector2(p_u0, p_v0), new Vector2(p_u1, p_v0), new Vector2(p_u1, p_v1), new Vector2(p_u0, p_v1));
    }

    /// <summary>One atlas rectangle, grown by up to one device pixel (at most one texel) so its outline becomes an
    ///  antialiasing fringe; the texel gap around each rectangle keeps the fringe clear of neighbours.</summary>
    private void Art(Pane p_clip, float p_x, float p_y, AtlasRect p_rect)
    {
        // The fringe is capped at one texel because that is the gap Allocate leaves around each
        // rectangle. For example, a scale of 0.5 gives a margin of 2, which is capped to a fringe
        // of 1.
        float fringe = Mathf.Min(Margin, 1f);
        const int atlasSize = HudPage.AtlasSize;
        float u0 = (p_rect.X - fringe) / atlasSize, u1 = (p_rect.X + p_rect.Width + fringe) / atlasSize;
        /* The atlas has image row 0 at the rectangle's top while the page has y pointing down, hence v1 and v0
           swapped on the corners. */
        float v1 = (p_rect.Y + p_rect.Height + fringe) / atlasSize, v0 = (p_rect.Y - fringe) / atlasSize;
        Box(atlas, Edges(p_clip), new Color32(255, 255, 255, 255), ArtType, Vector4.zero,
            p_x - fringe, p_y - fringe, p_x + p_rect.Width + fringe, p_y + p_rect.Height + fringe, u0, v1, u1, v0);
    }

    /// <summary>Corners of a segment: end points pushed along the direction for caps, offset sideways for width and
    ///  fringe.</summary>
    private void Segment(Pane p_clip, float p_x0, float p_y0, float p_x1, float p_y1, int p_color)
        => Segment(p_clip, p_x0, p_y0, p_x1, p_y1, HudArt.Palette[p_color & 0xFF]);

    private void Segment(Pane p_clip, float p_x0, float p_y0, float p_x1, float p_y1, Color32 p_color)
    {
        Vector2 from = new Vector2(p_x0, p_y0), to = new Vector2(p_x1, p_y1);
        Vector2 direction = to - from;
        float length = direction.magnitude;
        // A zero-length segment falls back to a horizontal axis, so a single point still gets a
        // small quad around it.
        Vector2 axis = length > 0.0001f ? direction / length : Vector2.right;
        // Half a pixel covers the line's own width, and one device pixel more leaves room for the
        // antialiasing fringe on every side.
        float margin = 0.5f + Margin;
        Vector2 along = axis * margin, across = new Vector2(-axis.y, axis.x) * margin;
        Emit(atlas, Edges(p_clip), p_color, LineType, new Vector4(p_x0, p_y0, p_x1, p_y1),
            from - along - across, to + along - across, to + along + across, from - along + across,
            Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
    }

    public void Shape(Pane p_pane, HudShape p_shape, int p_frame, int p_x, int p_y, int p_remap6 = -1)
    {
        // Place runs before the null check, so the shift and glitch element are updated even when
        // nothing is drawn.
        Place(p_pane, p_shape != null ? p_shape.Id : -1);
        if (p_shape == null) return;
        HudArt.Frame frame = ((HudArt.Shape)p_shape).Get(p_frame);
        if (frame == null || frame.Image.Width <= 0 || frame.Image.Height <= 0) return;
        // The replacement colour is part of the key because it changes the blitted pixels.
        var key = (p_shape.Id, p_frame, p_remap6);
        if (!shapeRects.TryGetValue(key, out AtlasRect rect))
        {
            rect = Allocate(frame.Image.Width, frame.Image.Height);
            // When the second allocation also fails, the frame is larger than the atlas and is not
            // drawn.
            if (rect.Width < 0)
            {
                /* Frame changes eventually fill the atlas: start it over. */
                ClearAtlas();
                rect = Allocate(frame.Image.Width, frame.Image.Height);
                if (rect.Width < 0) return;
            }
            // With a replacement set, only palette index 6 is changed and every other index passes
            // through unchanged.
            Blit(rect, frame.Image, p_remap6 < 0 ? (Func<int, int>)(c => c) : c => c == 6 ? p_remap6 : c);
            shapeRects[key] = rect;
        }
        Art(p_pane, p_pane.X0 + p_x + frame.Left, p_pane.Y0 + p_y + frame.Top, rect);
    }

    public void Line(Pane p_pane, int p_x0, int p_y0, int p_x1, int p_y1, int p_color)
    {
        Place(p_pane);
        /* Source coordinates are top-left pixels; +0.5 centres the line on them. */
        Segment(p_pane, p_pane.X0 + p_x0 + 0.5f, p_pane.Y0 + p_y0 + 0.5f, p_pane.X0 + p_x1 + 0.5f, p_pane.Y0 + p_y1 + 0.5f, p_color);
    }

    public void Line(Pane p_pane, Vector2 p_from, Vector2 p_to, int p_color)
    {
        Place(p_pane);
        // Vector overloads take coordinates as given in page space, without the pane origin or
        // half-pixel offset used by the integer overload.
        Segment(p_pane, p_from.x, p_from.y, p_to.x, p_to.y, p_color);
    }

    public void Line(Pane p_pane, Vector2 p_from, Vector2 p_to, Color32 p_color)
    {
        Place(p_pane);
        Segment(p_pane, p_from.x, p_from.y, p_to.x, p_to.y, p_color);
    }

    /// <summary>Filled convex polygon: an exact triangle fan with no antialiasing fringe.</summary>
    public void Polygon(Pane p_pane, Vector2[] p_points, int p_count, int p_color)
    {
        Place(p_pane);
        // Fewer than three points draw nothing, but Place has still updated the shift and glitch
        // element.
        if (p_count < 3) return;
        Vector4 clip = Edges(p_pane);
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        for (int i = 0; i < p_count; i++)
        {
            minX = Mathf.Min(minX, p_points[i].x); maxX = Mathf.Max(maxX, p_points[i].x);
            minY = Mathf.Min(minY, p_points[i].y); maxY = Mathf.Max(maxY, p_points[i].y);
        }
        // Rejected when the bounding box lies wholly outside the pane's clip.
        if (maxX <= clip.x || minX >= clip.z || maxY <= clip.y || minY >= clip.w) return;
        HudBatch batch = Use(atlas);
        int first = batch.Vertices.Count;
        Color32 color = HudArt.Palette[p_color & 0xFF];
        for (int i = 0; i < p_count; i++) Vertex(batch, p_points[i], Vector2.zero, color, FillType, Vector4.zero, clip);
        int firstIndex = batch.Indices.Count;
        // Fan from the first point: triangles (0,i,i+1). For example, five points give three
        // triangles.
        for (int i = 1; i < p_count - 1; i++)
        {
            batch.Indices.Add(first); batch.Indices.Add(first + i); batch.Indices.Add(first + i + 1);
        }
        Record(batch, first, firstIndex);
    }

    public void Wipe(Pane p_pane, int p_color)
    {
        Place(p_pane);
        // Covers the whole pane, passing exclusive right and bottom edges.
        Rect(p_pane, p_pane.X0, p_pane.Y0, p_pane.X1 + 1, p_pane.Y1 + 1, p_color);
    }

    private void Rect(Pane p_clip, float p_x0, float p_y0, float p_x1, float p_y1, int p_color)
    {
        // The clip is the rectangle intersected with the pane, and the quad is grown by one device
        // pixel past it so the shader can antialias the edge.
        Vector4 clip = new Vector4(Mathf.Max(p_x0, p_clip.X0), Mathf.Max(p_y0, p_clip.Y0), Mathf.Min(p_x1, p_clip.X1 + 1), Mathf.Min(p_y1, p_clip.Y1 + 1));
        float size = Margin;
        Box(atlas, clip, HudArt.Palette[p_color & 0xFF], FillType, Vector4.zero, clip.x - size, clip.y - size, clip.z + size, clip.w + size);
    }

    public void Ellipse(Pane p_pane, int p_x, int p_y, int p_width, int p_height, int p_color)
    {
        Place(p_pane);
        // The centre sits at the middle of source pixel (p_x,p_y), and the width and height act as
        // radii, since the quad spans the centre ± them.
        float cx = p_pane.X0 + p_x + 0.5f, cy = p_pane.Y0 + p_y + 0.5f;
        // An outline gets an extra half pixel like a line, while the filled ellipse below gets
        // only the device-pixel fringe.
        float margin = 0.5f + Margin;
        Box(atlas, Edges(p_pane), HudArt.Palette[p_color & 0xFF], EllipseType, new Vector4(cx, cy, p_width, p_height),
            cx - p_width - margin, cy - p_height - margin, cx + p_width + margin, cy + p_height + margin);
    }

    public void FillEllipse(Pane p_pane, int p_x, int p_y, int p_width, int p_height, Color32 p_color)
    {
        Place(p_pane);
        float cx = p_pane.X0 + p_x + 0.5f, cy = p_pane.Y0 + p_y + 0.5f;
        float margin = Margin;
        Box(atlas, Edges(p_pane), p_color, FilledEllipseType, new Vector4(cx, cy, p_width, p_height),
            cx - p_width - margin, cy - p_height - margin, cx + p_width + margin, cy + p_height + margin);
    }

    public int Character(Pane p_pane, int p_x, int p_y, Demech2.VfxFont p_font, char p_char, int[] p_colors)
    {
        Place(p_pane);
        if (p_font == null) return 0;
        int width = p_font.CharacterWidth(p_char);
        // A zero or negative width is returned unchanged and nothing is drawn.
        if (width <= 0) return width;
        var key = (p_font, p_char & 0xFF, p_colors[14]);
        if (!glyphRects.TryGetValue(key, out AtlasRect rect))
        {
            VfxImage image = new VfxImage(width, p_font.Height, -1);
            byte[] colors = new byte[256];
            // The colour table is narrowed to bytes for the font's Draw. Only entry 14 is in the
            // cache key, so other entries are baked in from the first draw of each glyph.
            for (int i = 0; i < 256; i++) colors[i] = (byte)p_colors[i];
            ((VfxFont)p_font).Draw(image, 0, 0, p_char, colors);
            rect = Allocate(width, p_font.Height);
            if (rect.Width < 0)
            {
                ClearAtlas();
                rect = Allocate(width, p_font.Height);
                // Returns the width even when the glyph could not be placed, so the text still
                // advances.
                if (rect.Width < 0) return width;
            }
            Blit(rect, image, c => c);
            glyphRects[key] = rect;
        }
        Art(p_pane, p_pane.X0 + p_x, p_pane.Y0 + p_y, rect);
        return width;
    }

    public void String(Pane p_pane, int p_x, int p_y, Demech2.VfxFont p_font, string p_text, int[] p_colors)
    {
        if (p_font == null) return;
        int i = 0;
        do
        {
            // An empty string still makes one call with '\0', so Place runs for the pane.
            char glyph = i < p_text.Length ? p_text[i] : '\0';
            // Each glyph starts where the previous one's returned width ended.
            p_x += Character(p_pane, p_x, p_y, p_font, glyph, p_colors);
            i++;
        } while (i < p_text.Length);
    }

    public void Texture(Pane p_pane, Texture p_texture)
    {
        Place(p_pane);
        if (p_texture == null) return;
        // The v coordinates run from 1 at the top to 0 at the bottom, so the texture shows upright
        // despite page y pointing down.
        Box(p_texture, Edges(p_pane), new Color32(255, 255, 255, 255), ViewType, Vector4.zero, p_pane.X0, p_pane.Y0, p_pane.X1 + 1, p_pane.Y1 + 1, 0f, 1f, 1f, 0f);
    }

    private void OnDestroy()
    {
        // Releases the resources this page owns. The static materials stay alive for other pages.
        if (atlas != null) Destroy(atlas);
        if (glitchAtlas != null) glitchAtlas.Release();
        foreach (HudGlitchLayer.Element element in glitchElementPool) element.Release();
        if (glitchCommands != null) glitchCommands.Release();
        glitchVertices.Dispose();
    }
}
