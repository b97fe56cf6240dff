using System;
using System.IO;
using Demech2;
using UnityEngine;

/// <summary>
/// A mission's loading screen: the mission's backdrop fading in with the dropship cycling over
/// it, and a line saying which step of the load is running, until the mission starts.
/// </summary>
public sealed class LoadingScreen : MonoBehaviour
{
    private DropshipAnimation page;
    private SupAnim dropship;
    private string status = "";

    /// <summary>True once the fade has ended: the heavy steps can start.</summary>
    public bool Shown => dropship != null && dropship.Shown;

    /// <param name="p_backdrop">The picture (a PCX) the command line's /B= names, found by name
    /// in the install; null for black.</param>
    /// <param name="p_shape">The dropship's shape (SMK/name.shp) the command line's /G= names;
    /// null for none.</param>
    /// <param name="p_slowFade">The slow fade in, rather than the quick one.</param>
    public static LoadingScreen Begin(string p_backdrop, string p_shape, bool p_slowFade)
    {
        LoadingScreen screen = new GameObject("Loading Screen").AddComponent<LoadingScreen>();
        screen.page = new DropshipAnimation(Read(p_backdrop != null ? GameFiles.Locate(p_backdrop) : null),
            Read(p_shape != null ? GameFiles.Shp(p_shape) : null));
        screen.dropship = new SupAnim(screen.page);
        screen.dropship.StartSupAnim(p_slowFade);
        return screen;
    }

    private static byte[] Read(string p_path)
    {
        try
        {
            return p_path != null && GameFs.FileExists(p_path) ? GameFs.ReadAllBytes(p_path) : null;
        }
        catch (Exception e_read) when (e_read is IOException || e_read is UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void SetStatus(string p_text)
    {
        status = p_text ?? "";
    }

    public void Stop()
    {
        Destroy(gameObject);
    }

    private void Update()
    {
        dropship.UpdateSupAnim();
    }

    private void OnGUI()
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }
        GUI.depth = -100;
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.blackTexture);
        // Fitted 4:3 into the window, as the shell is.
        float height = Screen.height, width = height * 4f / 3f;
        if (width > Screen.width)
        {
            width = Screen.width;
            height = width * 3f / 4f;
        }
        Rect at = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
        GUI.DrawTexture(at, page.Page, ScaleMode.StretchToFill, false);
        GUI.Label(new Rect(at.x + 8f, at.yMax - 24f, width - 16f, 20f), status);
    }

    private void OnDestroy()
    {
        if (page != null)
        {
            Destroy(page.Page);
        }
    }
}
