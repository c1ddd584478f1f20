// Stand-in for Unity's immediate-mode GUI (IMGUI), which can't be had here. Windows and groups
// move the local origin, Event.mousePosition is local to the current window or group, and what
// Box and Label draw during Repaint is recorded (screen rect and text) in Engine.Screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, ScrollWheel, Repaint, Layout, Used }

    public enum KeyCode { None = 0, Backspace = 8, Return = 13, Escape = 27, A = 97, KeypadEnter = 271 }

    public enum TextAnchor { UpperLeft, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public class Event
    {
        Vector2 _screen;

        public static Event current { get; set; }

        public EventType type { get; set; }

        /// <summary>Local to the current window or group; set in the same frame of reference.</summary>
        public Vector2 mousePosition
        {
            get => _screen - GUI.Origin;
            set => _screen = value + GUI.Origin;
        }

        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        public void Use() => type = EventType.Used;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState onNormal { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public Font font { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle button { get; } = new() { fontSize = 12 };
        public GUIStyle label { get; } = new() { fontSize = 12 };
        public GUIStyle box { get; } = new() { fontSize = 12 };
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new();

        public string text { get; set; } = "";
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static readonly Stack<Vector2> Origins = new();
        static int? _dragged;
        static int _windowId;
        static Rect _window;

        /// <summary>Screen position of the current window or group's top left corner.</summary>
        internal static Vector2 Origin { get; private set; }

        public static Color color { get; set; } = new(1f, 1f, 1f);
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new();

        internal static void Reset()
        {
            Origins.Clear();
            Origin = Vector2.zero;
            color = new Color(1f, 1f, 1f);
            enabled = true;
        }

        static void Draw(string kind, Rect r, string text)
        {
            if (Event.current?.type == EventType.Repaint)
                StandIn.Engine.Screen.Add((kind, new Rect(r.x + Origin.x, r.y + Origin.y, r.width, r.height), text ?? ""));
        }

        /// <summary>
        /// The style is ignored, unlike Unity; only kind, screen rect and text are recorded.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style = null) => Draw("Box", position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style = null) => Draw("Box", position, content.text);
        public static void Label(Rect position, string text, GUIStyle style = null) => Draw("Label", position, text);

        public static void BeginGroup(Rect position)
        {
            Origins.Push(Origin);
            Origin += position.position;
        }

        public static void EndGroup() => Origin = Origins.Pop();

        /// <summary>Draws the window and calls its function with the window's origin as the local origin; returns the rect after a drag.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            // Unity defers a window's function until windows are processed; here it runs at once,
            // inside this call.
            Draw("Window", clientRect, text);
            var (outer, outerId) = (_window, _windowId);
            (_window, _windowId) = (clientRect, id);
            BeginGroup(clientRect);
            try { func(id); }
            finally { EndGroup(); }
            var result = _window;
            (_window, _windowId) = (outer, outerId);
            return result;
        }

        /// <summary>
        /// Unity's modal window blocks input to the windows behind it; this one is a plain Window.
        /// </summary>
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);

        /// <summary>A press inside <paramref name="position"/> (window-local) grabs the window; drags then move it until release.</summary>
        public static void DragWindow(Rect position)
        {
            var e = Event.current;
            if (e.type == EventType.MouseDown && position.x <= e.mousePosition.x && e.mousePosition.x < position.x + position.width
                && position.y <= e.mousePosition.y && e.mousePosition.y < position.y + position.height)
            {
                _dragged = _windowId;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && _dragged == _windowId)
            {
                _window = new Rect(_window.x + e.delta.x, _window.y + e.delta.y, _window.width, _window.height);
                e.Use();
            }
            else if (e.type == EventType.MouseUp) _dragged = null;
        }
    }
}
