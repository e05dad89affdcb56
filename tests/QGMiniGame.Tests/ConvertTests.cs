/*
 * Each test saves a QGGameConfig, opens the 转换小游戏 menu item through EditorHost, presses 生成并转换 in a
 * drawn frame, pumps until "rpk构建成功" shows, and then checks the WebGL build under GetWebGlPath and
 * the vivo project under GetVivoWebGlPath. The helpers UseMgService, NewConfig, PumpUntil and
 * Convert are also used by RpkTests. UseMgService must change PATH before the button is pressed,
 * because the rpk build that follows looks up mg-service then. The "unity" collection keeps these
 * tests from running in parallel with the others, which share process-wide PATH, environment and
 * EditorHost state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using QGMiniGameCore;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace QGMiniGame.Tests
{
    // 生成并转换: the WebGL build turned into the vivo mini game project webgl_vivo (QGGameTools and the template).
    [Collection("unity")]
    public class ConvertTests
    {
        // mg-service's stand-in on PATH, so that the rpk build that follows 生成并转换 ends before the next test.
        internal static void UseMgService(string timeout = "10")
        {
            // The repository's stubs directory is the one put on PATH, so the mg-service found
            // there is the one the rpk build runs.
            string stubs = Path.Combine(UnityProjectCopy.FindRepo(), "stubs");
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH is split on ':', the POSIX separator. The check stops repeated calls from
            // prepending the same directory again and again.
            if (!path.Split(':').Contains(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
            // The timeout goes into the process environment as a string, and the processes started
            // by the build inherit it.
            Environment.SetEnvironmentVariable("MG_SERVICE_TIMEOUT", timeout);
        }

        internal static QGGameConfig NewConfig(UnityProjectCopy project)
        {
            // buildSrc sits inside the project copy, so all output stays in that copy. The values
            // set here reappear in the manifest checks: orientation becomes "deviceOrientation",
            // and versionCode 7 is written unquoted.
            var config = new QGGameConfig();
            config.buildSrc = Path.Combine(project.Dir, "out");
            config.envConfig.package = "com.test.unitygame";
            config.envConfig.name = "测试小游戏";
            config.envConfig.versionName = "1.2.3";
            config.envConfig.versionCode = 7;
            config.envConfig.minPlatformVersion = 1091;
            config.envConfig.orientation = "landscape";
            return config;
        }

        /// <summary>
        /// Draws a frame, then alternates Pump(0.1) and DrawFrame until the text appears or the
        /// wall-clock deadline passes. The default of 20 seconds allows roughly 200 pumps. If time
        /// runs out, the final Assert.Contains fails and shows the last frame.
        /// </summary>
        internal static string PumpUntil(string text, double seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Drawing before any pump lets a text that is already shown return at once.
            string frame = EditorHost.DrawFrame();
            while (!frame.Contains(text) && DateTime.Now < end)
            {
                EditorHost.Pump(0.1);
                frame = EditorHost.DrawFrame();
            }
            Assert.Contains(text, frame);
            return frame;
        }

        // Saves the config, opens 转换小游戏, presses 生成并转换 and waits for the rpk build that follows.
        internal static string Convert(QGGameConfig config)
        {
            UseMgService();
            // The config must be saved before the menu item opens the window, because the window
            // is drawn from the saved config.
            QGGameTools.SaveEditorConfigLocal(config);
            EditorHost.ExecuteMenuItem("vivo小游戏/转换小游戏");
            // DrawFrame draws the open window and clicks the button with this caption during that
            // draw.
            EditorHost.DrawFrame(press: "生成并转换");
            return PumpUntil("rpk构建成功");
        }

        [Fact]
        public void BuildAndConvertMakesVivoProject()
        {
            using (var project = new UnityProjectCopy())
            {
                var config = NewConfig(project);
                // useWebgl2 together with Linear colour space selects the webgl2.linear texture
                // jslib, as the checks at the end of this test show.
                config.useWebgl2 = true;
                PlayerSettings.colorSpace = ColorSpace.Linear;
                Convert(config);

                string webgl = config.GetWebGlPath(), vivo = config.GetVivoWebGlPath();
                // Exactly one loader script must be produced in the WebGL Build folder.
                Assert.Single(Directory.GetFiles(Path.Combine(webgl, "Build"), "*.loader.js"));
                // The first .wasm in the WebGL Build folder must be copied into the vivo src/Build
                // folder under the same file name.
                Assert.True(File.Exists(Path.Combine(vivo, "src", "Build", Path.GetFileName(Directory.GetFiles(Path.Combine(webgl, "Build"), "*.wasm")[0]))));
                Assert.Contains("\"loaderUrl\":\"Build/", File.ReadAllText(Path.Combine(vivo, "src", "env-config.json")));
                // The debug rpk is named after the package. RpkTests shows that release signing
                // gives ".signed.rpk" instead.
                Assert.True(File.Exists(Path.Combine(vivo, "dist", "com.test.unitygame.debug.rpk")));

                string manifest = File.ReadAllText(Path.Combine(vivo, "src", "manifest.json"));
                foreach (string value in new[] { "\"package\":\"com.test.unitygame\"", "\"name\":\"测试小游戏\"", "\"versionName\":\"1.2.3\"",
                    "\"versionCode\":7", "\"minPlatformVersion\":1091", "\"deviceOrientation\":\"landscape\"" })
                    Assert.Contains(value, manifest);

                string gameJs = File.ReadAllText(Path.Combine(vivo, "src", "game.js"));
                string ns = File.ReadAllText(Path.Combine(vivo, "engine", "unity-namespace.js"));
                // Both files are joined into one string, so this single assertion checks that
                // neither contains a '$'.
                Assert.DoesNotContain("$", gameJs + ns);
                Assert.Contains("var webglVersion = 2;", gameJs);
                Assert.Contains("vivo unity plugin 31,", gameJs);
                Assert.Contains("unityColorSpace: \"Linear\"", ns);
                Assert.Contains("texturesPath: \"Assets/Textures\"", ns);

                // Exactly one of the three texture jslibs may be compatible with WebGL, and for
                // WebGL2 with Linear it is webgl2.linear.
                string plugins = Path.Combine("Assets", "VIVO-GAME-SDK", "Plugins");
                Assert.False(PluginImporter.GetAtPath(Path.Combine(plugins, "qg.texturemin.webgl1.jslib")).GetCompatibleWithPlatform(BuildTarget.WebGL));
                Assert.False(PluginImporter.GetAtPath(Path.Combine(plugins, "qg.texturemin.webgl2.jslib")).GetCompatibleWithPlatform(BuildTarget.WebGL));
                Assert.True(PluginImporter.GetAtPath(Path.Combine(plugins, "qg.texturemin.webgl2.linear.jslib")).GetCompatibleWithPlatform(BuildTarget.WebGL));
            }
        }

        [Fact]
        public void WebGl1EnablesItsJslibOnly()
        {
            using (var project = new UnityProjectCopy())
            {
                var config = NewConfig(project);
                Convert(config);

                // With useWebgl2 left unset and no colour space set here, the output uses WebGL 1
                // and Gamma.
                Assert.Contains("var webglVersion = 1;", File.ReadAllText(Path.Combine(config.GetVivoWebGlPath(), "src", "game.js")));
                Assert.Contains("unityColorSpace: \"Gamma\"", File.ReadAllText(Path.Combine(config.GetVivoWebGlPath(), "engine", "unity-namespace.js")));
                // The expected booleans follow the order of this array, so only webgl1 is enabled.
                string[] jslibs = { "webgl1", "webgl2", "webgl2.linear" };
                Assert.Equal(new[] { true, false, false }, jslibs.Select(j => PluginImporter.GetAtPath(
                    Path.Combine("Assets", "VIVO-GAME-SDK", "Plugins", "qg.texturemin." + j + ".jslib")).GetCompatibleWithPlatform(BuildTarget.WebGL)));
            }
        }

        [Theory]
        [InlineData("整包")]
        [InlineData("CDN")]
        [InlineData("vivo分包")]
        public void LoadingModeGivesItsLayout(string mode)
        {
            using (var project = new UnityProjectCopy())
            {
                var config = NewConfig(project);
                // Each mode sets at most one flag, and 整包 sets neither. wasmUrl is set for all
                // three modes, because CDN without an address fails instead (see
                // CdnLoadingWithoutAddressEndsInNotification).
                config.useSelfLoading = mode == "CDN";
                config.useSubPkgLoading = mode == "vivo分包";
                config.envConfig.wasmUrl = "https://cdn.example.com/game";
                Convert(config);

                string src = Path.Combine(config.GetVivoWebGlPath(), "src");
                string zip = Path.Combine(config.buildSrc, "webgl_cdn.zip");
                // The two WebGL build files with ".data" or ".wasm" in their names, sorted, are
                // the files each mode places differently.
                string[] moved = Directory.GetFiles(Path.Combine(config.GetWebGlPath(), "Build"))
                    .Select(Path.GetFileName).Where(f => f.Contains(".data") || f.Contains(".wasm")).OrderBy(f => f).ToArray();
                Assert.Equal(2, moved.Length);
                string[] inBuild = Directory.GetFiles(Path.Combine(src, "Build")).Select(Path.GetFileName).ToArray();
                string manifest = File.ReadAllText(Path.Combine(src, "manifest.json"));

                // Each layout marker holds only in its own mode. Only 整包 keeps both files in
                // src/Build, only CDN writes webgl_cdn.zip, and only vivo分包 creates the wasmcode
                // folder and its subpackages manifest entry.
                Assert.Equal(mode == "整包", moved.All(inBuild.Contains));
                Assert.Equal(mode == "CDN", File.Exists(zip));
                Assert.Equal(mode == "vivo分包", Directory.Exists(Path.Combine(src, "wasmcode")));
                Assert.Equal(mode == "vivo分包", manifest.Contains("\"subpackages\":[{\"name\":\"wasmcode\",\"root\":\"wasmcode/\"}]"));
                if (mode == "CDN")
                {
                    // The zip holds exactly the two files at its root, and neither file may remain
                    // in src/Build.
                    using (ZipArchive archive = ZipFile.OpenRead(zip))
                        Assert.Equal(moved, archive.Entries.Select(e => e.FullName).OrderBy(f => f));
                    Assert.DoesNotContain(inBuild, f => moved.Contains(f));
                }
                if (mode == "vivo分包")
                    Assert.Equal(moved, Directory.GetFiles(Path.Combine(src, "wasmcode")).Select(Path.GetFileName).OrderBy(f => f));
            }
        }

        [Fact]
        public void UnifiedSdkWithoutSavedConfigStillConverts()
        {
            using (var project = new UnityProjectCopy())
            {
                var config = NewConfig(project);
                // With useSdk on, the conversion must still finish, and game.js must contain no
                // '$'.
                config.useSdk = true;
                Convert(config);
                Assert.DoesNotContain("$", File.ReadAllText(Path.Combine(config.GetVivoWebGlPath(), "src", "game.js")));
            }
        }

        [Fact]
        public void LocalIconIsKeptOnTheNextConversion()
        {
            using (var project = new UnityProjectCopy())
            {
                var config = NewConfig(project);
                // The icon is a local file inside the project copy. Its content is only the text
                // "png" and is never checked.
                config.envConfig.icon = Path.Combine(project.Dir, "logo.png");
                File.WriteAllText(config.envConfig.icon, "png");
                Convert(config);

                // After the reload, the window is reopened and converted again without saving the
                // config. The icon must still be copied to src/logo.png and referenced as
                // "/logo.png".
                project.Reload();
                EditorHost.ExecuteMenuItem("vivo小游戏/转换小游戏");
                EditorHost.DrawFrame(press: "生成并转换");
                PumpUntil("rpk构建成功");
                string src = Path.Combine(config.GetVivoWebGlPath(), "src");
                Assert.True(File.Exists(Path.Combine(src, "logo.png")));
                Assert.Contains("\"icon\":\"/logo.png\"", File.ReadAllText(Path.Combine(src, "manifest.json")));
            }
        }

        [Fact]
        public void CdnLoadingWithoutAddressEndsInNotification()
        {
            using (var project = new UnityProjectCopy())
            {
                var config = NewConfig(project);
                // CDN loading is chosen with no wasmUrl. The press returns the failure
                // notification in the same frame with no pumping, and no WebGL output directory is
                // created.
                config.useSelfLoading = true;
                QGGameTools.SaveEditorConfigLocal(config);
                EditorHost.ExecuteMenuItem("vivo小游戏/转换小游戏");
                string frame = EditorHost.DrawFrame(press: "生成并转换");
                Assert.Contains("[Notification] 构建失败，首包资源加载方式选择CDN时，请配置CDN资源地址", frame);
                Assert.False(Directory.Exists(config.GetWebGlPath()));
            }
        }

        [Fact]
        public void OpeningTakesValuesFromExportedManifest()
        {
            using (var project = new UnityProjectCopy())
            {
                var config = NewConfig(project);
                QGGameTools.SaveEditorConfigLocal(config);
                // An exported manifest is written before the window opens. Its values differ from
                // the saved config (versionCode 9 against 7, portrait against landscape), so the
                // frame shows which source the window used.
                Directory.CreateDirectory(Path.Combine(config.GetVivoWebGlPath(), "src"));
                File.WriteAllText(Path.Combine(config.GetVivoWebGlPath(), "src", "manifest.json"),
                    "{\"package\":\"com.edited.game\",\"name\":\"改过的游戏\",\"icon\":\"/logo.png\",\"versionName\":\"2.0.0\",\"versionCode\":9,"
                    + "\"minPlatformVersion\":1095,\"deviceOrientation\":\"portrait\",\"type\":\"game\"}");

                EditorHost.ExecuteMenuItem("vivo小游戏/转换小游戏");
                string frame = EditorHost.DrawFrame();
                // The frame prints each field as "label = value", so each string ties one label to
                // one manifest value.
                foreach (string line in new[] { "游戏包名 = com.edited.game", "游戏名称 = 改过的游戏", "游戏版本号 = 9", "游戏版本名称 = 2.0.0",
                    "最小平台版本号 = 1095", "游戏方向 = portrait", "游戏图标 = /logo.png" })
                    Assert.Contains(line, frame);
            }
        }
    }
}
