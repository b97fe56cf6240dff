// Stand-in for Unity: IMGUI's automatic layout, only so far that a mouse press lands on the control
// under it. Nothing is drawn. Each control is a row 20 pixels high (or its Height option) with 2
// between rows, as wide as its group (or its Width option); areas, windows and scroll views stack
// their rows downward from their own top left, a scroll view shifted by its scroll position and
// catching presses only inside itself; a horizontal group splits its row across, the controls with
// no Width sharing what the others leave, counted as the group had them the frame before.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(bool p_width, float p_value)
        {
            m_width = p_width;
            m_value = p_value;
        }

        internal readonly bool m_width;
        internal readonly float m_value;
    }

    public static class GUILayout
    {
        private const float Line = 20f, Spacing = 2f;

        // Where a group's controls go, in its own coordinates (origin: its screen position).
        private sealed class Group
        {
            public Vector2 origin;
            public Rect clip;
            public float width, height;
            public bool across;
            // The next control's y, or x in a horizontal group.
            public float next;
            // A horizontal group: its top, its tallest control, its index in the frame, its
            // fixed widths and controls so far.
            public float top, tallest;
            public int row, count, shares;
            public float fixedWidth;
        }

        private static readonly Stack<Group> s_groups = new Stack<Group>();
        // The frame before's horizontal groups, in order.
        private static readonly List<(float Fixed, int Shares, int Count)> s_rows = new List<(float, int, int)>();
        private static int s_row;

        static GUILayout() => NextFrame();

        // Before the frame's OnGUI: the screen is the group outside any area.
        internal static void NextFrame()
        {
            s_groups.Clear();
            s_groups.Push(new Group { clip = new Rect(0f, 0f, Screen.width, Screen.height), width = Screen.width, height = Screen.height });
            s_row = 0;
        }

        private static Group Top => s_groups.Peek();

        // The next control's rect in the group's coordinates.
        internal static Rect Place(GUILayoutOption[] p_options, float p_height = Line)
        {
            float width = -1f;
            foreach (GUILayoutOption option in p_options)
                if (option.m_width)
                    width = option.m_value;
                else
                    p_height = option.m_value;
            Group group = Top;
            if (!group.across)
            {
                var rect = new Rect(0f, group.next, width >= 0f ? width : group.width, p_height);
                group.next += p_height + Spacing;
                return rect;
            }
            float share = group.width - group.next;
            if (group.row < s_rows.Count)
            {
                (float fixedWidth, int shares, int count) = s_rows[group.row];
                share = (group.width - fixedWidth - Spacing * (count - 1)) / Math.Max(1, shares);
            }
            var cell = new Rect(group.next, group.top, width >= 0f ? width : share, p_height);
            group.next += cell.width + Spacing;
            group.tallest = Math.Max(group.tallest, p_height);
            group.count++;
            if (width >= 0f)
                group.fixedWidth += width;
            else
                group.shares++;
            return cell;
        }

        // Whether this frame's mouse press is on p_rect; the press is then used.
        private static bool Pressed(Rect p_rect)
        {
            Event e = Event.current;
            Group group = Top;
            if (e.type != EventType.MouseDown || !group.clip.Contains(e.mousePosition) || !p_rect.Contains(e.mousePosition - group.origin))
                return false;
            e.Use();
            return true;
        }

        private static void Push(Rect p_screen)
        {
            Group outer = Top;
            Rect clip = Rect.MinMaxRect(Math.Max(outer.clip.xMin, p_screen.xMin), Math.Max(outer.clip.yMin, p_screen.yMin),
                Math.Min(outer.clip.xMax, p_screen.xMax), Math.Min(outer.clip.yMax, p_screen.yMax));
            s_groups.Push(new Group { origin = new Vector2(p_screen.x, p_screen.y), clip = clip, width = p_screen.width, height = p_screen.height });
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(true, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(false, height);

        public static void Label(string text, params GUILayoutOption[] options) => Place(options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Place(options);
        public static bool Button(string text, params GUILayoutOption[] options) => Pressed(Place(options));
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Pressed(Place(options)) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, text, options);

        // A press on the slider puts its value where it landed.
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            Rect rect = Place(options);
            float x = Event.current.mousePosition.x - Top.origin.x;
            return Pressed(rect) ? Mathf.Lerp(leftValue, rightValue, (x - rect.x) / rect.width) : value;
        }

        public static void BeginArea(Rect screenRect, GUIStyle style) => Push(new Rect(Top.origin.x + screenRect.x, Top.origin.y + screenRect.y, screenRect.width, screenRect.height));
        public static void EndArea() => s_groups.Pop();

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            Group outer = Top;
            s_groups.Push(new Group { origin = outer.origin, clip = outer.clip, width = outer.width, across = true, top = outer.next, row = s_row++ });
        }

        public static void EndHorizontal()
        {
            Group row = s_groups.Pop();
            while (s_rows.Count <= row.row)
                s_rows.Add((0f, 0, 0));
            s_rows[row.row] = (row.fixedWidth, row.shares, row.count);
            Top.next += row.tallest + Spacing;
        }

        // With no Height the view takes the rest of its group.
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Group outer = Top;
            Rect view = Place(options, Math.Max(0f, outer.height - outer.next));
            Push(new Rect(outer.origin.x + view.x, outer.origin.y + view.y, view.width, view.height));
            Top.origin -= scrollPosition;
            return scrollPosition;
        }

        public static void EndScrollView() => s_groups.Pop();

        // The window's rows start below its title.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Push(screenRect);
            Top.next = Line;
            func(id);
            s_groups.Pop();
            return screenRect;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => GUILayout.Place(new[] { GUILayout.Width(width) }, height);
    }
}
