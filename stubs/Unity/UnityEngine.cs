// Plain stand-in of the Unity editor: the UnityEngine runtime types the QGMiniGame plug-in calls
// (Debug, Application, SystemInfo, Screen, Color32, Vector2, Rect, Object, Texture2D, ScriptableObject, GUIContent,
// GUIStyle, GUIUtility, ColorSpace, Rendering.GraphicsDeviceType). No engine is behind them.
using System;
using System.IO;
using System.Reflection;
using UnityEditor;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { EditorHost.WriteLine("[Log] " + message); }
        public static void LogWarning(object message) { EditorHost.WriteLine("[Warning] " + message); }
        public static void LogError(object message) { EditorHost.WriteLine("[Error] " + message); }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxEditor = 16, WebGLPlayer = 17 }

    public static class Application
    {
        // The stand-in reports itself as the macOS editor: the plug-in knows the Windows and macOS editors only.
        public static RuntimePlatform platform => RuntimePlatform.OSXEditor;
        /// <summary>
        /// Built from the current directory, while Unity gives the open project's Assets folder.
        /// </summary>
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets").Replace('\\', '/');
    }

    public static class SystemInfo
    {
        public static string operatingSystem => "Mac OS X (Unity editor stand-in on " + Environment.OSVersion + ")";
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed size here; Unity reports the actual screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Object
    {
        // Unity frees the object's native memory at once; the stand-in holds none.
        public static void DestroyImmediate(Object obj) { }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    // Pixels are kept as given: rows of `width`, `width * height` of them.
    public class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != width * height)
                throw new ArgumentException("SetPixels32: need " + width * height + " pixels");
            pixels = (Color32[])colors.Clone();
        }

        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }

        /// <summary>
        /// Does nothing; in Unity it uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class ScriptableObject
    {
        // Unity calls the private message methods (OnEnable, OnGUI, OnDestroy) by name.
        internal bool SendMessage(string name)
        {
            for (Type t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return true;
                }
            }
            return false;
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T obj = (T)Activator.CreateInstance(typeof(T), true);
            // Only OnEnable is sent; Unity calls Awake before it.
            obj.SendMessage("OnEnable");
            return obj;
        }
    }

    public class GUIContent
    {
        public string text;
        public string tooltip;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public class GUIStyle
    {
        public string name;
        public bool wordWrap;
        public GUIStyle() { }
        public static implicit operator GUIStyle(string name) { return new GUIStyle { name = name }; }
    }

    public sealed class GUILayoutOption { }

    public sealed class ExitGUIException : Exception { }

    public static class GUIUtility
    {
        // As in Unity: leaves the current OnGUI; the host catches the exception.
        public static void ExitGUI() { throw new ExitGUIException(); }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLES2 = 8, OpenGLES3 = 11 }
}
