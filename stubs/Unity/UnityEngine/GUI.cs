// Stand-in for Unity: IMGUI. Nothing is drawn and no control is ever clicked: each control gives
// back the value it was handed. Event.current is a repaint unless the player sets another event.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;

        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
        }

        public static GUIStyle none { get; } = new GUIStyle { name = "none" };

        public string name { get; set; } = "";
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public float lineHeight => fontSize > 0 ? fontSize * 1.2f : 16f;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        public Vector2 CalcSize(GUIContent content) => new Vector2((content?.text?.Length ?? 0) * lineHeight * 0.5f, lineHeight);

        private static GUIStyleState Copy(GUIStyleState p_state) => new GUIStyleState { textColor = p_state.textColor, background = p_state.background };
    }

    public class GUIContent
    {
        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public GUIContent(string text, Texture image)
        {
            this.text = text;
            this.image = image;
        }

        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter };
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string p_kind, float p_value)
        {
            kind = p_kind;
            value = p_value;
        }

        internal string kind { get; }
        internal float value { get; }
    }

    public class TextEditor
    {
        public string text { get; set; } = "";
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }

        public void MoveTextEnd()
        {
            cursorIndex = selectIndex = text?.Length ?? 0;
        }
    }

    public static class GUIUtility
    {
        private static readonly Dictionary<(Type, int), object> s_states = new Dictionary<(Type, int), object>();

        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }

        public static object GetStateObject(Type t, int controlID)
        {
            if (!s_states.TryGetValue((t, controlID), out object state))
                s_states[(t, controlID)] = state = Activator.CreateInstance(t);
            return state;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_skin;
        private static string s_focused = "";

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get => s_skin != null ? s_skin : s_skin = ScriptableObject.CreateInstance<GUISkin>();
            set => s_skin = value;
        }

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static bool Button(Rect position, string text) => false;
        public static bool Toggle(Rect position, bool value, string text) => value;
        public static string TextField(Rect position, string text) => text;
        public static string TextField(Rect position, string text, GUIStyle style) => text;
        public static string TextArea(Rect position, string text) => text;
        public static string TextArea(Rect position, string text, GUIStyle style) => text;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => clientRect;

        public static void SetNextControlName(string name)
        {
        }
        public static string GetNameOfFocusedControl() => s_focused;
        public static void FocusControl(string name) => s_focused = name ?? "";
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("minWidth", minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("maxWidth", maxWidth);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => value;
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => selected;
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => selected;
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => screenRect;
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
        public static Rect GetLastRect() => new Rect(0f, 0f, 1f, 1f);
    }
}
