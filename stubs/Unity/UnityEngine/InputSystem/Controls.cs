// Stand-in for Unity: the Input System's controls (UnityEngine.InputSystem.Controls). Each holds the
// state set since the last frame (m_raw) and the state of this frame and the last (m_value, m_last).
namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_raw;
        internal float m_value;
        internal float m_last;

        internal AxisControl(string p_name, InputControl p_parent, string p_displayName = null)
            : base(p_name, "Axis", p_parent, p_displayName)
        {
        }

        /// <summary>
        /// Here the value is returned as set, unlike Unity's AxisControl, which can clamp,
        /// normalize, scale or invert it first.
        /// </summary>
        public override float ReadValue() => m_value;

        public override float EvaluateMagnitude() => System.Math.Abs(m_value);

        internal override void Latch()
        {
            m_last = m_value;
            m_value = m_raw;
        }
    }

    public class ButtonControl : AxisControl
    {
        public const float DefaultPressPoint = 0.5f;

        internal ButtonControl(string p_name, InputControl p_parent, string p_displayName = null)
            : base(p_name, p_parent, p_displayName)
        {
        }

        public bool isPressed => m_value >= DefaultPressPoint;
        public bool wasPressedThisFrame => m_value >= DefaultPressPoint && m_last < DefaultPressPoint;
        public bool wasReleasedThisFrame => m_value < DefaultPressPoint && m_last >= DefaultPressPoint;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string p_name, InputControl p_parent, Key p_key, string p_displayName)
            : base(p_name, p_parent, p_displayName)
        {
            keyCode = p_key;
        }

        public Key keyCode { get; }
    }

    public class AnyKeyControl : ButtonControl
    {
        internal AnyKeyControl(string p_name, InputControl p_parent) : base(p_name, p_parent, "Any Key")
        {
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(string p_name, InputControl p_parent, string p_displayName = null)
            : base(p_name, "Vector2", p_parent, p_displayName)
        {
            x = new AxisControl("x", this, "X");
            y = new AxisControl("y", this, "Y");
        }

        public AxisControl x { get; }
        public AxisControl y { get; }

        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());

        public override float EvaluateMagnitude() => ReadValue().magnitude;
    }

    public class DeltaControl : Vector2Control
    {
        internal DeltaControl(string p_name, InputControl p_parent, string p_displayName = null)
            : base(p_name, p_parent, p_displayName)
        {
        }
    }

    public class StickControl : Vector2Control
    {
        internal StickControl(string p_name, InputControl p_parent, string p_displayName = null)
            : base(p_name, p_parent, p_displayName)
        {
        }
    }

    public class DpadControl : Vector2Control
    {
        internal DpadControl(string p_name, InputControl p_parent, string p_displayName = null)
            : base(p_name, p_parent, p_displayName)
        {
            // Here these buttons are apart from the x and y axes that the value is read from,
            // unlike Unity, where the dpad's value comes from these buttons.
            up = new ButtonControl("up", this, "Up");
            down = new ButtonControl("down", this, "Down");
            left = new ButtonControl("left", this, "Left");
            right = new ButtonControl("right", this, "Right");
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }
}
