using System.Collections.Generic;
using System.IO;
using System.Linq;
using LitJson;
using QGMiniGameCore;
using UnityEditor;
using Xunit;

namespace QGMiniGame.Tests
{
    // 统一SDK配置 and the non-blocking dialog, through the Unity stand-in.
    [Collection("unity")]
    public class SdkConfigWindowTests
    {
        /// <summary>
        /// Deserialises the JSON that the window wrote with LitJson, so each assertion checks what
        /// reached disk rather than the window's in-memory copy.
        /// </summary>
        private static SdkConfig ReadSaved(UnityProjectCopy project)
        {
            return JsonMapper.ToObject<SdkConfig>(File.ReadAllText(project.EditorPath("QGSdkConfig.json")));
        }

        [Fact]
        public void SdkConfigLoadsEditsAndKeepsAdIdsNumbered()
        {
            using (var project = new UnityProjectCopy())
            {
                // The file is written before the menu item runs, so the window must load appKey
                // and the banner ids from disk instead of starting empty.
                var saved = new SdkConfig();
                saved.vivoConfig.appKey = "key-from-file";
                saved.sdkAdInfoConfig.vivo["banner"] = new Dictionary<string, string> { { "id1", "unit-one" }, { "id2", "unit-two" } };
                // CreateDirectory does nothing when the Editor folder already exists in the copied
                // project.
                Directory.CreateDirectory(Path.GetDirectoryName(project.EditorPath("QGSdkConfig.json")));
                File.WriteAllText(project.EditorPath("QGSdkConfig.json"), JsonMapper.ToJson(saved));

                EditorHost.ExecuteMenuItem("vivo小游戏/统一SDK配置");
                string frame = EditorHost.DrawFrame();
                Assert.Contains("Field: appKey = key-from-file", frame);
                Assert.Contains("Label: banner", frame);
                Assert.Contains("unit-two", frame);

                // editLabel/editValue type into the field labelled environment during this frame,
                // and the read-back right after shows the save needs no extra press.
                EditorHost.DrawFrame(editLabel: "environment", editValue: "test-env");
                Assert.Equal("test-env", ReadSaved(project).environment);

                // an empty new ad type is refused
                frame = EditorHost.DrawFrame(press: "Add AdType");
                // The refusal is shown in the frame as a dialog, and Assert.Single confirms that
                // banner is still the only ad type.
                Assert.Contains("[Dialog] Invalid Entry", frame);
                Assert.Single(ReadSaved(project).sdkAdInfoConfig.vivo);

                // The new id takes the next number after the two existing ones, so id1, id2 become
                // id1, id2, id3; keys are sorted because dictionary order is not relied on.
                EditorHost.DrawFrame(press: "Add AdId");
                var ids = ReadSaved(project).sdkAdInfoConfig.vivo["banner"];
                Assert.Equal(new[] { "id1", "id2", "id3" }, ids.Keys.OrderBy(k => k).ToArray());
                Assert.Equal("unit-two", ids["id2"]);

                // the second [Remove] is id1's: the ids after it move down
                EditorHost.DrawFrame(press: "Remove#2");
                // Removing id1 renumbers the rest: id2 "unit-two" becomes id1 and id3 becomes id2.
                ids = ReadSaved(project).sdkAdInfoConfig.vivo["banner"];
                Assert.Equal(new[] { "id1", "id2" }, ids.Keys.OrderBy(k => k).ToArray());
                Assert.Equal("unit-two", ids["id1"]);

                // the first [Remove] is the ad type's own
                EditorHost.DrawFrame(press: "Remove");
                Assert.Empty(ReadSaved(project).sdkAdInfoConfig.vivo);
            }
        }

        [Fact]
        public void NonBlockingDialogShowsOneWindowWithTheMessage()
        {
            using (var project = new UnityProjectCopy())
            {
                // Two Show calls in a row leave one window whose text is the second message, so
                // the first message must not appear in the frame.
                NonBlockingDialogWindow.Show("提示", "正在构建，请稍候", null);
                NonBlockingDialogWindow.Show("提示", "构建完成", null);

                Assert.Single(EditorHost.Windows.OfType<NonBlockingDialogWindow>());
                string frame = EditorHost.DrawFrame();
                Assert.Contains("== 提示 ==", frame);
                Assert.Contains("构建完成", frame);
                Assert.DoesNotContain("正在构建", frame);

                // the caller gets its answer: 确定 gives true, closing the window without one false
                var answers = new List<bool>();
                // answers.Add is the callback, so the list records each answer in the order the
                // dialogs were closed.
                NonBlockingDialogWindow.Show("提示", "是否继续", answers.Add);
                EditorHost.DrawFrame(press: "确定");
                Assert.Empty(EditorHost.Windows.OfType<NonBlockingDialogWindow>());
                NonBlockingDialogWindow.Show("提示", "是否继续", answers.Add);
                // Calling Close directly, without a button, is what produces the false answer.
                EditorHost.Windows.OfType<NonBlockingDialogWindow>().Single().Close();
                Assert.Equal(new[] { true, false }, answers);
            }
        }
    }
}
