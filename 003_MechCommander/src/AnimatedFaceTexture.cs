/*
 * Keeps a material's colour texture in step with an animation in the cel animation table. Attach
 * or AttachLive adds the component and records which texture slots the material's shader has.
 * Enabled components sit in a static list, and each ShowFrames call makes every one of them read
 * its animation's current frame and write it into those slots. Fixed mode picks a texture from a
 * supplied frame array, while live mode loads the current cel through AnimatedTextures; both skip
 * the write when nothing has changed.
 */
using System.Collections.Generic;
using UnityEngine;

// Swaps a part's material texture to the current frame of an animation, either from a fixed set
// of frames or live from the campaign's animation table.
public sealed class AnimatedFaceTexture : MonoBehaviour
{
    private static readonly List<AnimatedFaceTexture> s_parts = new List<AnimatedFaceTexture>();
    private static readonly int BaseColorMap = Shader.PropertyToID("_BaseColorMap");
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int EmissiveColorMap = Shader.PropertyToID("_EmissiveColorMap");
    private static readonly int UnlitColorMap = Shader.PropertyToID("_UnlitColorMap");

    private static Texture2D s_clear;

    private Material material;
    private bool hasBaseColorMap;
    private bool hasMainTex;
    private bool hasEmissiveMap;
    private bool hasUnlitMap;
    private int faceAnimation;
    private MWImporter.PrjFile prj;
    private Texture2D[] frames;
    private int shown;
    private bool live;
    private bool liveTransparent;
    private Texture liveShown;
    private TextureOverrides.Entry overrides;

    // A fully transparent 1x1 texture, shown while a live animation has no frame.
    public static Texture2D Clear
    {
        get
        {
            if (s_clear == null)
            {
                var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "AnimatedFaceTexture clear" };
                texture.filterMode = FilterMode.Trilinear;
                s_clear = texture;
                s_clear.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
                s_clear.Apply();
            }
            return s_clear;
        }
    }

    public int Animation => faceAnimation;

    public Material Material => material;

    public static AnimatedFaceTexture Attach(GameObject p_part, Material p_material, int p_animation, Texture2D[] p_frames)
    {
        SimLoop.Ensure();
        AnimatedFaceTexture face = p_part.AddComponent<AnimatedFaceTexture>();
        face.material = p_material;
        if (p_material != null)
        {
            // Checked once here so SetTexture only writes properties the shader declares.
            face.hasBaseColorMap = p_material.shader.FindPropertyIndex("_BaseColorMap") >= 0;
            face.hasMainTex = p_material.shader.FindPropertyIndex("_MainTex") >= 0;
            face.hasEmissiveMap = p_material.shader.FindPropertyIndex("_EmissiveColorMap") >= 0;
            face.hasUnlitMap = p_material.shader.FindPropertyIndex("_UnlitColorMap") >= 0;
        }
        face.overrides = TextureOverrides.Of(p_material);
        face.faceAnimation = p_animation;
        // The project comes from the part's asset scope, so frames are read from that campaign's
        // table rather than the active one.
        face.prj = AssetScope.For(p_part.transform).Prj;
        face.frames = p_frames;
        return face;
    }

    public static void AttachLive(GameObject p_part, Material p_material, int p_animation, bool p_transparent)
    {
        AnimatedFaceTexture face = Attach(p_part, p_material, p_animation, null);
        face.live = true;
        face.liveTransparent = p_transparent;
    }

    /// <summary>
    /// Only enabled parts are in the list, so a disabled part stops updating and picks up the
    /// table's current frame when it is enabled again.
    /// </summary>
    private void OnEnable() => s_parts.Add(this);

    private void OnDisable() => s_parts.Remove(this);

    public static void ShowFrames()
    {
        foreach (AnimatedFaceTexture part in s_parts) part.Show();
    }

    private void Show()
    {
        if (live)
        {
            ShowLive();
            return;
        }
        if (material == null || frames == null) return;

        // A negative frame means the animation is not drawn, and the texture then stays on the
        // last frame shown.
        int frame = AnimatedTextures.For(prj).CurrentFrame(faceAnimation);
        if (frame < 0) return;
        // The table's frame wraps onto the supplied array; for example, frame 6 with 4 frames
        // shows frames[2].
        frame %= frames.Length;
        // An empty array slot leaves the previous texture in place and does not update shown, so
        // the slot is tried again on the next call.
        if (frame == shown || frames[frame] == null) return;
        shown = frame;
        SetTexture(frames[frame]);
    }

    private void ShowLive()
    {
        if (material == null) return;

        Texture2D texture = AnimatedTextures.CurrentTexture(prj, faceAnimation, liveTransparent);
        // An undrawn or unloadable frame shows the transparent texture rather than leaving the
        // last cel on the part.
        if (texture == null) texture = Clear;
        // The comparison is by reference, so a cached texture returned on consecutive calls costs
        // no material writes.
        if (texture == liveShown) return;
        liveShown = texture;
        TextureMods.Blocky(texture);
        SetTexture(texture);
    }

    private void SetTexture(Texture p_texture)
    {
        if (hasBaseColorMap) material.SetTexture(BaseColorMap, p_texture);
        if (hasMainTex) material.SetTexture(MainTex, p_texture);
        if (hasUnlitMap) material.SetTexture(UnlitColorMap, p_texture);
        // With overrides, the frame goes to TextureOverrides.ShowFrame and the emissive slot below
        // is not touched.
        if (overrides != null)
        {
            TextureOverrides.ShowFrame(material, overrides, p_texture as Texture2D);
            return;
        }
        // The emissive map is replaced only when the material already has one, so a material
        // without a glow does not gain one.
        if (hasEmissiveMap && material.GetTexture(EmissiveColorMap) != null) material.SetTexture(EmissiveColorMap, p_texture);
    }
}
