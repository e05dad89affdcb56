/*
 * Covers what happens after conversion: 仅构建rpk repacks the vivo project through mg-service from
 * stubs, 运行 serves the rpk and draws its QR code, and BuildCMD runs the batch build. Most tests
 * first call ConvertTests.Convert, which leaves the converter window open for the next press.
 * Tests that change PATH or SHELL restore them in finally blocks, because those variables are
 * process-wide and shared by the whole "unity" collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using QGMiniGameCore;
using UnityEditor;
using UnityEngine;
using Xunit;
using ZXing;

namespace QGMiniGame.Tests
{
    // 仅构建rpk, 运行 and the batch build: the rpk packed and served by mg-service's stand-in (stubs/ on PATH).
    [Collection("unity")]
    public class RpkTests
    {
        /// <summary>
        /// The releaseSign flag decides both the rpk file name and which mg-service command appears
        /// in the project output.
        /// </summary>
        [Theory]
        [InlineData(false, "com.test.unitygame.debug.rpk")]
        [InlineData(true, "com.test.unitygame.signed.rpk")]
        public void BuildRpkOnlyPacksTheProject(bool releaseSign, string rpkName)
        {
            using (var project = new UnityProjectCopy())
            {
                var config = ConvertTests.NewConfig(project);
                config.useReleaseSign = releaseSign;
                ConvertTests.Convert(config);
                string vivo = config.GetVivoWebGlPath();
                // dist is deleted so that the rpk checked below can only come from this press.
                Directory.Delete(Path.Combine(vivo, "dist"), true);

                EditorHost.DrawFrame(press: "仅构建rpk");
                string frame = ConvertTests.PumpUntil("rpk构建成功");
                Assert.Contains(Path.Combine(vivo, "dist"), frame);
                Assert.Contains(releaseSign ? "mg-service release" : "mg-service build", project.Out.ToString());

                // Lists every file of the vivo project outside dist, relative to it; for example
                // ".../src/manifest.json" becomes "src/manifest.json". The rpk's entries must
                // match this list exactly.
                string[] files = Directory.GetFiles(vivo, "*", SearchOption.AllDirectories)
                    .Where(f => !f.StartsWith(Path.Combine(vivo, "dist"))).Select(f => f.Substring(vivo.Length + 1)).OrderBy(f => f).ToArray();
                Assert.Contains(Path.Combine("src", "manifest.json"), files);
                using (ZipArchive rpk = ZipFile.OpenRead(Path.Combine(vivo, "dist", rpkName)))
                    Assert.Equal(files, rpk.Entries.Select(e => e.FullName).OrderBy(f => f));
            }
        }

        [Fact]
        public void BuildRpkWithoutMgServiceLogsTheFailure()
        {
            using (var project = new UnityProjectCopy())
            {
                ConvertTests.Convert(ConvertTests.NewConfig(project));
                string path = Environment.GetEnvironmentVariable("PATH");
                string stubs = Path.Combine(UnityProjectCopy.FindRepo(), "stubs");
                // stubs is removed from PATH only after Convert, so that just the 仅构建rpk lookup
                // fails. The finally block restores PATH.
                Environment.SetEnvironmentVariable("PATH", string.Join(":", path.Split(':').Where(p => p != stubs)));
                try
                {
                    EditorHost.DrawFrame(press: "仅构建rpk");
                    // Pumps at most 100 times at 0.1 seconds each until an error line appears in
                    // the output.
                    for (int i = 0; i < 100 && !project.Out.ToString().Contains("[Error] >>>"); i++)
                        EditorHost.Pump(0.1);
                    Assert.Matches(@"\[Error\] >>>.*mg-service.*not found", project.Out.ToString());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }

        [Fact]
        public void UnderZshAMissingMgServiceGivesNoPath()
        {
            string shell = Environment.GetEnvironmentVariable("SHELL");
            string path = Environment.GetEnvironmentVariable("PATH");
            string stubs = Path.Combine(UnityProjectCopy.FindRepo(), "stubs");
            string withoutStubs = string.Join(":", path.Split(':').Where(p => p != stubs));
            // SHELL is forced to zsh for both lookups, and both SHELL and PATH are restored
            // afterwards.
            Environment.SetEnvironmentVariable("SHELL", "/bin/zsh");
            try
            {
                // stubs comes first, so its mg-service wins over any other mg-service on PATH.
                Environment.SetEnvironmentVariable("PATH", stubs + ":" + withoutStubs);
                Assert.Equal(Path.Combine(stubs, "mg-service"), CommandHelper.GetQGPath());
                // zsh's which prints "mg-service not found" on standard output
                Environment.SetEnvironmentVariable("PATH", withoutStubs);
                // A missing mg-service must give an empty string, not the text that which printed.
                Assert.Equal("", CommandHelper.GetQGPath());
            }
            finally
            {
                Environment.SetEnvironmentVariable("SHELL", shell);
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void RunCmdReadsLongOutputAndErrorTogether()
        {
            using (var project = new UnityProjectCopy())
            {
                // more than a pipe buffer on each stream (运行 ends the previous server through RunCmd)
                var run = System.Threading.Tasks.Task.Run(() => new CommandHelper().RunCmd("yes o 2>/dev/null | head -c 200000; yes e 2>/dev/null | head -c 200000 >&2", "", 10));
                Assert.True(run.Wait(TimeSpan.FromSeconds(30)), "RunCmd did not return");
                Assert.Equal(200000, run.Result[0].Length);
                Assert.Equal(200000, run.Result[1].Length);
            }
        }

        [Fact]
        public void RunServesRpkAndShowsItsQrCode()
        {
            using (var project = new UnityProjectCopy())
            {
                // The private static texture is cleared so that the texture read later is the one
                // made by this press, not one left from an earlier test.
                typeof(QGWindowHepler).GetField("qrCodeTexture", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                ConvertTests.Convert(ConvertTests.NewConfig(project));

                EditorHost.DrawFrame(press: "运行");
                string frame = ConvertTests.PumpUntil("Texture: 256x256");
                string url = QGGameTools.GetEditorConfig().qrUrl;
                // The URL is saved in the config as qrUrl and points to the debug rpk on loopback
                // at any port.
                Assert.Matches(@"^http://127\.0\.0\.1:\d+/com\.test\.unitygame\.debug\.rpk$", url);
                Assert.Contains("二维码对应地址如下：", frame);
                Assert.Contains(url, frame);

                var texture = (Texture2D)typeof(QGWindowHepler).GetField("qrCodeTexture", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // The pixels are flattened to bytes in r, g, b, a order to match RGBA32. ZXing
                // must decode the same URL from them.
                byte[] rgba = texture.GetPixels32().SelectMany(c => new[] { c.r, c.g, c.b, c.a }).ToArray();
                var source = new RGBLuminanceSource(rgba, texture.width, texture.height, RGBLuminanceSource.BitmapFormat.RGBA32);
                Assert.Equal(url, new BarcodeReaderGeneric().Decode(source).Text);

                // A second press while the server is running only shows a notification.
                frame = EditorHost.DrawFrame(press: "运行");
                Assert.Contains("[Notification] 已运行，无需重复启动服务!!!", frame);
            }
        }

        [Fact]
        public void ServedRpkCanBeFetchedAfterTheEditorHasExited()
        {
            using (var project = new UnityProjectCopy())
            {
                var config = ConvertTests.NewConfig(project);
                ConvertTests.Convert(config);
                // Binding to port 0 lets the system choose a free port. The listener is stopped so
                // the server can take that port, which reaches it through MG_SERVICE_PORT in the
                // inherited environment.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();

                // the editor presses 运行 and exits at once: nobody reads the server's output any more
                string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UnityHost.exe");
                var info = new ProcessStartInfo("mono", $"\"{host}\" \"{project.Dir}\" vivo小游戏/转换小游戏 --press 运行") { UseShellExecute = false, RedirectStandardOutput = true };
                info.EnvironmentVariables["MG_SERVICE_PORT"] = port.ToString();
                using (Process editor = Process.Start(info))
                {
                    // Output is read to the end before waiting, so the host cannot block on a full
                    // pipe.
                    editor.StandardOutput.ReadToEnd();
                    editor.WaitForExit();
                }

                byte[] rpk = null;
                using (var web = new WebClient())
                {
                    // Tries at most 100 times, sleeping 200 ms after each failed request, about 20
                    // seconds in all.
                    for (int i = 0; i < 100 && rpk == null; i++)
                    {
                        try { rpk = web.DownloadData($"http://127.0.0.1:{port}/com.test.unitygame.debug.rpk"); }
                        catch (WebException) { Thread.Sleep(200); }
                    }
                }
                // The downloaded bytes must equal the rpk in dist.
                Assert.Equal(File.ReadAllBytes(Path.Combine(config.GetVivoWebGlPath(), "dist", "com.test.unitygame.debug.rpk")), rpk);
            }
        }

        [Fact]
        public void BatchBuildMakesTheRpk()
        {
            using (var project = new UnityProjectCopy())
            {
                // No Convert call is made here, so mg-service from stubs is put on PATH directly.
                ConvertTests.UseMgService();
                var config = ConvertTests.NewConfig(project);
                QGGameTools.SaveEditorConfigLocal(config);

                // Calls the static method by name, as -executeMethod does, with no window open.
                EditorHost.ExecuteMethod("QGMiniGameCore.QGMiniGameWindow.BuildCMD");
                string rpk = Path.Combine(config.GetVivoWebGlPath(), "dist", "com.test.unitygame.debug.rpk");
                // Pumps at most 200 times until the rpk exists. On failure the assertion message
                // shows the captured output.
                for (int i = 0; i < 200 && !File.Exists(rpk); i++)
                    EditorHost.Pump(0.1);
                Assert.True(File.Exists(rpk), project.Out.ToString());
                Assert.Contains("\"package\":\"com.test.unitygame\"", File.ReadAllText(Path.Combine(config.GetVivoWebGlPath(), "src", "manifest.json")));
            }
        }

        [Fact]
        public void GetUrlFromLogFindsTheAddress()
        {
            var command = new QGCommand();
            // The URL is taken out of a log line that contains one. A line without a URL gives an
            // empty string.
            Assert.Equal("http://127.0.0.1:8080/com.a.debug.rpk", command.GetUrlFromLog("服务地址: http://127.0.0.1:8080/com.a.debug.rpk"));
            Assert.Equal("", command.GetUrlFromLog("服务地址: 启动中"));
        }
    }
}
