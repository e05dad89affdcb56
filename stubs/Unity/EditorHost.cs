// Plain stand-in of the Unity editor: the editor's own part (not a Unity API). It loads a plug-in assembly,
// runs its [InitializeOnLoad] classes and [MenuItem] methods, draws the open windows as text, presses
// buttons and edits fields in a frame, and pumps EditorApplication.update. Used by UnityHost.exe and by tests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using UnityEngine;

namespace UnityEditor
{
    public static class EditorHost
    {
        static readonly object gate = new object();
        static StringBuilder frameText;
        static readonly Dictionary<string, MethodInfo> menuItems = new Dictionary<string, MethodInfo>();
        static readonly List<Assembly> plugins = new List<Assembly>();
        internal static readonly List<EditorWindow> windows = new List<EditorWindow>();

        // Where every line goes.
        public static TextWriter Out { get; set; } = Console.Out;

        public static IReadOnlyList<EditorWindow> Windows => windows.ToArray();

        internal static void WriteLine(string line)
        {
            lock (gate)
            {
                Out.WriteLine(line);
                Out.Flush();
                frameText?.AppendLine(line);
            }
        }

        // Registers the plug-in's [MenuItem] methods and runs its [InitializeOnLoad] static constructors.
        public static void Load(Assembly plugin)
        {
            if (!plugins.Contains(plugin))
                plugins.Add(plugin);
            foreach (Type type in plugin.GetTypes())
            {
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    foreach (MenuItemAttribute item in m.GetCustomAttributes<MenuItemAttribute>())
                        menuItems[item.menuItem] = m;
            }
            foreach (Type type in plugin.GetTypes())
                if (type.IsDefined(typeof(InitializeOnLoadAttribute), false))
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        public static void ExecuteMenuItem(string menuPath)
        {
            if (!menuItems.TryGetValue(menuPath, out MethodInfo m))
                throw new ArgumentException("No menu item: " + menuPath);
            Invoke(m);
        }

        // A static method without parameters, by its class's full or namespace-less name: "Class.Method".
        public static void ExecuteMethod(string classDotMethod)
        {
            int dot = classDotMethod.LastIndexOf('.');
            string className = dot > 0 ? classDotMethod.Substring(0, dot) : "";
            string methodName = classDotMethod.Substring(dot + 1);
            MethodInfo m = plugins.SelectMany(a => a.GetTypes())
                .Where(t => t.FullName == className || t.Name == className)
                .Select(t => t.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null))
                .FirstOrDefault(x => x != null);
            if (m == null)
                throw new ArgumentException("No static method: " + classDotMethod);
            Invoke(m);
        }

        static void Invoke(MethodInfo m)
        {
            try
            {
                m.Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        // Draws every open window once. In this frame the first button captioned `press` (the n-th for "caption#n")
        // returns true, and the first field identified by `editLabel` (its own label, or the last label drawn before
        // it) returns `editValue` converted to the field's type. Returns the frame's lines (also written to Out).
        public static string DrawFrame(string press = null, string editLabel = null, string editValue = null)
        {
            var text = new StringBuilder();
            lock (gate)
                frameText = text;
            try
            {
                Frame.Begin(press, editLabel, editValue);
                foreach (EditorWindow w in windows.ToArray())
                {
                    if (!windows.Contains(w))
                        continue;
                    WriteLine("== " + (w.titleContent?.text ?? w.GetType().Name) + " ==");
                    try
                    {
                        w.SendMessage("OnGUI");
                    }
                    catch (TargetInvocationException e) when (e.InnerException is ExitGUIException)
                    {
                    }
                    catch (TargetInvocationException e)
                    {
                        WriteLine("[Exception] " + e.InnerException);
                    }
                }
                if (press != null && !Frame.Pressed)
                    WriteLine("[Host] no button [" + press + "] in this frame");
                if (editLabel != null && !Frame.Edited)
                    WriteLine("[Host] no field " + editLabel + " in this frame");
            }
            finally
            {
                Frame.Begin(null, null, null);
                lock (gate)
                    frameText = null;
            }
            return text.ToString();
        }

        // Calls EditorApplication.update now and every 100 ms until `seconds` have passed.
        public static void Pump(double seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                EditorApplication.CallbackFunction update = EditorApplication.update;
                if (update != null)
                {
                    foreach (EditorApplication.CallbackFunction f in update.GetInvocationList())
                    {
                        try
                        {
                            f();
                        }
                        catch (Exception e)
                        {
                            WriteLine("[Exception] " + e);
                        }
                    }
                }
                if (watch.Elapsed.TotalSeconds >= seconds)
                    break;
                Thread.Sleep(100);
            }
        }

        // Closes every window and puts the editor's settings back to their defaults (for tests).
        public static void Reset()
        {
            foreach (EditorWindow w in windows.ToArray())
            {
                try
                {
                    w.Close();
                }
                catch (TargetInvocationException e)
                {
                    WriteLine("[Exception] " + e.InnerException);
                }
            }
            windows.Clear();
            Frame.Begin(null, null, null);
            PlayerSettings.Reset();
            EditorUserBuildSettings.Reset();
            EditorBuildSettings.scenes = new EditorBuildSettingsScene[0];
        }
    }
}
