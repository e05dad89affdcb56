// Plain stand-in of the Unity editor: the build settings and build pipeline the QGMiniGame plug-in calls
// (EditorUserBuildSettings, EditorBuildSettings, BuildPipeline, PlayerSettings, PluginImporter).
// No engine is rebuilt: a WebGL build is a blank placeholder with the file names of a real one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using UnityEngine;
using UnityEngine.Rendering;

namespace UnityEditor.Build
{
    public enum Il2CppCodeGeneration { OptimizeSpeed = 0, OptimizeSize = 1 }
}

namespace UnityEditor.Build.Reporting
{
    public enum BuildResult { Unknown = 0, Succeeded = 1, Failed = 2, Cancelled = 3 }

    public struct BuildSummary
    {
        public BuildResult result;
    }

    public class BuildReport
    {
        public BuildSummary summary;
    }
}

namespace UnityEditor
{
    public enum BuildTarget { StandaloneOSX = 2, StandaloneWindows = 5, iOS = 9, Android = 13, StandaloneWindows64 = 19, WebGL = 20, StandaloneLinux64 = 24 }

    public enum BuildTargetGroup { Unknown = 0, Standalone = 1, iOS = 4, Android = 7, WebGL = 13 }

    [Flags]
    public enum BuildOptions { None = 0, Development = 1 }

    public enum WebGLCompressionFormat { Brotli = 0, Gzip = 1, Disabled = 2 }

    public static class EditorUserBuildSettings
    {
        public static BuildTarget activeBuildTarget { get; private set; }
        public static Il2CppCodeGeneration il2CppCodeGeneration { get; set; }

        /// <summary>
        /// Only records the target and returns true, ignoring the group; Unity switches the
        /// editor's platform, reimports assets, and can return false when the switch fails.
        /// </summary>
        public static bool SwitchActiveBuildTarget(BuildTargetGroup targetGroup, BuildTarget target)
        {
            activeBuildTarget = target;
            return true;
        }

        internal static void Reset()
        {
            activeBuildTarget = BuildTarget.StandaloneOSX;
            il2CppCodeGeneration = Il2CppCodeGeneration.OptimizeSpeed;
        }

        static EditorUserBuildSettings() { Reset(); }
    }

    public class EditorBuildSettingsScene
    {
        public string path;
        public bool enabled;
    }

    public static class EditorBuildSettings
    {
        public static EditorBuildSettingsScene[] scenes = new EditorBuildSettingsScene[0];
    }

    public static class BuildPipeline
    {
        /// <summary>
        /// Builds WebGL only and ignores the scene list and the options. Any other target, or an
        /// empty path, gives an error log and a Failed result, whereas Unity builds every installed
        /// platform from the given scenes.
        /// </summary>
        public static BuildReport BuildPlayer(string[] levels, string locationPathName, BuildTarget target, BuildOptions options)
        {
            var report = new BuildReport();
            if (target != BuildTarget.WebGL || string.IsNullOrEmpty(locationPathName))
            {
                UnityEngine.Debug.LogError("Build failed: the Unity editor stand-in builds WebGL placeholders only");
                report.summary.result = BuildResult.Failed;
                return report;
            }
            string name = PlayerSettings.productName;
            string build = Path.Combine(locationPathName, "Build");
            Directory.CreateDirectory(build);
            File.WriteAllText(Path.Combine(locationPathName, "index.html"),
                "<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><title>" + name + "</title></head>\n<body>\n"
                + "<canvas id=\"unity-canvas\"></canvas>\n<script src=\"Build/" + name + ".loader.js\"></script>\n</body>\n</html>\n");
            File.WriteAllText(Path.Combine(build, name + ".loader.js"), "// blank placeholder loader (Unity editor stand-in)\n");
            File.WriteAllText(Path.Combine(build, name + ".framework.js"), "// blank placeholder framework (Unity editor stand-in)\n");
            // an empty UnityWebData1.0 file: signature, 0 byte, header length 20, no entries
            var data = new List<byte>(Encoding.ASCII.GetBytes("UnityWebData1.0\0"));
            data.AddRange(BitConverter.GetBytes(20u));
            File.WriteAllBytes(Path.Combine(build, name + ".data"), data.ToArray());
            // an empty WebAssembly module: magic and version 1
            File.WriteAllBytes(Path.Combine(build, name + ".wasm"), new byte[] { 0, 0x61, 0x73, 0x6d, 1, 0, 0, 0 });
            UnityEngine.Debug.Log("Build succeeded: WebGL placeholder build at " + locationPathName);
            report.summary.result = BuildResult.Succeeded;
            return report;
        }
    }

