/*
 * Shows a list popup on the shell overlay and turns mouse clicks into a choice. A Layout preset
 * gives the frame position, where the rows start and four button boxes. The constructor draws
 * shadow strips, the frame shape and the visible rows. Frame is then called once per tick: the
 * arrows move First, with repeat while the button is held, and a row click or cancel ends in
 * Finish. Finish removes every image and then passes the chosen index, or -1 on cancel, to the
 * callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Basic listbox popups: the model boxes and the control action box.
public sealed class NitroListPopup
{
    // Interstate '76 draws the same popups, from its own database items.
    internal static int Shapes => MechWarriorGames.IsNitro ? NitroShell.PopupShapes : I76Shell.PopupShapes;
    /// <summary>
    /// Font size 2 from whichever shell is active; when it is null, DrawRows draws no text.
    /// </summary>
    internal static VfxFont Font => MechWarriorGames.IsNitro ? NitroShell.Font(2) : I76Shell.Font(2);

    // Frame position, row origin and button boxes of one popup: button, x0, x1, y0, y1.
    public sealed class Layout
    {
        /// <summary>
        /// X and Y place the frame on screen, RowsX and RowsY offset the first row from it, Shown
        /// caps the visible rows and Frame picks a shape in the popup shapes item.
        /// </summary>
        public int X, Y, Width, Height, RowsX, RowsY, Shown, Frame;
        public int[,] Buttons;
        public bool Scrolls = true;
        /// <summary>
        /// At -1, row picks are measured from RowsY; otherwise they are measured from this offset.
        /// </summary>
        public int HitY = -1;
    }

    /// <summary>
    /// Box ids: 0 scrolls up, 1 scrolls down, 2 is the row band and 3 cancels. The coordinates are
    /// relative to the frame's top-left.
    /// </summary>
    public static readonly int[,] ControlButtons = {{ 0, 18, 36, 12, 25 }, { 1, 18, 36, 204, 217 }, { 2, 16, 214, 47, 198 }, { 3, 88, 159, 209, 225 }};
    public static Layout Control { get { return new Layout {
        X = 234, Y = 123, Width = 172, Height = 235, RowsX = 22, RowsY = 48, Shown = 9, Frame = 15,
        Buttons = ControlButtons }; } }

    public static readonly int[,] GarageButtons = {{ 0, 18, 36, 8, 24 }, { 1, 18, 36, 235, 251 }, { 2, 17, 155, 48, 231 }, { 3, 88, 158, 241, 257 }};
    public static Layout Garage(int p_frame) { return new Layout {
        X = 234, Y = 106, Width = 172, Height = 268, RowsX = 17, RowsY = 48, Shown = 11, Frame = p_frame,
        Buttons = GarageButtons }; }

    public static readonly int[,] VariantButtons = {{ 0, 22, 33, 64, 73 }, { 1, 22, 33, 224, 233 }, { 2, 12, 187, 81, 217 }, { 3, 117, 188, 259, 275 }};
    public static Layout MeleeVariant { get { return new Layout {
        X = 220, Y = 97, Width = 200, Height = 286, RowsX = 12, RowsY = 81, Shown = 8, Frame = 8,
        Buttons = VariantButtons }; } }

    // Part lists have no arrows: only the row band and the cancel box, and the frame is centred on its height.
    private static readonly int[] PartHeights = { 136, 136, 152, 252, 252, 252 };
    private static readonly int[][] PartBoxes = {           // rows x0, x1, y0, y1, cancel x0, x1, y0, y1
        new int[] { 13, 158, 29, 96, 88, 158, 110, 125 },
        new int[] { 13, 158, 29, 97, 89, 158, 111, 124 },
        new int[] { 9, 158, 29, 112, 90, 158, 125, 138 },
        null, null,
        new int[] { 13, 158, 29, 216, 85, 158, 225, 242 }};
    /// <summary>
    /// The frame is centred on y 240, so for frame 2 the height is 152 and Y = 240 - 76 = 164. Rows
    /// start 3 right of and 1 below the band's top-left. Shown is unbounded, so every row is drawn.
    /// </summary>
    public static Layout Part(int p_frame) {
        int[] box = PartBoxes[p_frame];
        int height = PartHeights[p_frame];
        return new Layout {
            X = 234, Y = 240 - height / 2, Width = 172, Height = height, RowsX = box[0] + 3, RowsY = box[2] + 1,
            Shown = int.MaxValue, Frame = p_frame, Scrolls = false, HitY = box[2],
            Buttons = new[,] { { 2, box[0], box[1], box[2], box[3] }, { 3, box[4], box[5], box[6], box[7] }}};
    }

    public static readonly int[,] PaintButtons = {{ 0, 17, 35, 10, 26 }, { 1, 17, 35, 135, 150 }, { 2, 13, 158, 48, 131 }, { 3, 89, 158, 141, 157 }};
    public static Layout Paint { get { return new Layout {
        X = 234, Y = 156, Width = 172, Height = 168, RowsX = 18, RowsY = 48, Shown = 5, Frame = 14,
        Buttons = PaintButtons }; } }

    public static readonly int[,] MakeButtons = {{ 0, 18, 36, 12, 25 }, { 1, 18, 36, 204, 217 }, { 2, 16, 214, 47, 198 }, { 3, 146, 215, 209, 225 }};
    public static Layout MakeModel { get { return new Layout {
        X = 206, Y = 122, Width = 229, Height = 236, RowsX = 22, RowsY = 48, Shown = 9, Frame = 6,
        Buttons = MakeButtons }; } }

    private readonly ShellMain shell;
    private readonly Layout layout;
    private readonly int count;
    private readonly int step;
    private readonly Func<int, string> row;
    private readonly Func<int, bool> header;
    private readonly Action<int> closed;
    private readonly List<ShellImage> frame = new List<ShellImage>();
    private readonly List<ShellImage> rows = new List<ShellImage>();

    public int First { get; private set; }
    private int held = -1;
    private float wait;

    public NitroListPopup(ShellMain p_shell, Layout p_layout, int p_count, Func<int, string> p_row, int p_first,
        Action<int> p_closed, Func<int, bool> p_header = null, int p_step = 17)
    {
        shell = p_shell; layout = p_layout; count = p_count; row = p_row; header = p_header;
        // A start index past the end falls back to the top of the list.
        closed = p_closed; step = p_step; First = p_first < count ? p_first : 0;
        RectTransform parent = shell.View.Overlay;
        // Two 6-pixel strips offset by 6, one under the frame and one to its right, form a drop
        // shadow.
        frame.Add(ShellImage.Add(parent, new VfxImage(layout.Width, 6, 15),
            layout.X + 6, layout.Y + layout.Height, "I76 popup shadow"));
        frame.Add(ShellImage.Add(parent, new VfxImage(6, layout.Height, 15),
            layout.X + layout.Width, layout.Y + 6, "I76 popup shadow"));
        byte[] frameFile = shell.Database.GetItem(Shapes);
        // The frame shape is drawn only if the shapes item holds a valid entry for it; the rows
        // are drawn either way.
        if (VfxShape.IsValid(frameFile, layout.Frame))
        {
            int w, h;
            frame.Add(ShellImage.Add(parent, VfxShape.Decode(frameFile, layout.Frame, out w, out h),
                layout.X, layout.Y, "Nitro popup " + layout.Frame.ToString("x")));
        }
        DrawRows();
    }

    // Model / variant picker built from a list of items.
    public NitroListPopup(ShellMain p_shell, int p_x, int p_y, int p_rows, int p_frame,
        List<string> p_items, int p_current, Action<int> p_picked)
        : this(p_shell, new Layout { X = p_x, Y = p_y, Width = 229, Height = 236, RowsX = 22, RowsY = 48, Shown = 9,
            Frame = p_frame, Buttons = MakeButtons }, p_items.Count, (int i) => p_items[i], 0,
            (int pick) => { if (pick >= 0) { p_picked(pick); } })
    {
    }

    private void DrawRows()
    {
        foreach (ShellImage image in rows)
        {
            // Unity's null test also skips images already destroyed elsewhere.
            if (image != null) { UnityEngine.Object.Destroy(image.gameObject); }
        }
        rows.Clear();
        VfxFont font = Font;
        if (font == null) { return; }
        int x = layout.X + layout.RowsX;
        int y = layout.Y + layout.RowsY;
        // Draws at most Shown rows starting at First, for example rows 3 to 11 when First is 3 and
        // Shown is 9.
        for (int i = First; i < count && i - First < layout.Shown; i++)
        {
            string row_text = row(i) ?? "";
            // A leading '*' is dropped from the drawn text only; row still returns it unchanged.
            if (row_text.Length > 0 && row_text[0] == '*') { row_text = row_text.Substring(1); }
            if (row_text.Length > 0)
            {
                rows.Add(ShellText.AddOverlayText(font, x, y, row_text, ShellText.DefaultColors));
            }
            // Empty rows draw nothing but still take up a slot, which keeps the pick arithmetic in
            // Frame aligned.
            y += step;
        }
    }

    private int Hit(int p_x, int p_y)
    {
        for (int i = 0; i < layout.Buttons.GetLength(0); i++)
        {
            // The inequalities are strict, so a click exactly on a box edge hits nothing.
            if (layout.Buttons[i, 1] < p_x && p_x < layout.Buttons[i, 2] && layout.Buttons[i, 3] < p_y && p_y < layout.Buttons[i, 4])
            {
                return layout.Buttons[i, 0];
            }
        }
        return -1;
    }

    private bool Scroll(int p_arrow)
    {
        if (p_arrow == 0)
        {
            // Returns false at the top so that the repeat in Frame stops.
            if (--First < 0) { First = 0; return false; }
        }
        else if (count < layout.Shown + ++First)
        {
            First--; return false;
        }
        DrawRows();
        return true;
    }

    // true once the user has answered. p_deltaTime drives the arrow repeat while the button stays down.
    public bool Frame(ShellMouse p_mouse, float p_deltaTime = 0f)
    {
        if (held >= 0)
        {
            // Releasing the mouse ends the repeat.
            if (!p_mouse.LeftDown) { held = -1; return false; }
            // Waits until 0.1 seconds have passed since the last scroll; adding the interval back
            // keeps the repeat rate steady across uneven ticks.
            if ((wait -= p_deltaTime) > 0f) { return false; }
            wait += 0.1f;
            if (!Scroll(held)) { held = -1; }
            return false;
        }
        if (!p_mouse.LeftPressed) { return false; }
        int x = p_mouse.X - layout.X;
        int y = p_mouse.Y - layout.Y;
        int hit = Hit(x, y);
        if (hit == 0 || hit == 1)
        {
            // A popup that doesn't scroll ignores its arrows.
            if (!layout.Scrolls) { return false;  }
            // The first scroll happens on the press itself; later scrolls come from the held
            // branch above.
            held = Hit(x, y);
            wait = 0.1f;
            if (!Scroll(held)) { held = -1; }
            return false;
        }
        if (hit == 2)
        {
            // Control example: with Y 123, mouse y 211, RowsY 48 and step 17, the offset 40 / 17
            // gives 2, and with First 3 the pick is 5. Lists that do not scroll always count from
            // row 0.
            int pick = (layout.Scrolls ? First : 0) + (p_mouse.Y - layout.Y - (layout.HitY >= 0 ? layout.HitY : layout.RowsY)) / step;
            // Clicks below the last row, or on rows that header marks, leave the popup open.
            if (pick < 0 || count <= pick || (header != null && header(pick))) { return false; }
            Finish(pick);
            return true;
        }
        if (hit == 3)
        {
            Finish(-1);
            return true;
        }
        return false;
    }

    private void Finish(int p_pick)
    {
        // Every image is destroyed before the callback runs, so the callback sees an empty popup.
        Close();
        closed?.Invoke(p_pick);
    }

    public void Close()
    {
        foreach (ShellImage image in frame) { if (image != null) { UnityEngine.Object.Destroy(image.gameObject); } }
        frame.Clear();
        foreach (ShellImage image in rows) { if (image != null) { UnityEngine.Object.Destroy(image.gameObject); } }
        rows.Clear();
    }
}
