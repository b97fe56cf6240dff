/*
 * Turns the polygon faces of a sky shape into a flat list of textured triangles and uploads them
 * to a GPU buffer. On each compose a compute kernel renders them into a six-slice array texture,
 * which is then copied face by face into a cubemap. There are two sets of targets, plain and
 * infrared-tinted, and both share one triangle buffer and up to eight source textures. Instances
 * come only from Create, and Release frees the GPU resources. UpperLux casts rays on the CPU
 * against the same triangle list to estimate light from the upper hemisphere.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using MWImporter;
using BWD = MWImporter.BWD;

/// <summary>
/// Mission sky. The sky shape's faces are turned into triangles and composed by a compute shader
/// into cubemaps centred on the eye, one set for daylight and one for infrared. The sky textures
/// scroll with the mission's sky drift.
/// </summary>
public sealed class SkyDome {
    /// <summary>
    /// Faces whose slot equals this value get the Cloud flag and always use the non-alpha UV
    /// mapping.
    /// </summary>
    private const int CloudTexture = 140;
    /// <summary>
    /// Matches the _Tex0.._Tex7 slots bound in Compose; a face that would need a ninth distinct
    /// texture is dropped.
    /// </summary>
    private const int MaxTextures = 8;
    /// <summary>
    /// Byte size of one Triangle: three Vector3 (36), three Vector2 (24) and two uint (8) make 68.
    /// It must match the struct's field layout.
    /// </summary>
    private const int TriangleStride = 68;

    private readonly ComputeShader shader;
    private readonly int kernel;
    /// <summary>
    /// The GPU buffer and CastCpu both read this list; Triangle.Texture is an index into textures.
    /// </summary>
    private readonly List<Triangle> triangles = new List<Triangle>();
    /// <summary>
    /// The position in this list is both the Triangle.Texture value and the _TexN slot the texture
    /// is bound to.
    /// </summary>
    private readonly List<Texture2D> textures = new List<Texture2D>();
    /// <summary>
    /// Stays null when no triangle was built, so Update and ComposeBoth return early.
    /// </summary>
    private ComputeBuffer buffer;
    private RenderTexture day;
    private RenderTexture infrared;
    /// <summary>
    /// The kernel writes into the random-write array targets, and Compose then copies their slices
    /// into the cubemaps.
    /// </summary>
    private RenderTexture dayFaces;
    private RenderTexture infraredFaces;
    private Vector2 skyAnim;
    /// <summary>
    /// Only Update advances this. ComposeBoth reuses whatever offset it holds.
    /// </summary>
    private Vector2 scroll;
    private float lastClock;

    /// <summary>
    /// Builds the dome for the world's sky shape and hides the world's own sky dome, or returns
    /// null when the shape, the textures or compute shader support are missing.
    /// </summary>
    public static SkyDome Create(SceneModel p_world, SceneLoad p_textures, SkyGroundSettings p_settings, int p_size) {
        if (p_world == null || p_world.SkyDomeShape == null || p_textures == null || p_textures.textures.Count == 0) {
            return null;
        }
        if (!SystemInfo.supportsComputeShaders) {
            return null;
        }
        ComputeShader computeShader = Resources.Load<ComputeShader>("Shaders/SkyDome");
        if (computeShader == null || !computeShader.HasKernel("Compose") || !computeShader.IsSupported(computeShader.FindKernel("Compose"))) {
            return null;
        }
        // Only the first texture container of the load is searched for face textures.
        SkyDome dome = new SkyDome(computeShader, p_world.SkyDomeShape, p_textures.textures[0], p_settings, p_size);
        // Frees nothing bound yet but clears the fields before returning null.
        if (dome.triangles.Count == 0) {
            dome.Release();
            return null;
        }
        // The world's own sky dome is hidden only once this dome is known to be usable.
        if (p_world.SkyDome != null) {
            p_world.SkyDome.gameObject.SetActive(false);
        }
        return dome;
    }

    private SkyDome(ComputeShader p_shader, WtbShape p_shape, BWD.BWDTextureContainer p_slots, SkyGroundSettings p_settings, int p_size) {
        shader = p_shader;
        kernel = shader.FindKernel("Compose");
        skyAnim = p_settings != null ? p_settings.SkyAnim : Vector2.zero;
        // Seeding the clock here makes the first Scroll measure from construction rather than from
        // zero.
        lastClock = SimClock.RenderTicks;
        BuildTriangles(p_shape, p_slots);
        // With no triangles, no buffer or targets are made, and buffer stays null.
        if (triangles.Count == 0) {
            return;
        }
        buffer = new ComputeBuffer(triangles.Count, TriangleStride);
        buffer.SetData(triangles);
        day = CreateTarget(p_size, "Sky Dome", TextureDimension.Cube, false);
        infrared = CreateTarget(p_size, "Sky Dome Infrared", TextureDimension.Cube, false);
        dayFaces = CreateTarget(p_size, "Sky Dome Faces", TextureDimension.Tex2DArray, true);
        infraredFaces = CreateTarget(p_size, "Sky Dome Infrared Faces", TextureDimension.Tex2DArray, true);
    }

    /// <summary>
    /// Square half-float linear target. The array form gets six slices, one per cube face, and only
    /// it is random-write so the kernel can fill it.
    /// </summary>
    private static RenderTexture CreateTarget(int p_size, string p_name, TextureDimension p_dimension, bool p_write) {
        RenderTexture texture = new RenderTexture(p_size, p_size, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear) { name = p_name };
        texture.dimension = p_dimension;
        texture.volumeDepth = p_dimension == TextureDimension.Tex2DArray ? 6 : 1;
        texture.enableRandomWrite = p_write;
        texture.useMipMap = false;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.Create();
        return texture;
    }

    /// <summary>
    /// Each kept face is fan-triangulated. A face is skipped when it has under three indices, has
    /// no texture entry with frames, has no usable Texture2D, or needs a new texture once eight are
    /// held.
    /// </summary>
    private void BuildTriangles(WtbShape p_shape, BWD.BWDTextureContainer p_slots) {
        Vector3 At(int p_vertex) {
            WtbShape.Vertex vertex = p_shape.Vertices[p_vertex];
            return new Vector3(vertex.X, vertex.Y, vertex.Z);
        }
        for (int faceIndex = 0; faceIndex < p_shape.Faces.Length; faceIndex++) {
            WtbShape.Face face = p_shape.Faces[faceIndex];
            if (face.Indices == null || face.Indices.Length < 3) {
                continue;
            }
            // Only the low byte of the face Id picks the slot, which is looked up at key 256 plus
            // slot; for example Id 0x0305 gives slot 5 and key 261.
            int slot = face.Id & 0xFF;
            if (!p_slots.Textures.TryGetValue(256 + slot, out BWD.BWDTextureID textureId) || textureId.Frames == null || textureId.Frames.Count == 0) {
                continue;
            }
            TextureInfo info = textureId.Frames[0].TextureReference;
            // The transparent variant is preferred when it exists.
            Texture2D source = info.transparentTexture != null ? info.transparentTexture : info.texture;
            if (source == null) {
                continue;
            }
            // Textures are de-duplicated by reference, so faces sharing a texture share a slot.
            int slotIndex = textures.IndexOf(source);
            if (slotIndex < 0) {
                // When all slots are full, faces with a new texture are dropped, but faces reusing
                // an existing texture are still kept.
                if (textures.Count == MaxTextures) {
                    continue;
                }
                slotIndex = textures.Count;
                textures.Add(source);
            }
            bool cloud = slot == CloudTexture;
            Vector2Int size = TextureMods.LogicalSize(source);
            bool alpha = HasAlpha(info) && !cloud;
            // A texture with alpha is addressed in texels from the face's lowest V.
            float minV = float.MaxValue;
            foreach (ushort point in face.Indices) {
                minV = Mathf.Min(minV, p_shape.Vertices[point].V);
            }
            Vector2 Uv(int p_vertex) {
                WtbShape.Vertex vertex = p_shape.Vertices[p_vertex];
                // Alpha faces divide by the full size, others by size minus one. With width 64 and
                // U 63, the alpha mapping gives about 0.984 and the other gives 1.0.
                return alpha ? new Vector2((float)vertex.U / size.x, (vertex.V - minV) / size.y) : new Vector2(vertex.U / (size.x - 1f), vertex.V / (size.y - 1f));
            }
            // A fan from the first index: n indices give n-2 triangles, so a quad a,b,c,d becomes
            // (a,b,c) and (a,c,d).
            for (int corner = 1; corner + 1 < face.Indices.Length; corner++) {
                triangles.Add(new Triangle {
                    P0 = At(face.Indices[0]),
                    P1 = At(face.Indices[corner]),
                    P2 = At(face.Indices[corner + 1]),
                    Uv0 = Uv(face.Indices[0]),
                    Uv1 = Uv(face.Indices[corner]),
                    Uv2 = Uv(face.Indices[corner + 1]),
                    Texture = (uint) slotIndex,
                    Cloud = (uint) (cloud ? 1 : 0)
                });
            }
        }
    }

    /// <summary>
    /// Alpha is decided by loading the named XEL file from the world archive; any nonzero flag
    /// value counts. A missing name or file gives false.
    /// </summary>
    private static bool HasAlpha(TextureInfo p_info) {
        if (string.IsNullOrEmpty(p_info.name)) {
            return false;
        }
        MWXelFile xel = AssetSource.World.Archive.Load<MWXelFile>(p_info.name);
        return xel != null && xel.tex != null && xel.tex.Flags != 0;
    }

    /// <summary>
    /// Chooses which set Update composes and which set Current returns.
    /// </summary>
    public bool Infrared { get; set; }

    /// <summary>The cubemap set for the current thermal state.</summary>
    public RenderTexture Current => Infrared ? infrared : day;

    /// <summary>
    /// Background colors passed to the kernel. CastCpu uses Ground for downward rays and Clear
    /// otherwise.
    /// </summary>
    public Color Clear { get; set; }
    public Color Ground { get; set; }

    /// <summary>Advances the scroll and composes the cubemap for the current thermal state only.</summary>
    public void Update(float p_eyeHeight) {
        if (buffer == null) {
            return;
        }
        Scroll();
        // Only the active set is refreshed, so the other set keeps its last composition until
        // ComposeBoth runs or Infrared changes.
        Compose(Current, Infrared ? infraredFaces : dayFaces, Infrared ? InfraredTint : Color.white, p_eyeHeight, false);
    }

    /// <summary>Composes both thermal states without advancing the scroll.</summary>
    public void ComposeBoth(float p_eyeHeight) {
        if (buffer == null) {
            return;
        }
        Compose(day, dayFaces, Color.white, p_eyeHeight, true);
        Compose(infrared, infraredFaces, InfraredTint, p_eyeHeight, true);
    }

    private void Scroll() {
        float now = SimClock.RenderTicks;
        // Clamped so a clock that goes backwards never rewinds the scroll.
        float delta = Mathf.Max(now - lastClock, 0f);
        lastClock = now;
        // For example, skyAnim.x of 2 and a delta of 90.5 ticks add 1.0 to the offset.
        scroll.x = Wrap(scroll.x + delta * skyAnim.x / 181f);
        scroll.y = Wrap(scroll.y + delta * skyAnim.y / 181f);
    }

    private static float Wrap(float p_value) {
        // Only values above 1 are wrapped: 1.25 becomes 0.25, while 1 and anything below pass
        // through unchanged.
        return p_value > 1f ? p_value - Mathf.Floor(p_value) : p_value;
    }

    private void Compose(RenderTexture p_target, RenderTexture p_faces, Color p_tint, float p_eyeHeight, bool p_below) {
        // Every parameter is rebound on each call because both sets share one shader and kernel.
        shader.SetBuffer(kernel, "_Triangles", buffer);
        shader.SetInt("_TriangleCount", triangles.Count);
        shader.SetTexture(kernel, "_Result", p_faces);
        shader.SetInt("_Below", p_below ? 1 : 0);
        // Only the width is passed, since targets are square.
        shader.SetInt("_Size", p_target.width);
        shader.SetVector("_Origin", new Vector3(0, p_eyeHeight, 0));
        shader.SetVector("_Scroll", scroll);
        shader.SetVector("_Tint", new Vector3(p_tint.r, p_tint.g, p_tint.b));
        shader.SetVector("_Clear", new Vector3(Clear.r, Clear.g, Clear.b));
        shader.SetVector("_Ground", new Vector3(Ground.r, Ground.g, Ground.b));
        for (int slot = 0; slot < MaxTextures; slot++) {
            // Unused slots get a black texture so all eight are always bound.
            shader.SetTexture(kernel, "_Tex" + slot, slot < textures.Count ? textures[slot] : Texture2D.blackTexture);
        }
        // Rounds up to whole 8-wide groups: 256 gives 32 groups, and 100 gives 13.
        int groups = (p_target.width + 7) / 8;
        // The z dimension of 6 gives one group layer per cube face.
        shader.Dispatch(kernel, groups, groups, 6);
        for (int face = 0; face < 6; face++) {
            // Copies slice N of the array into cube face N, mip 0 only.
            Graphics.CopyTexture(p_faces, face, 0, p_target, face, 0);
        }
    }

    /// <summary>
    /// Cosine-weighted luminance entering the eye from the upper hemisphere, cast on the CPU.
    /// </summary>
    public float UpperLux(float p_eyeHeight, bool p_infrared) {
        Vector3 origin = new Vector3(0, p_eyeHeight, 0);
        Color tint = p_infrared ? InfraredTint : Color.white;
        const int polar = 32;
        const int azimuth = 64;
        float sum = 0f;
        for (int i = 0; i < polar; i++) {
            float polarAngle = (i + 0.5f) / polar * Mathf.PI * 0.5f;
            float ring = 0f;
            for (int j = 0; j < azimuth; j++) {
                float az = (j + 0.5f) / azimuth * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(polarAngle) * Mathf.Sin(az), Mathf.Sin(polarAngle), Mathf.Cos(polarAngle) * Mathf.Cos(az));
                // Converted to linear before the luminance weights are applied.
                Color color = CastCpu(origin, dir, tint).linear;
                ring += 0.2126f * color.r + 0.7152f * color.g + 0.0722f * color.b;
            }
            sum += ring / azimuth * Mathf.Sin(polarAngle) * Mathf.Cos(polarAngle) * 2f * Mathf.PI * (Mathf.PI * 0.5f / polar);
        }
        return sum;
    }

    // Blends every layer the ray hits over the background, farthest first.
    private Color CastCpu(Vector3 p_origin, Vector3 p_dir, Color p_tint) {
        // Möller–Trumbore ray-triangle test over every triangle, collecting each hit distance and
        // interpolated UV.
        List<(float t, int triangle, Vector2 uv)> hits = new List<(float, int, Vector2)>();
        for (int i = 0; i < triangles.Count; i++) {
            Triangle triangle = triangles[i];
            Vector3 edge1 = triangle.P1 - triangle.P0;
            Vector3 edge2 = triangle.P2 - triangle.P0;
            Vector3 p = Vector3.Cross(p_dir, edge2);
            float det = Vector3.Dot(edge1, p);
            // A near-zero determinant means the ray is parallel to the triangle's plane.
            if (Mathf.Abs(det) < 1e-9f) {
                continue;
            }
            float invDet = 1f / det;
            Vector3 rel = p_origin - triangle.P0;
            float u = Vector3.Dot(rel, p) * invDet;
            if (u < 0f || u > 1f) {
                continue;
            }
            Vector3 q = Vector3.Cross(rel, edge1);
            float v = Vector3.Dot(p_dir, q) * invDet;
            if (v < 0f || u + v > 1f) {
                continue;
            }
            float t = Vector3.Dot(edge2, q) * invDet;
            // Only hits in front of the origin count.
            if (t <= 0f) {
                continue;
            }
            hits.Add((t, i, triangle.Uv0 * (1f - u - v) + triangle.Uv1 * u + triangle.Uv2 * v));
        }
        // Sorted by descending distance, so nearer layers are blended last and end up on top.
        hits.Sort((a, b) => b.t.CompareTo(a.t));
        Color color = p_dir.y < 0f ? Ground : Clear;
        foreach ((float _, int index, Vector2 uv) in hits) {
            Texture2D texture = textures[(int) triangles[index].Texture];
            // GetPixelBilinear needs a readable texture. Otherwise opaque gray fully replaces the
            // color beneath.
            Color layer = texture.isReadable ? texture.GetPixelBilinear(uv.x, uv.y) : Color.gray;
            Color tinted = new Color(layer.r * p_tint.r, layer.g * p_tint.g, layer.b * p_tint.b);
            // Each layer's own alpha sets how much it covers what lies behind it.
            color = Color.Lerp(color, tinted, layer.a);
        }
        return color;
    }

    /// <summary>
    /// Releases GPU memory, destroys the objects and nulls the fields, so Update and ComposeBoth
    /// become no-ops afterwards.
    /// </summary>
    public void Release() {
        buffer?.Release();
        buffer = null;
        if (day != null) {
            day.Release();
        }
        if (infrared != null) {
            infrared.Release();
        }
        if (dayFaces != null) {
            dayFaces.Release();
        }
        if (infraredFaces != null) {
            infraredFaces.Release();
        }
        Object.Destroy(day);
        Object.Destroy(infrared);
        Object.Destroy(dayFaces);
        Object.Destroy(infraredFaces);
        day = infrared = dayFaces = infraredFaces = null;
    }

    /// <summary>
    /// Field order defines the 68-byte layout the kernel reads from _Triangles.
    /// </summary>
    private struct Triangle {
        public Vector3 P0;
        public Vector3 P1;
        public Vector3 P2;
        public Vector2 Uv0;
        public Vector2 Uv1;
        public Vector2 Uv2;
        public uint Texture;
        public uint Cloud;
    }

    /// <summary>
    /// Multiplies per channel: red is kept, green is scaled to 170/255, and blue is removed.
    /// </summary>
    private static readonly Color InfraredTint = new Color(255f / 255f, 170f / 255f, 0f / 255f);
}
