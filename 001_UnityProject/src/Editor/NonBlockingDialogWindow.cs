/*
 * Shows a small editor utility window with a message and OK/cancel buttons, and reports the choice
 * through a callback instead of blocking the caller. One window instance is kept in a static field
 * and reused by later Show calls. However the window closes, OnDestroy runs and reports false if
 * no button was pressed first.
 */
using UnityEditor;
using UnityEngine;

namespace QGMiniGameCore
{
    public class NonBlockingDialogWindow : EditorWindow
    {
        /// <summary>
        /// Cleared in OnDestroy so that the next Show creates a fresh window.
        /// </summary>
        private static NonBlockingDialogWindow _instance;
        private string _title;
        private string _message;
        private System.Action<bool> _onResult;

        // 显示窗口
        public static void Show(string title, string message, System.Action<bool> onResult)
        {
            // 单例确保一次只有一个窗口
            if (_instance == null)
                _instance = CreateInstance<NonBlockingDialogWindow>();

            _instance._title = title;
            _instance._message = message;
            // A second Show while the window is open replaces the pending callback, and the
            // replaced one is then never called.
            _instance._onResult = onResult;
            _instance.titleContent = new GUIContent(title);
            _instance.position = new Rect(Screen.width / 2, Screen.height / 2, 400, 120);
            _instance.ShowUtility(); // 显示为一个小工具窗口
        }

        // 绘制窗口内容
        private void OnGUI()
        {
            GUILayout.Label(_message, EditorStyles.wordWrappedLabel);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("确定"))
            {
                Answer(true);
                // Answer must run before Close, because Close leads to OnDestroy, which would
                // otherwise report false first.
                Close();
            }
            if (GUILayout.Button("取消"))
            {
                Answer(false);
                Close();
            }
            GUILayout.EndHorizontal();
        }

        // 结果只回调一次
        private void Answer(bool result)
        {
            // Clearing the field before invoking makes each Show report at most once, even when a
            // button press is followed by OnDestroy.
            System.Action<bool> onResult = _onResult;
            _onResult = null;
            onResult?.Invoke(result);
        }

        // 窗口关闭时回调：未选择即关闭视为取消
        private void OnDestroy()
        {
            _instance = null;
            Answer(false);
        }
    }
}
