// Stand-in for the Unity engine: only the members that the plug-in and the start call. GUI.Label is
// the renderer's stand-in: it records each label drawn instead of putting it on a screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>The engine frees the object's native side; nothing here has one.</summary>
        public static void Destroy(Object obj) { }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform
    {
        public Vector3 position;
    }

    public class GameObject : Object
    {
        public readonly string name;
        public readonly Transform transform = new Transform();
        private readonly List<Component> Components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        /// <summary>Creates the component, attaches it and calls its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            // Unity also calls OnEnable at once and Start before the next frame; this stub calls
            // only Awake.
            Call(component, "Awake");
            return component;
        }

        /// <summary>Calls the named method on each attached component that has it.</summary>
        public void SendMessage(string methodName)
        {
            // When no component has the method, Unity's default options log an error; this stub
            // does nothing.
            foreach (Component component in Components.ToArray()) Call(component, methodName);
        }

        private static void Call(Component component, string methodName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = component.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(methodName, flags | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(component, null); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                return;
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public static class Mathf
    {
        /// <summary>NaN passes through unchanged, as in the engine.</summary>
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    /// <summary>The start advances both each frame.</summary>
    public static class Time
    {
        /// <summary>
        /// Both are read-only in Unity and set by the engine; here they are plain settable values.
        /// </summary>
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public static class ColorUtility
    {
        /// <summary>Parses #RGB, #RRGGBB, #RGBA and #RRGGBBAA; refuses anything else.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Unity also accepts colour names without '#', such as red; this stub refuses every
            // string that does not start with '#'.
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            string hex = htmlString.Substring(1);
            int digits = hex.Length == 3 || hex.Length == 4 ? 1 : hex.Length == 6 || hex.Length == 8 ? 2 : 0;
            if (digits == 0) return false;
            float[] channels = { 1f, 1f, 1f, 1f };
            for (int i = 0; i < hex.Length / digits; i++)
            {
                string part = hex.Substring(i * digits, digits);
                if (!int.TryParse(part, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int value)) return false;
                channels[i] = (digits == 1 ? value * 17 : value) / 255f;
            }
            color = new Color(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { MiddleCenter = 4 }

    public class Font : Object
    {
        public readonly string name;

        private Font(string name) { this.name = name; }

        /// <summary>
        /// Unity creates the font at the given size; here the size is ignored and any name yields a
        /// font.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public Font font;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            font = other.font;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
    }

    public static class GUI
    {
        /// <summary>One label as the renderer would draw it.</summary>
        public readonly struct DrawnLabel
        {
            public readonly string text;
            public readonly Rect rect;
            public readonly Color color;
            public readonly GUIStyle style;

            public DrawnLabel(string text, Rect rect, Color color, GUIStyle style)
            {
                this.text = text; this.rect = rect; this.color = color; this.style = style;
            }
        }

        /// <summary>Every label drawn, in order; readers clear it when they have read it.</summary>
        public static readonly List<DrawnLabel> Drawn = new List<DrawnLabel>();

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>
        /// Unity throws when GUI functions are called outside OnGUI; here a label is recorded from
        /// anywhere.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(new DrawnLabel(text, position, color, style));
    }
}
