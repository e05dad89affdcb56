using System;
using System.IO;
using System.Reflection;
using QGMiniGameCore;
using UnityEditor;

namespace QGMiniGame.Tests
{
    /// <summary>
    /// A temporary copy of the sample Unity project (001_UnityProject/src/UnityProject_) as the working directory,
    /// with the plug-in loaded into the Unity stand-in's host as if the editor had just opened the project.
    /// </summary>
    public sealed class UnityProjectCopy : IDisposable
    {
        public readonly string Dir;
        public readonly StringWriter Out = new StringWriter();
        private readonly string oldDir = Environment.CurrentDirectory;

        public UnityProjectCopy()
        {
            // Each copy gets its own temp directory, so tests never share files.
            Dir = Path.Combine(Path.GetTempPath(), "qgtest_" + Guid.NewGuid().ToString("N"));
            CopyDir(Path.Combine(FindRepo(), "001_UnityProject", "src", "UnityProject_"), Dir);
            // The current directory is process-wide. Dispose puts oldDir back.
            Environment.CurrentDirectory = Dir;
            Reload();
        }

        public static string FindRepo()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // This walks up from the test binaries. If no ancestor holds 001_UnityProject, Parent
            // becomes null and the loop throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "001_UnityProject")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        /// <summary>Closes every window and clears the plug-in's static state, as Unity's domain reload does, then loads the plug-in.</summary>
        public void Reload()
        {
            EditorHost.Reset();
            // Out is set after Reset, and from here on it collects everything the host writes.
            EditorHost.Out = Out;
            var flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
            // These static fields are cleared the way a domain reload would clear them.
            // lastUpdateName goes back to "" and not null.
            typeof(QGWindowHepler).GetField("qgConfig", flags).SetValue(null, null);
            typeof(QGWindowHepler).GetField("instance", flags).SetValue(null, null);
            typeof(QGWindowHepler).GetField("lastUpdateName", flags).SetValue(null, "");
            QGSettingsHelperInterface.helper = new QGSettingsHelper();
            QGSDKEditorWindow.sdkConfig = new SdkConfig();
            EditorHost.Load(typeof(QGWindowHepler).Assembly);
        }

        public string EditorPath(string name)
        {
            return Path.Combine(Dir, "Assets", "VIVO-GAME-SDK", "Editor", name);
        }

        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from))
                CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        public void Dispose()
        {
            EditorHost.Reset();
            Environment.CurrentDirectory = oldDir;
            // A failed delete is ignored and leaves the temp directory behind.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
