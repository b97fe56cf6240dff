using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
// A full-screen page drawn with plain GUI over the frozen game: a decoded 4:3
// .ZFS frame, optionally with the notepad's objectives, closed by any key.
public sealed class I76Overlay : MonoBehaviour
{
    // One overlay at a time; Holding freezes gameplay (I76GameMenu.Holding pattern)
    private static I76Overlay current;

    private static int closedFrame = -1;
    /// <summary>
    /// closedFrame keeps Holding true for the rest of the frame the page closed on, so the same
    /// keypress that closed it is not also taken as gameplay or menu input.
    /// </summary>
    public static bool Holding => current != null || Time.frameCount == closedFrame
        || I76GameMenu.Holding || I76Pause.Holding;

    /// <summary>
    /// Statics survive a play session when domain reload is off; clearing them here keeps a stale
    /// overlay from blocking the next session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        current = null;
        closedFrame = -1;
    }

    // A decoded .ZFS frame, flipped to the texture's bottom-up rows
    public static Texture2D Page(I76WorldBuilder p_world, string p_name)
    {
        if (p_world == null)
        {
            return null;
        }
        int t_width;
        int t_height;
        byte[] t_pixels = p_world.FramePixels(p_name, out t_width, out t_height);
        if (t_pixels == null)
        {
            return null;
        }
        Color32[] t_palette = p_world.Palette;
        Color32[] t_out = new Color32[t_width * t_height];
        for (int t_y = 0; t_y < t_height; t_y++)
        {
            for (int t_x = 0; t_x < t_width; t_x++)
            {
                // Source rows run top-down and the texture's run bottom-up, so output row y reads
                // source row height-1-y; e.g. with height 480, output row 0 reads source row 479.
                Color32 t_color = t_palette[t_pixels[(t_height - 1 - t_y) * t_width + t_x]];
                // Alpha is forced opaque so no palette entry shows the game through the page.
                t_color.a = 255;
                t_out[t_y * t_width + t_x] = t_color;
            }
        }
        Texture2D t_texture = new Texture2D(t_width, t_height, TextureFormat.RGBA32, false) { name = p_name };
        t_texture.filterMode = FilterMode.Point;
        t_texture.wrapMode = TextureWrapMode.Clamp;
        t_texture.SetPixels32(t_out);
        // Passing true releases the CPU-side copy after upload, so the texture can't be read back
        // or edited afterwards.
        t_texture.Apply(false, true);
        return t_texture;
    }

    // A keypress closes it; the decoded page and its sound are dropped
    public static void Open(Texture2D p_page, I76Notepad p_notepad, AudioClip[] p_sounds, Action p_closed)
    {
        if (current != null)
        {
            // A second Open while one is showing is dropped, and its page texture is not taken
            // over or destroyed here.
            return; // One at a time
        }
        // p_page must not be null, since its name is read here.
        current = new GameObject("I76 overlay " + p_page.name).AddComponent<I76Overlay>();
        current.page = p_page;
        current.notepad = p_notepad;
        current.closed = p_closed;
        current.openedFrame = Time.frameCount;
        // Pausing the listener mutes every source that doesn't ignore listener pause; the
        // overlay's own sources are set to ignore it below.
        AudioListener.pause = true; // freeze the listener's gameplay sounds
        if (p_sounds == null)
        {
            return;
        }
        foreach (AudioClip p_sound in p_sounds)
        {
            if (p_sound == null)
            {
                continue;
            }
            AudioSource t_source = current.gameObject.AddComponent<AudioSource>();
            t_source.playOnAwake = false;
            t_source.spatialBlend = 0f;
            // Without this the overlay's sounds would be muted by the pause set just above.
            t_source.ignoreListenerPause = true;
            t_source.clip = p_sound;
            t_source.Play();
            current.sounds.Add(t_source);
        }
    }

    private readonly List<AudioSource> sounds = new List<AudioSource>();

    private Texture2D page;
    private I76Notepad notepad;
    private Action closed;
    private int openedFrame;
    private LeeFont lee;
    private I76DashFont fallback;
    private bool fontTried;
    // The caption box, in 480-high page units
    private const float BoxX = 82f;
    private const float BoxY = 102f;
    private const float BoxW = 448f;
    private const float BoxH = 317f;
    // The line step, also added under each objective
    private const float LineStep = 16f;
    // The caption cell height
    private const float FontHeight = 14f;
    private const string FontFile = "Lee_____.ttf";
    private const string FallbackFontFile = "BASE6X76.FNT";

    // Fit the 4:3 page to the screen height (or width, if narrower) and
    // letterbox the rest black; the notepad is laid out in 480-high units.
    private void OnGUI()
    {
        if (page == null || Event.current.type != EventType.Repaint)
        {
            return;
        }
        // A lower depth draws on top of other OnGUI scripts.
        GUI.depth = -100;
        Color t_color = GUI.color;
        GUI.color = Color.black;
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = t_color;
        float t_h = Screen.height;
        // The page is 4:3; e.g. a 1080-high screen gives a 1440-wide frame, and a 1920-wide screen
        // leaves a 240-pixel bar each side.
        float t_w = t_h * 4f / 3f;
        if (t_w > Screen.width)
        {
            t_w = Screen.width;
            t_h = t_w * 3f / 4f;
        }
        Rect t_frame = new Rect((Screen.width - t_w) / 2f, (Screen.height - t_h) / 2f, t_w, t_h);
        GUI.DrawTexture(t_frame, page, ScaleMode.StretchToFill, false);
        if (notepad == null)
        {
            return;
        }
        GUI.BeginGroup(t_frame);
        // The scale turns 480-high page units into pixels; at 1080 high it is 2.25.
        DrawNotepad(t_h / 480f);
        GUI.EndGroup();
    }

    private void OnDestroy()
    {
        // Only the live overlay resets the static state; this also covers destruction without
        // Close, such as a scene unload.
        if (current == this)
        {
            current = null;
            AudioListener.pause = false;
        }
        if (page != null)
        {
            // The overlay owns the page texture passed to Open and destroys it with itself.
            Destroy(page);
        }
        lee?.Dispose();
    }

    private void Update()
    {
        if (Time.frameCount == openedFrame || DevConsole.Blocking)
        {
            return; // The page stays for at least the frame it was opened on, and not while the console is open
        }
        Keyboard t_keyboard = Keyboard.current;
        if (t_keyboard != null && t_keyboard.anyKey.wasPressedThisFrame)
        {
            Close();
        }
    }

    private void Close()
    {
        if (current != this)
        {
            return;
        }
        foreach (AudioSource t_source in sounds)
        {
            t_source.Stop();
        }
        // The callback runs while current still points here, so Holding is still true inside it
        // and a new Open made from it returns at once.
        closed?.Invoke();
        current = null;
        closedFrame = Time.frameCount;
        AudioListener.pause = false;
        Destroy(gameObject);
    }

    // ---- The notepad: objective lines drawn into the page

    // Draw the objective lines into the caption box: word-wrapped, a blank
    // line under each objective, struck objectives with a gray bar
    private void DrawNotepad(float p_scale)
    {
        if (fallback == null)
        {
            // The font is rebuilt whenever the fit scale changes, e.g. after a resize, since
            // glyphs are rasterised at pixel size.
            if ((lee == null && !fontTried) || (lee != null && !Mathf.Approximately(lee.Scale, p_scale)))
            {
                lee?.Dispose();
                lee = LeeFont.Load(I76Files.Root(FontFile), p_scale);
                // The fallback is tried only on the first failure; a later failed rebuild after a
                // resize leaves neither font, and the notepad stops drawing.
                if (lee == null && !fontTried)
                {
                    Debug.LogWarning("I76Overlay: " + FontFile + " could not be loaded; the notepad uses " + FallbackFontFile);
                    fallback = I76DashFont.Load(I76Files.Root(FallbackFontFile));
                }
                fontTried = true; // One attempt; Lee_____.ttf or the .FNT
            }
        }
        if (lee == null && fallback == null)
        {
            return;
        }
        Func<string, float> t_width = lee != null ? (Func<string, float>)lee.Width : fallback.Width;
        float t_y = BoxY;
        Color t_color = GUI.color;
        for (int t_i = 0; t_i < notepad.Objectives.Count; t_i++)
        {
            // Deleted lines are never drawn; the rest print in order
            int t_flag = notepad.Flags[t_i];
            // Bit 1 marks a deleted objective, bit 2 a struck one.
            if ((t_flag & 1) != 0)
            {
                continue;
            }
            bool t_struck = (t_flag & 2) != 0;
            foreach (string t_line in Wrap(notepad.Objectives[t_i], t_width))
            {
                // The check uses the cell height, not LineStep, so a last line that just fits
                // inside the box is still drawn.
                if (t_y + FontHeight > BoxY + BoxH)
                {
                    break; // Lines past the bottom of the box are clipped
                }
                if (lee != null)
                {
                    lee.Draw(t_line, BoxX, t_y, TextColor);
                }
                else
                {
                    fallback.Draw(t_line, BoxX, t_y, null, p_scale, p_scale, TextColor);
                }
                if (t_struck)
                {
                    // A gray bar at half the cell height
                    GUI.color = StrikeColor;
                    // The bar is placed in pixels, rounded, and stays at least one pixel thick at
                    // small scales.
                    float t_bar = Mathf.Round((t_y + FontHeight / 2f) * p_scale);
                    GUI.DrawTexture(new Rect(BoxX * p_scale, t_bar, t_width(t_line) * p_scale, Mathf.Max(1f, Mathf.Round(p_scale))), Texture2D.whiteTexture);
                    GUI.color = t_color;
                }
                t_y += LineStep;
            }
            // A deleted objective skips this, so it leaves no blank line behind.
            t_y += LineStep; // Blank line under each objective
        }
        GUI.color = t_color;
    }

    // Word wrap to the caption box width, also breaking on the text's own
    // line breaks; an empty objective yields no lines
    private static List<string> Wrap(string p_text, Func<string, float> p_width)
    {
        List<string> l_lines = new List<string>();
        if (string.IsNullOrEmpty(p_text))
        {
            return l_lines;
        }
        foreach (string t_line in p_text.Replace("\r", "").Split('\n'))
        {
            string t_line2 = "";
            foreach (string t_word in t_line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t_try = t_line2.Length == 0 ? t_word : t_line2 + " " + t_word;
                // A single word wider than the box stays on its own line, because a word is never
                // split.
                if (t_line2.Length > 0 && p_width(t_try) > BoxW)
                {
                    l_lines.Add(t_line2);
                    t_line2 = t_word;
                }
                else
                {
                    t_line2 = t_try;
                }
            }
            // An empty source line, as from two line breaks in a row, still adds an empty line and
            // so takes a line step.
            l_lines.Add(t_line2);
        }
        return l_lines;
    }

    // Near-black for the captions, gray for the strike bar
    private static readonly Color TextColor = new Color32(16, 16, 16, 255);
    private static readonly Color StrikeColor = new Color(0.2f, 0.2f, 0.2f, 1f);

    // ---- Lee_____.ttf as a bitmap font: TextCore's glyph atlas in a TMP
    // font asset, the page's 480-high coordinates times the fit scale; after
    // TryAddCharacters a glyph renders as an ordinary texture region.
    internal sealed class LeeFont : IDisposable
    {
        public float Scale;
        private TMP_FontAsset asset;
        private float ascent; // Top of the caption cell to the baseline
        public static LeeFont Load(string p_path, float p_scale)
        {
            return Load(p_path, p_scale, FontHeight);
        }
        public static LeeFont Load(string p_path, float p_scale, float p_cell)
        {
            if (!File.Exists(p_path))
            {
                return null;
            }
            try
            {
                FontEngine.InitializeFontEngine();
                if (FontEngine.LoadFontFace(p_path, 100) != FontEngineError.Success)
                {
                    // The file is not a readable font
                    return null;
                }
                FaceInfo t_info = FontEngine.GetFaceInfo();
                // descentLine is negative, so this is the full face height at the 100-point load
                // size.
                float t_faceHeight = t_info.ascentLine - t_info.descentLine;
                if (t_faceHeight <= 0f)
                {
                    return null;
                }
                // Point size so that ascent - descent fills the scaled cell
                int t_pointSize = Mathf.Max(4, Mathf.RoundToInt(p_cell * p_scale * 100f / t_faceHeight));
                // The padding of 2 keeps neighbouring atlas glyphs from bleeding into one another
                // when sampled.
                TMP_FontAsset t_asset = TMP_FontAsset.CreateFontAsset(p_path, 0, t_pointSize, 2,
                    GlyphRenderMode.SMOOTH, 1024, 1024);
                if (t_asset == null)
                {
                    return null;
                }
                return new LeeFont { Scale = p_scale, asset = t_asset, ascent = t_asset.faceInfo.ascentLine };
            }
            catch (Exception t_exception)
            {
                Debug.LogWarning("I76Overlay: " + p_path + ": " + t_exception.Message);
                return null;
            }
        }

        private TMP_Character Character(char p_c)
        {
            TMP_Character t_found;
            if (asset.characterLookupTable.TryGetValue(p_c, out t_found))
            {
                return t_found;
            }
            // Glyphs are added to the atlas the first time they are used; a character the face
            // lacks stays absent and is skipped, adding no width.
            asset.TryAddCharacters(p_c.ToString());
            return asset.characterLookupTable.TryGetValue(p_c, out t_found) ? t_found : null;
        }

        // The advance widths, in 480-high page units, for Wrap
        public float Width(string p_text)
        {
            float t_width = 0f;
            foreach (char t_c in p_text)
            {
                TMP_Character t_character = Character(t_c);
                if (t_character != null)
                {
                    t_width += t_character.glyph.metrics.horizontalAdvance;
                }
            }
            // Advances are in scaled pixels, so dividing by Scale returns page units to compare
            // against BoxW.
            return t_width / Scale;
        }

        // p_y is the caption cell's top in 480-high page units; paints over the
        // scaled page (the GUI tint carries the color)
        public void Draw(string p_text, float p_x, float p_y, Color p_color)
        {
            Color t_saved = GUI.color;
            GUI.color = p_color;
            float t_x = Mathf.Round(p_x * Scale);
            // The cell's top is converted to the baseline in pixels; glyph bearings are measured
            // from the baseline.
            float t_y = Mathf.Round(p_y * Scale + ascent);
            foreach (char t_c in p_text)
            {
                TMP_Character t_character = Character(t_c);
                if (t_character == null)
                {
                    continue;
                }
                Glyph t_glyph = t_character.glyph;
                GlyphMetrics t_metrics = t_glyph.metrics;
                GlyphRect t_rect = t_glyph.glyphRect;
                if (t_rect.width > 0 && t_rect.height > 0 && t_glyph.atlasIndex < asset.atlasTextures.Length)
                {
                    Texture2D t_atlas = asset.atlasTextures[t_glyph.atlasIndex];
                    Rect t_uv = new Rect(t_rect.x / (float)t_atlas.width, t_rect.y / (float)t_atlas.height,
                        t_rect.width / (float)t_atlas.width, t_rect.height / (float)t_atlas.height);
                    GUI.DrawTextureWithTexCoords(
                        new Rect(t_x + t_metrics.horizontalBearingX, t_y - t_metrics.horizontalBearingY,
                            t_rect.width, t_rect.height),
                        t_atlas, t_uv, true);
                }
                t_x += t_metrics.horizontalAdvance;
            }
            GUI.color = t_saved;
        }

        public void Dispose()
        {
            if (asset == null)
            {
                return;
            }
            foreach (Texture2D t_atlas in asset.atlasTextures)
            {
                if (t_atlas != null)
                {
                    // TMP atlases made at runtime are not assets, so they are destroyed here along
                    // with the font asset.
                    Destroy(t_atlas);
                }
            }
            Destroy(asset);
            asset = null;
        }
    }
}
