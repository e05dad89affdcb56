/*
 * Opens 转换小游戏 through its menu item and asserts on the text that EditorHost.DrawFrame returns. The
 * tests check that saved config values are drawn, that a field edit reaches
 * QGGameTools.GetEditorConfig at once and survives a reload, that 打开产物 reveals buildSrc, and that
 * 生成并转换 with no saved config asks for an export path.
 */
using System.IO;
using QGMiniGameCore;
using UnityEditor;
using Xunit;

namespace QGMiniGame.Tests
{
    // 转换小游戏: the window opened through its menu item, drawn and clicked through the Unity stand-in.
    [Collection("unity")]
    public class ConverterWindowTests
    {
        private static void SaveConfig(QGGameConfig config)
        {
            // The config is saved before the menu item runs, because the window shows the saved
            // values when it opens.
            QGGameTools.SaveEditorConfigLocal(config);
        }

        [Fact]
        public void OpenDrawsSavedConfigAndKeepsAnEdit()
        {
            using (var project = new UnityProjectCopy())
            {
                var config = new QGGameConfig();
                config.buildSrc = Path.Combine(project.Dir, "out");
                config.envConfig.package = "com.test.minigame";
                config.envConfig.name = "测试小游戏";
                config.envConfig.versionName = "2.3.4";
                config.envConfig.orientation = "landscape";
                SaveConfig(config);

                EditorHost.ExecuteMenuItem("vivo小游戏/转换小游戏");
                string frame = EditorHost.DrawFrame();
                Assert.Contains(config.buildSrc, frame);
                Assert.Contains("com.test.minigame", frame);
                Assert.Contains("测试小游戏", frame);
                Assert.Contains("2.3.4", frame);
                Assert.Contains("landscape", frame);

                // editLabel picks the field by its drawn label. The edit reaches the config
                // without any save button being pressed.
                EditorHost.DrawFrame(editLabel: "游戏名称", editValue: "改过的名字");
                Assert.Equal("改过的名字", QGGameTools.GetEditorConfig().envConfig.name);

                // After the reload the window is reopened, and both the edited name and the
                // untouched package must still be drawn.
                project.Reload();
                EditorHost.ExecuteMenuItem("vivo小游戏/转换小游戏");
                frame = EditorHost.DrawFrame();
                Assert.Contains("改过的名字", frame);
                Assert.Contains("com.test.minigame", frame);
            }
        }

        [Fact]
        public void OpenOutputRevealsBuildSrc()
        {
            using (var project = new UnityProjectCopy())
            {
                var config = new QGGameConfig();
                config.buildSrc = Path.Combine(project.Dir, "out");
                SaveConfig(config);

                EditorHost.ExecuteMenuItem("vivo小游戏/转换小游戏");
                // The reveal is written into the frame text together with the buildSrc path.
                string frame = EditorHost.DrawFrame(press: "打开产物");
                Assert.Contains("RevealInFinder", frame);
                Assert.Contains(config.buildSrc, frame);
            }
        }

        [Fact]
        public void BuildWithoutBuildSrcAsksForIt()
        {
            using (var project = new UnityProjectCopy())
            {
                // Nothing is saved before the window opens, and the press yields the request for
                // an export path in the same frame.
                EditorHost.ExecuteMenuItem("vivo小游戏/转换小游戏");
                string frame = EditorHost.DrawFrame(press: "生成并转换");
                Assert.Contains("请先选择游戏导出路径", frame);
            }
        }
    }
}
