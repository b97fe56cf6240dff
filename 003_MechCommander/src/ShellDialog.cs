/*
 * Runs modal dialogs described by a Template, copying its controls so each dialog keeps its own
 * text and check state. Open converts dialog units to pixels, clamps the box into the view, pushes
 * it onto a static stack, runs init and draws once. Only the top of that stack reads the mouse and
 * keyboard in Update, which turns them into clicks, Enter or Escape. Click toggles check boxes and
 * asks the command callback, and a button nobody handles ends the dialog. End pops the dialog,
 * destroys it and then reports the result. ShowMessage builds a centred Template in pixels and
 * divides by the units so Open's rounding returns close to the same pixels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A modal dialog of the shell in its grey chrome: a caption, labels, buttons and check boxes,
/// laid out by a Template in dialog units as the Win95 shell's were (1.5 by 1.625 pixels). A
/// click on a control goes to the command callback; a command that doesn't handle it (returns
/// false) ends the dialog with the control's id. Enter presses the default button and Escape
/// ends the dialog with -1. The closed callback gets the result End was given.
/// </summary>
public sealed class ShellDialog : MonoBehaviour
{
    public const int IdOk = 1;

    /// <summary>
    /// Template values are scaled by these, so a width of 200 becomes 300 pixels and a height of 40
    /// becomes 65 pixels plus the caption bar.
    /// </summary>
    const float UnitX = 1.5f, UnitY = 1.625f;
    const int Margin = 10;

    /// <summary>A dialog's layout: its caption and place, then its controls in order.</summary>
    public sealed class Template
    {
        public string caption = "";
        public float x, y, width, height;
        /// <summary>
        /// Order matters: Tip attaches to the last control added, ControlAt prefers later controls
        /// where they overlap, and Enter uses the first default button.
        /// </summary>
        internal readonly List<Control> controls = new List<Control>();

        /// <summary>A text; id -1 is a label that never changes.</summary>
        public Template Text(int id, string text, float x, float y, float w, float h)
        {
            return Add(new Control { id = id, kind = Kind.Text, text = text, x = x, y = y, w = w, h = h });
        }

        public Template Button(int id, string label, float x, float y, float w, float h, bool isDefault)
        {
            return Add(new Control { id = id, kind = Kind.Button, text = label, x = x, y = y, w = w, h = h, isDefault = isDefault });
        }

        public Template Check(int id, string label, float x, float y, float w, float h)
        {
            return Add(new Control { id = id, kind = Kind.Check, text = label, x = x, y = y, w = w, h = h });
        }

        /// <summary>The help shown under the dialog while the pointer is on the last control.</summary>
        public Template Tip(string text)
        {
            // A Tip given before any control is dropped.
            if (controls.Count > 0) controls[controls.Count - 1].tip = text;
            return this;
        }

        Template Add(Control control)
        {
            controls.Add(control);
            return this;
        }
    }

    internal enum Kind { Text, Button, Check }

    internal sealed class Control
    {
        public int id;
        public Kind kind;
        public string text, tip;
        public float x, y, w, h;
        public bool isDefault, check;

        /// <summary>
        /// MemberwiseClone gives each dialog its own check and text fields, so toggling or SetText
        /// leaves the template untouched.
        /// </summary>
        public Control Copy() { return (Control)MemberwiseClone(); }
    }

    /// <summary>
    /// Stack of open dialogs; the last entry is the one that takes input, and ResetStatics clears
    /// it when play starts without reloading the domain.
    /// </summary>
    static readonly List<ShellDialog> open = new List<ShellDialog>();

    /// <summary>The dialog that takes the input: the last one opened, or null.</summary>
    public static ShellDialog Current => open.Count > 0 ? open[open.Count - 1] : null;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { open.Clear(); }

    readonly List<Control> controls = new List<Control>();
    readonly ShellMouse mouse = new ShellMouse();
    Func<ShellDialog, int, bool> command;
    Action<int> closed;
    string caption;
    VfxFont font;
    int left, top, width, height, captionHeight;
    /// <summary>
    /// Index into controls of the control under the pointer, -1 for none; a change of it redraws
    /// the tip.
    /// </summary>
    int hot = -1;
    /// <summary>
    /// Destroy is deferred to the end of the frame, so this flag stops End, Update and Draw from
    /// running again on a closing dialog.
    /// </summary>
    bool ended;
    ShellImage shown, tipShown;

    public static ShellDialog Open(Template template, Action<ShellDialog> init, Func<ShellDialog, int, bool> command, Action<int> closed)
    {
        var view = ShellView.Current;
        var go = new GameObject("Dialog " + template.caption, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(view.Dialogs, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var dialog = go.AddComponent<ShellDialog>();
        dialog.command = command;
        dialog.closed = closed;
        dialog.caption = template.caption ?? "";
        dialog.font = ShellMain.Instance != null ? ShellMain.Instance.BodyFont : null;
        foreach (var control in template.controls) dialog.controls.Add(control.Copy());
        // Without a font the caption bar is 8 + 6 = 14 pixels high.
        dialog.captionHeight = (dialog.font != null ? dialog.font.Height : 8) + 6;
        dialog.width = Mathf.Min(Mathf.RoundToInt(template.width * UnitX), ShellView.Width);
        dialog.height = Mathf.Min(Mathf.RoundToInt(template.height * UnitY) + dialog.captionHeight, ShellView.Height);
        // Width is capped first, so the clamp keeps the right edge inside: a 300-pixel dialog
        // asked at x 400 (600 pixels) in a view W wide lands at W - 300 when that is less.
        dialog.left = Mathf.Clamp(Mathf.RoundToInt(template.x * UnitX), 0, ShellView.Width - dialog.width);
        dialog.top = Mathf.Clamp(Mathf.RoundToInt(template.y * UnitY), 0, ShellView.Height - dialog.height);
        // The click that opened the dialog isn't a click on it.
        dialog.mouse.Sync();
        // The dialog is on the stack before init runs, and shown is still null, so SetText or
        // SetChecked from init changes data without drawing; the Draw below draws it once.
        open.Add(dialog);
        init?.Invoke(dialog);
        dialog.Draw();
        return dialog;
    }

    /// <summary>A message box: lines parted by '|', then after '#' its buttons parted by '|'
    /// (OK when there are none). The result is the button's index, first 0.</summary>
    public static void ShowMessage(string text, Action<int> onResult)
    {
        // For "Save?|Sure#Yes|No" the lines are "Save?" and "Sure" and the buttons Yes (result 0)
        // and No (result 1).
        int hash = text.IndexOf('#');
        string[] lines = (hash < 0 ? text : text.Substring(0, hash)).Split('|');
        string[] buttons = hash < 0 ? new[] { "OK" } : text.Substring(hash + 1).Split('|');
        var font = ShellMain.Instance != null ? ShellMain.Instance.BodyFont : null;
        int lineHeight = (font != null ? font.Height : 8) + 2;
        const int buttonWidth = 60, buttonHeight = 20, gap = 10;
        int textWidth = 0;
        foreach (string line in lines) textWidth = Mathf.Max(textWidth, font != null ? ShellChrome.Width(font, line) : 0);
        // Two buttons need 60 * 2 + 10 = 130 pixels; the box is the wider of that and the text,
        // plus 10 on each side.
        int buttonsWidth = buttons.Length * buttonWidth + (buttons.Length - 1) * gap;
        int w = Mathf.Max(textWidth, buttonsWidth) + Margin * 2;
        // Height is the lines, one button row and three margins: top, between text and buttons,
        // and bottom.
        int h = lines.Length * lineHeight + buttonHeight + Margin * 3;
        var template = new Template
        {
            x = (ShellView.Width - w) / 2 / UnitX, y = (ShellView.Height - h) / 2 / UnitY, width = w / UnitX, height = h / UnitY
        };
        for (int i = 0; i < lines.Length; i++)
            template.Text(-1, lines[i], Margin / UnitX, (Margin + i * lineHeight) / UnitY, textWidth / UnitX, lineHeight / UnitY);
        int buttonsLeft = (w - buttonsWidth) / 2, buttonsTop = h - Margin - buttonHeight;
        for (int i = 0; i < buttons.Length; i++)
            template.Button(i, buttons[i], (buttonsLeft + i * (buttonWidth + gap)) / UnitX, buttonsTop / UnitY,
                buttonWidth / UnitX, buttonHeight / UnitY, i == 0);
        // The command ends the dialog itself and returns true, so Click doesn't end it a second
        // time; Escape reaches onResult as -1.
        Open(template, null, (dialog, id) => { dialog.End(id); return true; }, result => onResult?.Invoke(result));
    }

    /// <summary>A message box with one OK button.</summary>
    public static void ShowOk(string text, Action<int> onResult)
    {
        // Text that already has a '#' keeps its own buttons.
        ShowMessage(text.Contains("#") ? text : text + "#OK", onResult);
    }

    /// <summary>What the training screen tells a cadet once QuickTips are on.</summary>
    public static string CadetTrainingTips()
    {
        return "QUICKTIPS|Pick a training mission from the list at the right.|Each one drills one skill of piloting a BattleMech.|"
            + "Turn QuickTips off in the Clan menu (right mouse button).";
    }

    public void SetText(int id, string text)
    {
        // Every control with the id changes, so an id of -1 would rewrite all fixed labels at
        // once.
        foreach (var control in controls) if (control.id == id) control.text = text ?? "";
        // Before the first Draw nothing is redrawn.
        if (shown != null) Draw();
    }

    public void SetChecked(int id, bool check)
    {
        foreach (var control in controls) if (control.id == id) control.check = check;
        if (shown != null) Draw();
    }

    public bool IsChecked(int id)
    {
        // An id no control has reads as unchecked.
        foreach (var control in controls) if (control.id == id) return control.check;
        return false;
    }

    /// <summary>Closes the dialog; the closed callback gets the result.</summary>
    public void End(int result)
    {
        if (ended) return;
        ended = true;
        // Removed before the callback runs, so during closed Current is the dialog beneath, and a
        // dialog opened there becomes the top.
        open.Remove(this);
        Destroy(gameObject);
        closed?.Invoke(result);
    }

    int ControlAt(int x, int y)
    {
        // Scanned from the end so a later control wins where rectangles overlap; positions are in
        // view pixels, below the caption bar.
        for (int i = controls.Count - 1; i >= 0; i--)
        {
            var control = controls[i];
            int cx = left + Mathf.RoundToInt(control.x * UnitX), cy = top + captionHeight + Mathf.RoundToInt(control.y * UnitY);
            if (x >= cx && x < cx + Mathf.RoundToInt(control.w * UnitX) && y >= cy && y < cy + Mathf.RoundToInt(control.h * UnitY)) return i;
        }
        return -1;
    }

    void Update()
    {
        // Dialogs under the top one neither track the pointer nor react to keys.
        if (ended || Current != this) return;
        mouse.Read(ShellView.Current);
        int over = ControlAt(mouse.X, mouse.Y);
        if (over != hot)
        {
            hot = over;
            DrawTip();
        }
        var keyboard = CheatCodes.GameKeyboard;
        // Escape is checked before Enter and the mouse, so it wins when pressed in the same frame.
        if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) { End(-1); return; }
        if (keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
        {
            // Without a default button Enter does nothing, but it still uses up the frame so no
            // click is read.
            var chosen = controls.Find(c => c.kind == Kind.Button && c.isDefault);
            if (chosen != null) Click(chosen);
            return;
        }
        // Text controls and empty space take no clicks.
        if (mouse.LeftPressed && over >= 0 && controls[over].kind != Kind.Text) Click(controls[over]);
    }

    void Click(Control control)
    {
        if (control.kind == Kind.Check)
        {
            // Toggled before the command runs, so the command reads the new state through
            // IsChecked.
            control.check = !control.check;
            Draw();
        }
        bool handled = command != null && command(this, control.id);
        // A check box whose command returns false stays open; only buttons fall back to ending the
        // dialog with their id.
        if (!handled && control.kind == Kind.Button) End(control.id);
    }

    void Draw()
    {
        if (ended) return;
        // The whole dialog is rebuilt into one image on every Draw.
        var image = new VfxImage(width, height, ShellChrome.Face);
        ShellChrome.Bevel(image, 0, 0, width, height);
        ShellChrome.Fill(image, 2, 2, width - 4, captionHeight - 2, ShellChrome.Hot);
        if (font != null) ShellChrome.Label(image, font, caption, 6, 4, ShellChrome.Text, true);
        foreach (var control in controls)
        {
            int x = Mathf.RoundToInt(control.x * UnitX), y = captionHeight + Mathf.RoundToInt(control.y * UnitY);
            int w = Mathf.RoundToInt(control.w * UnitX), h = Mathf.RoundToInt(control.h * UnitY);
            // Text is centred vertically in the control; without a font it starts at mid-height.
            int textTop = y + (h - (font != null ? font.Height : 0)) / 2;
            switch (control.kind)
            {
                case Kind.Text:
                    if (font != null) ShellChrome.Label(image, font, control.text ?? "", x, textTop, ShellChrome.Text, true);
                    break;
                case Kind.Button:
                    ShellChrome.Fill(image, x, y, w, h, ShellChrome.ButtonFace);
                    ShellChrome.Bevel(image, x, y, w, h);
                    // The default button has a dark frame round it.
                    if (control.isDefault) ShellChrome.Frame(image, x - 1, y - 1, w + 2, h + 2, ShellChrome.DarkEdge, ShellChrome.DarkEdge);
                    if (font != null) ShellChrome.Label(image, font, control.text ?? "", x + (w - ShellChrome.Width(font, control.text ?? "")) / 2, textTop, ShellChrome.Text, true);
                    break;
                case Kind.Check:
                    // The box is at most 11 pixels square and centred in the control's height.
                    int box = Mathf.Min(h, 11);
                    ShellChrome.Fill(image, x, y + (h - box) / 2, box, box, ShellChrome.CheckFace);
                    ShellChrome.Frame(image, x, y + (h - box) / 2, box, box, ShellChrome.CheckBorder, ShellChrome.CheckBorder);
                    if (control.check) ShellChrome.Pattern(image, ShellChrome.CheckRows, x + 2, y + (h - box) / 2 + 2, ShellChrome.Text);
                    if (font != null) ShellChrome.Label(image, font, control.text ?? "", x + box + 4, textTop, ShellChrome.Text, true);
                    break;
            }
        }
        // The old image is replaced only after the new one is ready.
        if (shown != null) Destroy(shown.gameObject);
        shown = ShellImage.Add((RectTransform)transform, image, left, top, "Dialog", ShellChrome.Palette());
    }

    void DrawTip()
    {
        if (tipShown != null) Destroy(tipShown.gameObject);
        tipShown = null;
        string tip = hot >= 0 ? controls[hot].tip : null;
        if (string.IsNullOrEmpty(tip) || font == null) return;
        int w = ShellChrome.Width(font, tip) + 8, h = font.Height + 6;
        var image = new VfxImage(w, h, ShellChrome.Face);
        ShellChrome.Frame(image, 0, 0, w, h, ShellChrome.DarkEdge, ShellChrome.DarkEdge);
        ShellChrome.Label(image, font, tip, 4, 3, ShellChrome.Text, true);
        // The tip goes 2 pixels below the dialog when it fits there, otherwise 2 pixels above it.
        int y = top + height + 2 + h <= ShellView.Height ? top + height + 2 : top - h - 2;
        // Left is clamped so a tip wider than the room right of the dialog is pulled back into the
        // view, and never past 0.
        tipShown = ShellImage.Add((RectTransform)transform, image, Mathf.Clamp(left, 0, Mathf.Max(0, ShellView.Width - w)), y, "Tip", ShellChrome.Palette());
    }
}