    public static class PlayerSettings
    {
        static string _productName;
        static Dictionary<BuildTarget, GraphicsDeviceType[]> graphicsAPIs;
        static Dictionary<BuildTarget, bool> useDefaultGraphicsAPIs;

        public static ColorSpace colorSpace { get; set; }

        // By default the name of the Unity project's folder (the working directory).
        public static string productName
        {
            get { return _productName ?? Path.GetFileName(Directory.GetCurrentDirectory().TrimEnd('/', '\\')); }
            set { _productName = value; }
        }

        public static void SetUseDefaultGraphicsAPIs(BuildTarget platform, bool automatic) { useDefaultGraphicsAPIs[platform] = automatic; }

        public static void SetGraphicsAPIs(BuildTarget platform, GraphicsDeviceType[] apis) { graphicsAPIs[platform] = (GraphicsDeviceType[])apis.Clone(); }

        public static GraphicsDeviceType[] GetGraphicsAPIs(BuildTarget platform)
        {
            return graphicsAPIs.TryGetValue(platform, out var apis) ? (GraphicsDeviceType[])apis.Clone() : new[] { GraphicsDeviceType.OpenGLES3 };
        }

        public static class WebGL
        {
            public static WebGLCompressionFormat compressionFormat { get; set; }
        }

        internal static void Reset()
        {
            _productName = null;
            colorSpace = ColorSpace.Gamma;
            graphicsAPIs = new Dictionary<BuildTarget, GraphicsDeviceType[]>();
            useDefaultGraphicsAPIs = new Dictionary<BuildTarget, bool>();
            WebGL.compressionFormat = WebGLCompressionFormat.Brotli;
        }

        static PlayerSettings() { Reset(); }
    }

    // The platforms a plug-in file is enabled for are kept, as in Unity, in "<file>.meta" beside it:
    // here a plain list of "<BuildTarget>: 1|0" lines. With nothing saved a plug-in is enabled everywhere.
    public class PluginImporter
    {
        public string assetPath { get; private set; }
        readonly Dictionary<BuildTarget, bool> compatible = new Dictionary<BuildTarget, bool>();

        // Paths are relative to the Unity project's root, the working directory; null where no file is.
        public static PluginImporter GetAtPath(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            var importer = new PluginImporter { assetPath = path };
            if (File.Exists(path + ".meta"))
            {
                foreach (string line in File.ReadAllLines(path + ".meta"))
                {
                    string[] kv = line.Split(':');
                    if (kv.Length == 2 && Enum.TryParse(kv[0].Trim(), out BuildTarget target) && (kv[1].Trim() == "1" || kv[1].Trim() == "0"))
                        importer.compatible[target] = kv[1].Trim() == "1";
                }
            }
            return importer;
        }

        public void SetCompatibleWithPlatform(BuildTarget platform, bool enable) { compatible[platform] = enable; }

        public bool GetCompatibleWithPlatform(BuildTarget platform)
        {
            return !compatible.TryGetValue(platform, out bool b) || b;
        }

        /// <summary>
        /// Only writes the platform list into the .meta file; Unity would also reimport the
        /// plug-in.
        /// </summary>
        public void SaveAndReimport()
        {
            var sb = new StringBuilder("# plug-in platforms, written by the Unity editor stand-in\n");
            foreach (var kv in compatible)
                sb.Append(kv.Key).Append(": ").Append(kv.Value ? "1" : "0").Append('\n');
            File.WriteAllText(assetPath + ".meta", sb.ToString());
        }
    }
}
