/*
 * Draws the player's score line in red with a bitmap font while the scores key is held. Refresh
 * sets the text, Update samples the key and OnGUI draws the line.
 */
using UnityEngine;

// The player's score line, shown while the scores key is held.
public sealed class I76MeleeScoreboard : MonoBehaviour
{
    private const float ScreenW = 640f;
    private const float ScreenH = 480f;
    private const float Left = 50f;
    private const float Top = 150f;
    private const string FontFile = "BASE6X76.FNT";

    /// <summary>
    /// Tab stops in a 640 × 480 layout. Draw is given the screen-to-layout ratios, so on a 1280 ×
    /// 960 screen both scales are 2.
    /// </summary>
    private static readonly float[] Tabs = { 16f, 270f, 350f, 430f };
    private static readonly Color Red = new Color32(255, 0, 0, 255);

    public I76DriveInput Input;

    private bool shown;
    private I76DashFont font;
    private string line = "";

    private void Awake()
    {
        font = I76DashFont.Load(I76Files.Root(FontFile));
    }

    public void Refresh(string p_driver, int p_score, int p_kills)
    {
        // Fields are tab-separated with a leading tab, and the last column is always 0.
        line = string.Format("\t{0}:\t{1}\t{2}\t0", p_driver, p_score, p_kills);
    }

    private void Update()
    {
        shown = Input != null && Input.HeldNow("show_player_scores");
    }

    private void OnGUI()
    {
        if (!shown || font == null)
        {
            return;
        }
        font.Draw(line, Left, Top, Tabs, Screen.width / ScreenW, Screen.height / ScreenH, Red);
    }
}
