using UnityEngine;

/// <summary>
/// Text that the shell has no font for (the game picker's before any install is found), drawn as
/// an IMGUI label, as the viewers' panels are, at its place on the 640x480 screen.
/// </summary>
public sealed class ShellGuiLabel : MonoBehaviour
{
    int x, y;

    public string Text { get; private set; }

    /// <summary>A label on <paramref name="host"/>, gone with it; <paramref name="text"/>'s
    /// ampersands are dropped as a drawn label drops them.</summary>
    public static ShellGuiLabel Add(GameObject host, int x, int y, string text)
    {
        var label = host.AddComponent<ShellGuiLabel>();
        label.x = x;
        label.y = y;
        label.Text = ShellChrome.Plain(text ?? "");
        return label;
    }

    void OnGUI()
    {
        var view = ShellView.Current;
        if (view == null || Text.Length == 0) return;
        // A row 20 pixels high from the label's place to the screen's right edge.
        Vector2 from = view.ToScreen(x, y), to = view.ToScreen(ShellView.Width, y + 20);
        GUI.Label(new Rect(from.x, Screen.height - from.y, to.x - from.x, from.y - to.y), Text);
    }
}
