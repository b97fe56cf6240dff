/*
 * Lists the mission files from the missions folder and loads the one picked in an on-screen panel
 * through a world builder, which shares one resource archive opened at start-up. A load failure
 * shows the builder's error, and a success shows its result text and moves the camera near the
 * player. Changing the transpose toggle reloads the last mission with the new setting.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Mission list and buttons for the world viewer scene: loads the chosen MSN through the world builder.
/// </summary>
public sealed class I76WorldViewer : MonoBehaviour
{
    [SerializeField] private FreeCamera freeCamera;
    private I76Resources resources;
    private I76WorldBuilder builder;
    private string[] missions = new string[0];
    private string error;
    private string status;
    private bool transpose;
    // The file the current mission came from, as listed (its name's case kept).
    private string loaded;
    private Vector2 scroll;
    private Rect panel = new Rect(10, 10, 220, 600);

    private void Start()
    {
        try { resources = new I76Resources(I76Files.Zfs); }
        catch (Exception e) { error = I76Files.Zfs + " could not be opened: " + e.Message; return; }
        builder = new I76WorldBuilder(resources);
        string dir = I76Files.Missions;
        if (Directory.Exists(dir))
        {
            // Matching ignores case, so .msn and .MSN files are both listed.
            missions = Directory.GetFiles(dir, "*.MSN", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive });
            Array.Sort(missions, StringComparer.OrdinalIgnoreCase);
        }
        if (freeCamera != null) freeCamera.IgnoreRect = panel;
    }

    private void OnDestroy()
    {
        if (resources != null) resources.Dispose();
    }

    private void OnGUI()
    {
        GUILayout.BeginArea(panel, GUI.skin.box);
        if (error != null) GUILayout.Label(error);
        bool t = GUILayout.Toggle(transpose, "Transpose rotations");
        if (t != transpose)
        {
            transpose = t;
            // The mission is reloaded only after one has loaded, and the remembered path is
            // reused.
            if (builder != null && builder.Mission != null)
                Load(loaded);
        }
        if (I76Sky.Current != null) I76Sky.Current.Aces = GUILayout.Toggle(I76Sky.Current.Aces, "ACES tonemapping");
        if (status != null) GUILayout.Label(status);
        scroll = GUILayout.BeginScrollView(scroll);
        foreach (string file in missions)
        {
            if (GUILayout.Button(Path.GetFileNameWithoutExtension(file))) Load(file);
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    private void Load(string path)
    {
        loaded = path;
        builder.Transpose = transpose;
        Vector3? playerPosition;
        string result = builder.Load(path, out playerPosition, null);
        error = builder.Error;
        // A null result keeps the previous status and camera.
        if (result == null) return;
        status = result;
        // For example, a player at (100, 5, 200) puts the camera at (100, 35, 140).
        if (freeCamera != null && playerPosition.HasValue)
            freeCamera.Place(playerPosition.Value + new Vector3(0, 30, -60), 0, 20);
    }
}
