using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// A fly camera for the viewers and a world without a cockpit: the right mouse button held turns
/// it, WASD moves it, Q and E lower and raise it, shift hurries it and the wheel sets its speed.
/// </summary>
public sealed class FreeCamera : MonoBehaviour
{
    private const float DegreesPerPixel = 0.2f;
    private const float Behind = 25f, Above = 10f;

    /// <summary>Metres a second.</summary>
    public float Speed = 20f;

    /// <summary>A panel's area in GUI coordinates (top left origin) where the mouse is left to the
    /// panel.</summary>
    public Rect IgnoreRect;

    private float yaw, pitch;

    /// <summary>At p_position, turned p_yaw degrees from north and pitched p_pitch degrees down.</summary>
    public void Place(Vector3 p_position, float p_yaw, float p_pitch)
    {
        yaw = p_yaw;
        pitch = Mathf.Clamp(p_pitch, -89f, 89f);
        transform.position = p_position;
        transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    /// <summary>Behind and above p_target looking at it, facing p_heading degrees.</summary>
    public void PlaceBehind(Vector3 p_target, float p_heading)
    {
        Vector3 forward = Quaternion.Euler(0f, p_heading, 0f) * Vector3.forward;
        Place(p_target - forward * Behind + Vector3.up * Above, p_heading, Mathf.Atan2(Above, Behind) * Mathf.Rad2Deg);
    }

    private void OnEnable()
    {
        // Something else may have turned the camera meanwhile (the cockpit): carry on from there.
        Vector3 euler = transform.rotation.eulerAngles;
        yaw = euler.y;
        pitch = Mathf.DeltaAngle(0f, euler.x);
    }

    private void Update()
    {
        Mouse mouse = Mouse.current;
        Keyboard keyboard = Keyboard.current;
        if (mouse != null)
        {
            Vector2 at = mouse.position.ReadValue();
            if (!IgnoreRect.Contains(new Vector2(at.x, Screen.height - at.y)))
            {
                float wheel = mouse.scroll.ReadValue().y;
                if (wheel != 0f)
                    Speed = Mathf.Clamp(Speed * (wheel > 0f ? 1.25f : 0.8f), 1f, 2000f);
                if (mouse.rightButton.isPressed)
                {
                    Vector2 delta = mouse.delta.ReadValue();
                    yaw += delta.x * DegreesPerPixel;
                    pitch = Mathf.Clamp(pitch - delta.y * DegreesPerPixel, -89f, 89f);
                }
            }
        }
        transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        if (keyboard == null)
            return;
        Vector3 move = Vector3.zero;
        if (keyboard[Key.W].isPressed) move += Vector3.forward;
        if (keyboard[Key.S].isPressed) move += Vector3.back;
        if (keyboard[Key.D].isPressed) move += Vector3.right;
        if (keyboard[Key.A].isPressed) move -= Vector3.right;
        if (keyboard[Key.E].isPressed) move += Vector3.up;
        if (keyboard[Key.Q].isPressed) move += Vector3.down;
        float speed = keyboard[Key.LeftShift].isPressed ? Speed * 4f : Speed;
        transform.position += transform.rotation * move * (speed * Time.unscaledDeltaTime);
    }
}
