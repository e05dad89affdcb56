/*
 * Editor entry points for the converter. The two menu items open the conversion window and the SDK
 * config window. BuildCMD runs a batch build on the shared QGWindowHepler.Instance. The window
 * creates its own helper in OnEnable, loads the config into it, and on every OnGUI calls
 * OnGUISetting and then OnConfigUpdate on that same helper.
 */
using UnityEditor;

namespace QGMiniGameCore
{
    /// <summary>
    /// 插件入口：菜单 vivo小游戏/转换小游戏、vivo小游戏/统一SDK配置，以及命令行构建（-executeMethod QGMiniGameCore.QGMiniGameWindow.BuildCMD）
    /// </summary>
    public class QGMiniGameWindow : EditorWindow
    {
        private QGWindowHepler qgWindowHepler;

        [MenuItem("vivo小游戏/转换小游戏")]
        public static void Open()
        {
            EditorWindow.GetWindow<QGMiniGameWindow>("转换小游戏");
        }

        [MenuItem("vivo小游戏/统一SDK配置")]
        public static void OpenSdkConfig()
        {
            QGSDKEditorWindow.ShowConfigWindow();
        }

        // 命令行构建：加载配置，生成并转换后构建rpk，错误写入日志
        public static void BuildCMD()
        {
            // 配置也要填入表单：DoBuildCMD 先用表单的值更新配置（OnConfigUpdate）
            QGWindowHepler.Instance.OnConfigSetting();
            QGWindowHepler.Instance.SetIsBuildRpk(true);
            QGWindowHepler.Instance.DoBuildCMD();
        }

        private void OnEnable()
        {
            qgWindowHepler = new QGWindowHepler(this);
            qgWindowHepler.SetIsBuildRpk(true);
            qgWindowHepler.OnConfigSetting();
        }

        private void OnGUI()
        {
            qgWindowHepler.OnGUISetting();
            qgWindowHepler.OnConfigUpdate();
        }
    }
}
