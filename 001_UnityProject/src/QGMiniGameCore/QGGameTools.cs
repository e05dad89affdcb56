/*
 * Turns a Unity WebGL build into a vivo mini-game project, with the settings kept in a JSON file
 * under Assets. The steps pass their results through the file system. BuildWebGL writes into
 * GetWebGlPath. CreateEnvConfig scans that build's Build folder and adds env-config.json beside
 * it. ConvetWebGl rebuilds webgl_vivo from the template and copies the whole build into its src.
 * ConvetSplit then moves the data and wasm files and edits the manifest that ConvetWebGl wrote.
 * CheckConfigByManifestChanged goes the other way, copying values from that manifest into the
 * config.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections.Generic;
using LitJson;
using UnityEngine.Rendering;
using UnityEditor;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;

namespace QGMiniGameCore
{
    /// <summary>
    /// 转换小游戏的工具方法：配置读写、WebGL 构建、转换为 vivo 小游戏工程 (webgl_vivo)
    /// </summary>
    public class QGGameTools
    {
        public static string DS = Path.DirectorySeparatorChar.ToString();

        static string editorConfigPath = "Assets/VIVO-GAME-SDK/Editor/QGGameConfig.json";
        // vivo 小游戏工程模板：src/manifest.json、src/game.js、engine/unity-namespace.js
        static string templatePath = "Assets/VIVO-GAME-SDK/Editor/template";
        // WebGL 构建目录中的 env 配置，game.js 读取
        static string envConfigName = "env-config.json";
        // 首包资源加载方式为 vivo 分包时的分包名
        static string subPkgName = "wasmcode";
        // 首包资源加载方式为 CDN 时，需上传到 wasmUrl 的 data、wasm 文件压缩包
        static string cdnZipName = "webgl_cdn.zip";

        /// <summary>
        /// Never returns null. A missing file, a read or parse error (only logged as a warning) or
        /// JSON that maps to null all yield a new QGGameConfig with its defaults.
        /// </summary>
        public static QGGameConfig GetEditorConfig()
        {
            QGGameConfig config = null;
            if (File.Exists(editorConfigPath))
            {
                try
                {
                    config = JsonMapper.ToObject<QGGameConfig>(File.ReadAllText(editorConfigPath));
                }
                catch (Exception ex)
                {
                    QGLog.LogWarning("GetEditorConfig: " + ex.Message);
                }
            }
            return config ?? new QGGameConfig();
        }

        public static void SaveEditorConfigLocal(QGGameConfig config)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(editorConfigPath));
            File.WriteAllText(editorConfigPath, JsonMapper.ToJson(config));
        }

        /// <summary>
        /// 导出工程的 manifest.json 可能被用户修改过，以它为准更新配置
        /// </summary>
        public static void CheckConfigByManifestChanged(QGGameConfig config)
        {
            string manifestPath = GetManifestPath(config);
            if (!File.Exists(manifestPath))
            {
                return;
            }
            // A key missing from the file leaves the VivoManifest field at null or 0, and that
            // value is still copied over the config; for example, a manifest without versionCode
            // sets versionCode to 0.
            VivoManifest manifest = JsonMapper.ToObject<VivoManifest>(File.ReadAllText(manifestPath));
            config.envConfig.package = manifest.package;
            config.envConfig.name = manifest.name;
            config.envConfig.versionName = manifest.versionName;
            config.envConfig.versionCode = manifest.versionCode;
            config.envConfig.minPlatformVersion = manifest.minPlatformVersion;
            config.envConfig.orientation = manifest.deviceOrientation;
            // 转换时本地图标已复制为 src 下的 "/<文件名>"，此时保留配置中的本地路径
            if (manifest.icon != "/" + Path.GetFileName(config.envConfig.icon))
            {
                // Example: icon Assets/Art/logo.png was written as "/logo.png", which matches, so
                // the local path stays and the next conversion copies the file again; any other
                // value, such as a URL, replaces it.
                config.envConfig.icon = manifest.icon;
            }
        }

        public static void SetPlayer(bool useWebgl2)
        {
            // Automatic API selection is switched off so that WebGL builds with exactly one API:
            // OpenGLES3 (WebGL 2) when useWebgl2 is set, otherwise OpenGLES2 (WebGL 1).
            PlayerSettings.SetUseDefaultGraphicsAPIs(BuildTarget.WebGL, false);
            PlayerSettings.SetGraphicsAPIs(BuildTarget.WebGL, new GraphicsDeviceType[] { useWebgl2 ? GraphicsDeviceType.OpenGLES3 : GraphicsDeviceType.OpenGLES2 });
        }

        public static void DelectDir(string path)
        {
            // The folder itself is kept and only its contents are removed; a missing path is
            // ignored.
            if (!Directory.Exists(path))
            {
                return;
            }
            foreach (string dir in Directory.GetDirectories(path))
            {
                Directory.Delete(dir, true);
            }
            foreach (string file in Directory.GetFiles(path))
            {
                File.Delete(file);
            }
        }

        public static bool BuildWebGL(string path, QGGameConfig config)
        {
            // Both settings are stored in the project's settings and stay changed after the build.
            // Only scenes ticked in Build Settings are built, and any result other than Succeeded,
            // including a cancel, returns false.
            EditorUserBuildSettings.il2CppCodeGeneration = config.useCodeSize ? Il2CppCodeGeneration.OptimizeSize : Il2CppCodeGeneration.OptimizeSpeed;
            // With Brotli, Unity adds .br to the data, wasm and framework files (for example
            // webgl.data.br). The Contains checks in CreateEnvConfig and ConvetSplit still match
            // these names.
            PlayerSettings.WebGL.compressionFormat = config.useBrotli ? WebGLCompressionFormat.Brotli : WebGLCompressionFormat.Disabled;
            string[] scenes = EditorBuildSettings.scenes.Where(scene => scene.enabled).Select(scene => scene.path).ToArray();
            BuildReport report = BuildPipeline.BuildPlayer(scenes, path, BuildTarget.WebGL, BuildOptions.None);
            return report.summary.result == BuildResult.Succeeded;
        }

        /// <summary>
        /// 在 WebGL 构建目录写入 env 配置：envConfig、首包资源加载方式和 Build 目录中的 Unity 构建文件
        /// </summary>
        public static void CreateEnvConfig(QGGameConfig config)
        {
            QGEnvConfig env = new QGEnvConfig
            {
                envConfig = config.envConfig,
                useSelfLoading = config.useSelfLoading,
                useSubPkgLoading = config.useSubPkgLoading,
                useAddressable = config.useAddressable,
                usePreAsset = config.usePreAsset
            };
            // Requires the Build folder from BuildWebGL, because Directory.GetFiles throws if it
            // is missing. Each name is tested in the order below and the first match wins:
            // "webgl.framework.js.br" gives frameworkUrl and "webgl.wasm" gives codeUrl. A name
            // matching none is skipped, leaving that URL as "". If two files match one kind, the
            // one listed last is kept. URLs always use "/" and are relative to the WebGL folder.
            foreach (string file in Directory.GetFiles(Path.Combine(config.GetWebGlPath(), "Build")))
            {
                string url = "Build/" + Path.GetFileName(file);
                if (url.Contains(".loader.js"))
                {
                    env.loaderUrl = url;
                }
                else if (url.Contains(".framework.js"))
                {
                    env.frameworkUrl = url;
                }
                else if (url.Contains(".data"))
                {
                    env.dataUrl = url;
                }
                else if (url.Contains(".wasm"))
                {
                    env.codeUrl = url;
                }
            }
            // The file is written inside the WebGL folder so that ConvetWebGl's copy carries it
            // into the vivo project's src.
            File.WriteAllText(Path.Combine(config.GetWebGlPath(), envConfigName), JsonMapper.ToJson(env));
        }

        /// <summary>
        /// 由模板重新生成 webgl_vivo，WebGL 构建产物（含 env 配置）复制到 src 下，并写入 manifest.json
        /// </summary>
        public static void ConvetWebGl(IUnityCompatible unityCompatible, QGGameConfig config)
        {
            string vivoPath = config.GetVivoWebGlPath();
            string srcPath = Path.Combine(vivoPath, "src");
            // Old webgl_vivo content is deleted on every run. The template is copied in before the
            // build output, so a build file with the same name as a template file replaces it in
            // src.
            DelectDir(vivoPath);
            CopyDir(templatePath, vivoPath);
            CopyDir(config.GetWebGlPath(), srcPath);

            EnvConfig envConfig = config.envConfig;
            // This is the template's manifest that was just copied into src. Its type, config and
            // subpackages keep the template's values, and only the fields below come from the
            // config.
            VivoManifest manifest = JsonMapper.ToObject<VivoManifest>(File.ReadAllText(GetManifestPath(config)));
            manifest.package = envConfig.package;
            manifest.name = envConfig.name;
            manifest.versionName = envConfig.versionName;
            manifest.versionCode = envConfig.versionCode;
            manifest.minPlatformVersion = envConfig.minPlatformVersion;
            manifest.deviceOrientation = envConfig.orientation;
            manifest.icon = envConfig.icon;
            // 本地的图标、背景图复制到 src 下
            if (File.Exists(envConfig.icon))
            {
                // Only an existing local file is copied, into the root of src, and referenced as
                // "/" plus its name (Assets/Art/logo.png becomes "/logo.png"). Any other value
                // goes into the manifest unchanged.
                File.Copy(envConfig.icon, Path.Combine(srcPath, Path.GetFileName(envConfig.icon)), true);
                manifest.icon = "/" + Path.GetFileName(envConfig.icon);
            }
            if (File.Exists(envConfig.bgImageSrc))
            {
                File.Copy(envConfig.bgImageSrc, Path.Combine(srcPath, Path.GetFileName(envConfig.bgImageSrc)), true);
            }
            File.WriteAllText(GetManifestPath(config), JsonMapper.ToJson(manifest));

            if (config.useSdk && File.Exists(QGSDKEditorWindow.filePath))
            {
                // The SDK config file is included only when useSdk is set and the file exists;
                // otherwise the project gets none, and nothing is logged.
                File.Copy(QGSDKEditorWindow.filePath, Path.Combine(srcPath, Path.GetFileName(QGSDKEditorWindow.filePath)), true);
            }
        }

        /// <summary>
        /// 首包资源加载方式：CDN 时 data、wasm 移出包外打成 zip（上传到 wasmUrl），vivo 分包时移入 manifest.json 声明的分包，整包时不变
        /// </summary>
        public static void ConvetSplit(IUnityCompatible unityCompatible, QGGameConfig config)
        {
            // With neither flag set, the data and wasm files stay inside the package. If both are
            // set, useSelfLoading decides, because the CDN branch is tested first and the
            // subpackage branch is its else.
            if (!config.useSelfLoading && !config.useSubPkgLoading)
            {
                return;
            }
            string srcPath = Path.Combine(config.GetVivoWebGlPath(), "src");
            // Works on the copy in src/Build made by ConvetWebGl. Substring matching also catches
            // compressed names such as webgl.wasm.br, while the loader and framework scripts stay
            // in place.
            string[] files = Directory.GetFiles(Path.Combine(srcPath, "Build"))
                .Where(file => Path.GetFileName(file).Contains(".data") || Path.GetFileName(file).Contains(".wasm")).ToArray();

            if (config.useSelfLoading)
            {
                string zipPath = Path.Combine(config.buildSrc, cdnZipName);
                // Entries are keyed by bare file name, so the zip is flat: entry webgl.data comes
                // from src/Build/webgl.data.
                Dictionary<string, string> fileMap = files.ToDictionary(file => Path.GetFileName(file), file => file);
                if (unityCompatible != null)
                {
                    unityCompatible.OnZipFile(zipPath, fileMap);
                }
                else
                {
                    // Any earlier zip is deleted first because ZipArchiveMode.Create opens the
                    // file as new and fails if it already exists. File.Delete does not throw when
                    // there is no file.
                    File.Delete(zipPath);
                    using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                    {
                        foreach (var item in fileMap)
                        {
                            zip.CreateEntryFromFile(item.Value, item.Key);
                        }
                    }
                }
                // The originals are deleted only after zipping, by either path, so they exist in
                // the zip and not in the package.
                foreach (string file in files)
                {
                    File.Delete(file);
                }
                QGLog.Log("首包资源请上传到 " + config.envConfig.wasmUrl + "：" + zipPath);
            }
            else
            {
                // Files are moved, not copied. The manifest gets a subpackage named wasmcode with
                // root "wasmcode/", appended without looking for an existing entry. If the
                // manifest has no subpackages key, the field keeps its empty default list, so Add
                // still works.
                string subPkgPath = Path.Combine(srcPath, subPkgName);
                Directory.CreateDirectory(subPkgPath);
                foreach (string file in files)
                {
                    File.Move(file, Path.Combine(subPkgPath, Path.GetFileName(file)));
                }
                VivoManifest manifest = JsonMapper.ToObject<VivoManifest>(File.ReadAllText(GetManifestPath(config)));
                manifest.subpackages.Add(new VivoSubpackage { name = subPkgName, root = subPkgName + "/" });
                File.WriteAllText(GetManifestPath(config), JsonMapper.ToJson(manifest));
            }
        }

        public static void ShowInExplorer(string path)
        {
            EditorUtility.RevealInFinder(path);
        }

        static string GetManifestPath(QGGameConfig config)
        {
            return Path.Combine(config.GetVivoWebGlPath(), "src", "manifest.json");
        }

        /// <summary>
        /// Recursive copy that merges into the target: missing folders are created, same-named
        /// files are overwritten, and other files already there are kept.
        /// </summary>
        static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string dir in Directory.GetDirectories(from))
            {
                CopyDir(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
        }
    }

    // WebGL 构建目录中的 env 配置
    class QGEnvConfig
    {
        public EnvConfig envConfig;
        public bool useSelfLoading;
        public bool useSubPkgLoading;
        public bool useAddressable;
        public bool usePreAsset;
        public string loaderUrl = "";
        public string frameworkUrl = "";
        public string dataUrl = "";
        public string codeUrl = "";
    }

    // vivo 小游戏的 src/manifest.json
    class VivoManifest
    {
        /// <summary>
        /// On each write-back, only the keys declared in this class are serialized into
        /// manifest.json.
        /// </summary>
        public string package;
        public string name;
        public string icon;
        public string versionName;
        public int versionCode;
        public int minPlatformVersion;
        public string deviceOrientation;
        public string type;
        public Dictionary<string, string> config = new Dictionary<string, string>();
        public List<VivoSubpackage> subpackages = new List<VivoSubpackage>();
    }

    class VivoSubpackage
    {
        public string name;
        public string root;
    }
}
