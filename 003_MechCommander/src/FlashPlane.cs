using System.Collections.Generic;
using Demech2;
using MWImporter;
using UnityEngine;

/// <summary>
/// The full-screen plane the sim's palette flashes show on (a hit's red, a blackout): created
/// the first time the sim flashes, it takes ScreenFlash's colour every frame and covers the view
/// with it.
/// </summary>
public sealed class FlashPlane : MonoBehaviour
{
    private const int Slots = 20;

    private static FlashPlane s_instance;

    /// <summary>The colour over the view now; clear when no flash runs.</summary>
    private Color color;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_instance = null;
    }

    /// <summary>
    /// The world's palette slots for the flashes: the base palette, and the ids its PALG record
    /// names, 16 bits each from byte 8.
    /// </summary>
    public static void SetPalettes(PrjFile p_prj, List<int> p_tree, int p_palette)
    {
        ScreenFlash.SetPalettes(p_palette);
        foreach (int id in p_tree)
            foreach (BwdRecord record in BwdStream.Read(p_prj, id))
            {
                if (record.Tag != "PALG")
                    continue;
                for (int slot = 0; slot < Slots && 8 + slot * 2 + 2 <= record.Size; slot++)
                    ScreenFlash.g_paletteIds[slot] = record.S16(8 + slot * 2);
                return;
            }
    }

    /// <summary>Puts the plane up for the sim's flashes, once per world.</summary>
    public static void Show()
    {
        if (s_instance == null)
            s_instance = new GameObject("Flash plane").AddComponent<FlashPlane>();
    }

    private void LateUpdate()
    {
        color = ScreenFlash.UpdatePaletteFade(SimClock.RenderTicks);
    }

    private void OnGUI()
    {
        if (color.a <= 0f)
            return;
        Color was = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = was;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
        ScreenFlash.PlaneDestroyed();
    }
}
