// Stand-in for the Unity engine: the MonoBehaviour messages, key input and the IMGUI calls that the
// plug-in makes. Controls are not rendered: each one drawn in a frame is recorded as a line of text,
// and the host's pending input (keys, click, typing, drag, double-click) acts on them as a player would.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        /// <summary>Calls the named method on this object, private ones too, as the engine does.</summary>
        public void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) throw new MissingMethodException(GetType().Name, methodName);
            method.Invoke(this, null);
        }
    }

    public enum KeyCode
    {
        Backslash = 92,
        F9 = 290,
        F10 = 291,
    }

    /// <summary>Not an engine type: what the host hands the engine for the next frame, and what was drawn in the last one.</summary>
    public static class HostFrame
    {
        public static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();
        public static string Click;
        public static string Text;
        public static Vector2? Drag;
        public static bool DoubleClick;
        public static readonly List<string> Drawn = new List<string>();

        /// <summary>Pending input lasts one frame.</summary>
        public static void EndFrame()
        {
            Time.realtimeSinceStartup += 1f / 60f;
            Keys.Clear();
            Click = null;
            Text = null;
            Drag = null;
            DoubleClick = false;
        }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            return HostFrame.Keys.Contains(key);
        }
    }

    /// <summary>The host's frames run at 60 a second of engine time.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public enum EventType
    {
        MouseDown = 0,
        Repaint = 7,
    }

    public class Event
    {
        public EventType type;
        public int clickCount;
        /// <summary>Inside a window function, relative to the window's top left corner.</summary>
        public Vector2 mousePosition;

        /// <summary>A host double-click lands on the title bar of the window drawn in that frame.</summary>
        public static Event current => HostFrame.DoubleClick
            ? new Event { type = EventType.MouseDown, clickCount = 2, mousePosition = new Vector2(10f, 8f) }
            : new Event { type = EventType.Repaint };
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static bool _dragArea;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            int titleLine = HostFrame.Drawn.Count;
            HostFrame.Drawn.Add(text);
            _dragArea = false;
            func(id);
            if (_dragArea && HostFrame.Drag.HasValue)
            {
                clientRect.x += HostFrame.Drag.Value.x;
                clientRect.y += HostFrame.Drag.Value.y;
                HostFrame.Drag = null;
            }
            HostFrame.Drawn[titleLine] = $"== {text} == at ({clientRect.x:0}, {clientRect.y:0})";
            return clientRect;
        }

        public static void DragWindow(Rect position)
        {
            _dragArea = true;
        }

        internal static void Record(string line)
        {
            if (GUILayout.Row != null)
            {
                if (GUILayout.Row.Length > 0) GUILayout.Row.Append("   ");
                GUILayout.Row.Append(line);
            }
            else HostFrame.Drawn.Add(line);
        }

        /// <summary>The host's pending click acts once, on the first control whose text starts with it.</summary>
        internal static bool TakeClick(string text)
        {
            if (HostFrame.Click == null || !text.StartsWith(HostFrame.Click, StringComparison.Ordinal)) return false;
            HostFrame.Click = null;
            return true;
        }
    }

    public static class GUILayout
    {
        internal static StringBuilder Row;

        public static void Label(string text)
        {
            GUI.Record(text);
        }

        public static bool Button(string text)
        {
            GUI.Record("[" + text + "]");
            return GUI.TakeClick(text);
        }

        public static bool Toggle(bool value, string text)
        {
            if (GUI.TakeClick(text)) value = !value;
            GUI.Record((value ? "(x) " : "( ) ") + text);
            return value;
        }

        public static int Toolbar(int selected, string[] texts)
        {
            for (int i = 0; i < texts.Length; i++)
                if (GUI.TakeClick(texts[i])) selected = i;
            for (int i = 0; i < texts.Length; i++)
                GUI.Record((i == selected ? "<" : " ") + texts[i] + (i == selected ? ">" : " "));
            return selected;
        }

        public static string TextField(string text)
        {
            if (HostFrame.Text != null)
            {
                text = HostFrame.Text;
                HostFrame.Text = null;
            }
            GUI.Record("{" + text + "}");
            return text;
        }

        public static void BeginHorizontal()
        {
            Row = new StringBuilder();
        }

        public static void EndHorizontal()
        {
            string line = Row.ToString();
            Row = null;
            HostFrame.Drawn.Add(line);
        }
    }
}
