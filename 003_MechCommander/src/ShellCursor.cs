using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The shell's arrow cursor shape from the game database. It is drawn at the pointer
/// over the view, and the system cursor is hidden while it is shown inside the view.
/// </summary>
public sealed class ShellCursor : MonoBehaviour
{
    public const int ShapeItem = 25;
    public const int GblShapeItem = 27;    /// Used for the Ghost Bears' Legacy shell.
    public const int MercsShapeItem = 4;   /// Used for the Mercenaries shell.

    ShellImage image;
    Canvas canvas;
    int originX, originY;
    bool shown = true;

    public static ShellCursor Create(ShellView view, MW2Database database, bool mercs = false)
    {
        var shape = database.GetItem(mercs ? MercsShapeItem : (MechWarriorGames.IsGhostBearsLegacy ? GblShapeItem : ShapeItem));
        if (!VfxShape.IsValid(shape, 0)) return null;
        int u, v;
        var bitmap = VfxShape.Decode(shape, 0, out u, out v);
        // The decoded offsets u, v are kept as the shape's hotspot offset from the pointer
        // position.
        var image = ShellImage.Add(view.Pointer, bitmap, u, v, "Cursor");
        var canvas = image.gameObject.AddComponent<Canvas>();
        var cursor = image.gameObject.AddComponent<ShellCursor>();
        cursor.image = image;
        cursor.canvas = canvas;
        cursor.originX = u;
        cursor.originY = v;
        return cursor;
    }

    public bool Shown
    {
        get { return shown; }
        set { shown = value; image.gameObject.SetActive(value); Cursor.visible = !value; }
    }

    /// <summary>Follow the pointer. Outside the 640x480 view the shape's canvas is
    /// turned off and the system cursor shows again.</summary>
    void LateUpdate()
    {
        var mouse = Mouse.current;
        if (mouse == null || ShellView.Current == null) return;
        var q = ShellView.Current.ToShell(mouse.position.ReadValue());
        // The image follows the pointer even when hidden, so it is already in place when shown
        // again.
        image.MoveTo(q.x + originX, q.y + originY);
        if (!shown) return;
        bool inside = q.x >= 0 && q.x < 640 && q.y >= 0 && q.y < 480;
        if (canvas.enabled != inside) canvas.enabled = inside;
        // Outside the view, the system cursor takes over from the shape.
        Cursor.visible = !inside;
    }

    /// <summary>
    /// The system cursor is shown again whenever this cursor is destroyed.
    /// </summary>
    void OnDestroy() { Cursor.visible = true; }
}

/// <summary>
/// The shell's mouse state in view coordinates. It holds the buttons held down, the
/// presses and right release since the last Read, and left double-clicks.
/// </summary>
public sealed class ShellMouse
{
    public int X, Y;
    public bool LeftDown, RightDown, MiddleDown;
    /// <summary>Press since the last Read.</summary>
    public bool LeftPressed, RightPressed, MiddlePressed;
    /// <summary>The right button went up since the last Read.</summary>
    public bool RightReleased;
    /// <summary>The left button went down twice close together.</summary>
    public bool DoubleClicked;
    /// <summary>
    /// Starting at negative infinity, the first press can never count as a double-click.
    /// </summary>
    float lastClickTime = float.NegativeInfinity;

    /// <summary>Read the pointer's view position and buttons, if it is inside the view,
    /// and take this frame's button edges.</summary>
    public void Read(ShellView view)
    {
        bool leftWas = LeftDown, rightWas = RightDown, middleWas = MiddleDown;
        var pointer = Mouse.current;
        if (pointer != null && view != null)
        {
            var p = view.ToShell(pointer.position.ReadValue());
            // Outside the view, the position and held buttons keep their last values, so a press
            // or release made there produces no edge until the pointer comes back.
            if (p.x >= 0 && p.x < 640 && p.y >= 0 && p.y < 480)
            {
                X = p.x;
                Y = p.y;
                LeftDown = pointer.leftButton.isPressed;
                RightDown = pointer.rightButton.isPressed;
                MiddleDown = pointer.middleButton.isPressed;
            }
        }
        LeftPressed = LeftDown && !leftWas;
        RightPressed = RightDown && !rightWas;
        MiddlePressed = MiddleDown && !middleWas;
        RightReleased = !RightDown && rightWas;
        DoubleClicked = false;
        // A second press within 0.2 seconds sets DoubleClicked without moving lastClickTime. Any
        // further press that is still within 0.2 seconds of the first press counts as a
        // double-click as well.
        if (LeftDown && !leftWas)
        {
            float now = Time.unscaledTime;
            if (now - lastClickTime <= 0.2f) DoubleClicked = true;
            else lastClickTime = now;
        }
    }

    /// <summary>A synthetic button press: 0 is left, 1 middle, 2 right. Any other
    /// button is ignored.</summary>
    public void PressButton(int button)
    {
        switch (button)
        {
            // These flags stay until the next Read, which recomputes them from the real buttons.
            case 0: LeftDown = LeftPressed = true; break;
            case 1: MiddleDown = MiddlePressed = true; break;
            case 2: RightDown = RightPressed = true; break;
        }
    }


    /// <summary>Move the pointer to a view position and take that position now.</summary>
    public void MoveCursorTo(ShellView view, int x, int y)
    {
        var mouse = Mouse.current;
        if (mouse == null || view == null) return;
        // X and Y are set here directly rather than waiting for the next Read to report the warped
        // position.
        mouse.WarpCursorPosition(view.ToScreen(x, y));
        X = x;
        Y = y;
    }

    /// <summary>Take the pointer's current buttons and drop all pending edges.</summary>
    public void Sync()
    {
        var mouse = Mouse.current;
        if (mouse == null) return;
        LeftDown = mouse.leftButton.isPressed;
        RightDown = mouse.rightButton.isPressed;
        MiddleDown = mouse.middleButton.isPressed;
        // Held state is taken from the device, but every edge is dropped, so no press or release
        // is reported for the button state found at this moment.
        LeftPressed = RightPressed = MiddlePressed = RightReleased = DoubleClicked = false;
    }
}
