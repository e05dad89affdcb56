// Plain stand-in of the Unity editor: the UnityEditor window and IMGUI types the QGMiniGame plug-in calls
// (EditorWindow, EditorGUILayout, EditorGUIUtility, EditorStyles, EditorUtility, EditorApplication,
// [InitializeOnLoad], [MenuItem]). Windows are drawn by EditorHost.DrawFrame as lines of text.
using System;
using System.Linq;
using UnityEngine;

namespace UnityEditor
{
    public class EditorWindow : ScriptableObject
    {
        public GUIContent titleContent = new GUIContent("");
        public Rect position = new Rect(100, 100, 600, 400);

        // One instance per window type; made (and OnEnable called) when there is none yet.
        public static T GetWindow<T>(string title) where T : EditorWindow
        {
            T window = EditorHost.windows.OfType<T>().FirstOrDefault();
            if (window == null)
            {
                window = CreateInstance<T>();
                window.titleContent = new GUIContent(title);
            }
            window.Show();
            return window;
        }

        public void Show()
        {
            if (!EditorHost.windows.Contains(this))
                EditorHost.windows.Add(this);
        }

        /// <summary>
        /// Same as Show here; Unity opens a floating utility window that stays in front.
        /// </summary>
        public void ShowUtility() { Show(); }

        /// <summary>
        /// Does nothing here; in Unity it gives the window keyboard focus and brings it to the
        /// front.
        /// </summary>
        public void Focus() { }

        public void Close()
        {
            EditorHost.windows.Remove(this);
            SendMessage("OnDestroy");
        }

        public void ShowNotification(GUIContent notification)
        {
            EditorHost.WriteLine("[Notification] " + notification.text);
        }
    }

    public static class EditorGUILayout
    {
        public static void LabelField(string label, params GUILayoutOption[] options) { Frame.Label(label); }
        public static void LabelField(string label, GUIStyle style, params GUILayoutOption[] options) { Frame.Label(label); }

        public static string TextField(string text, params GUILayoutOption[] options) { return Frame.Text("Field", null, text); }
        public static string TextField(string label, string text, params GUILayoutOption[] options) { return Frame.Text("Field", label, text); }
        public static string TextArea(string text, params GUILayoutOption[] options) { return Frame.Text("TextArea", null, text); }

        public static int IntField(string label, int value, params GUILayoutOption[] options)
        {
            return Frame.Field("Field", label, value, s => int.Parse(s.Trim()), v => v.ToString());
        }

        public static bool Toggle(string label, bool value, params GUILayoutOption[] options) { return Frame.Toggle("Toggle", label, value); }

        // The edit value is an option's text or its index.
        public static int Popup(string label, int selectedIndex, string[] displayedOptions, params GUILayoutOption[] options)
        {
            return Frame.Field("Popup", label, selectedIndex,
                s => Array.IndexOf(displayedOptions, s) >= 0 ? Array.IndexOf(displayedOptions, s) : int.Parse(s.Trim()),
                i => (i >= 0 && i < displayedOptions.Length ? displayedOptions[i] : i.ToString()) + " (" + string.Join("|", displayedOptions) + ")");
        }

        public static bool Foldout(bool foldout, string content) { return Frame.Toggle("Foldout", content, foldout); }

        /// <summary>
        /// Scrolling is not modelled: the position comes back unchanged.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space() { }
    }

    public static class EditorGUIUtility
    {
        /// <summary>
        /// A fixed width here; Unity returns the width of the window being drawn.
        /// </summary>
        public static float currentViewWidth => 600f;
    }

    public static class EditorStyles
    {
        public static GUIStyle boldLabel = "boldLabel";
        public static GUIStyle wordWrappedLabel = new GUIStyle { name = "wordWrappedLabel", wordWrap = true };
    }

    public static class EditorUtility
    {
        public static void DisplayProgressBar(string title, string info, float progress)
        {
            EditorHost.WriteLine("[ProgressBar] " + title + ": " + info + " " + (int)Math.Round(progress * 100) + "%");
        }

        public static void ClearProgressBar() { EditorHost.WriteLine("[ProgressBar] cleared"); }

        // Nobody is there to answer: the stand-in prints the dialog and takes the ok button.
        public static bool DisplayDialog(string title, string message, string ok, string cancel = "")
        {
            EditorHost.WriteLine("[Dialog] " + title + ": " + message + " [" + ok + "]");
            return true;
        }

        /// <summary>
        /// Only prints the path; Unity opens the system's file browser at it.
        /// </summary>
        public static void RevealInFinder(string path) { EditorHost.WriteLine("[RevealInFinder] " + path); }
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        // Called by EditorHost.Pump every 100 ms.
        public static CallbackFunction update;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MenuItemAttribute : Attribute
    {
        public string menuItem;
        public MenuItemAttribute(string itemName) { menuItem = itemName; }
    }
}
