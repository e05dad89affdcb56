// Plain stand-in of the Unity editor: UnityEngine.GUILayout (immediate-mode GUI). Nothing is drawn on a screen;
// each control writes one line of the frame's text, and the host can press a button or edit a field in a frame.
using System;
using UnityEditor;

namespace UnityEngine
{
    // The state of the frame being drawn (see EditorHost.DrawFrame).
    internal static class Frame
    {
        static string press, editLabel, editValue;
        static string lastLabel;
        static int pressSkip;
        internal static bool Pressed, Edited;

        internal static void Begin(string press, string editLabel, string editValue)
        {
            // "caption#n" presses the n-th button with that caption
            int hash = press == null ? -1 : press.LastIndexOf('#');
            pressSkip = 0;
            if (hash > 0 && int.TryParse(press.Substring(hash + 1), out int n))
            {
                press = press.Substring(0, hash);
                pressSkip = n - 1;
            }
            Frame.press = press;
            Frame.editLabel = editLabel;
            Frame.editValue = editValue;
            Pressed = Edited = false;
            lastLabel = null;
        }

        internal static void Label(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            EditorHost.WriteLine("Label: " + text.TrimEnd('\r', '\n').Replace("\n", "\n  "));
            lastLabel = text;
        }

        internal static bool Button(string caption)
        {
            EditorHost.WriteLine("Button: [" + caption + "]");
            if (press == null || Pressed || caption != press || pressSkip-- > 0)
                return false;
            Pressed = true;
            return true;
        }

        // A field is identified by its own label or, without one, by the last label drawn before it.
        internal static T Field<T>(string kind, string label, T value, Func<string, T> parse, Func<T, string> show)
        {
            string id = string.IsNullOrEmpty(label) ? lastLabel ?? "" : label;
            lastLabel = null;
            if (editLabel != null && !Edited && id == editLabel)
            {
                value = parse(editValue);
                Edited = true;
            }
            string shown = (show(value) ?? "").TrimEnd('\r', '\n').Replace("\n", "\n  ");
            EditorHost.WriteLine(kind + ": " + (id.Length > 0 ? id + " = " : "") + shown);
            return value;
        }

        internal static string Text(string kind, string label, string value)
        {
            return Field(kind, label, value, s => s, s => s);
        }

        internal static bool Toggle(string kind, string label, bool value)
        {
            return Field(kind, label, value, s => bool.Parse(s.Trim()), b => b ? "true" : "false");
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Returns true only when the host presses this caption in EditorHost.DrawFrame, not on a
        /// user click as in Unity.
        /// </summary>
        public static bool Button(string text, params GUILayoutOption[] options) { return Frame.Button(text); }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { return Frame.Button(content.text); }

        public static void Label(string text, params GUILayoutOption[] options) { Frame.Label(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Frame.Label(text); }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { Frame.Label(content.text); }
        public static void Label(Texture image, params GUILayoutOption[] options)
        {
            EditorHost.WriteLine(image == null ? "Texture: none" : "Texture: " + image.width + "x" + image.height);
        }

        public static string TextField(string text, params GUILayoutOption[] options) { return Frame.Text("Field", null, text); }

        /// <summary>
        /// Layout groups and flexible space do nothing here; in Unity they arrange the controls.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }

        /// <summary>
        /// Size options are all ignored: each returns a blank option, whereas in Unity they set the
        /// control's width or height.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption MinWidth(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption MaxWidth(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
    }
}
