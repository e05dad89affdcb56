/*
 * Thin wrappers that send the plugin's messages to UnityEngine.Debug at three levels. ReplaceRule
 * is only a pair of old and new strings with no behaviour of its own.
 */
using UnityEngine;

namespace QGMiniGameCore
{
    public class QGLog
    {
        public static void Log(string msg)
        {
            Debug.Log(msg);
        }

        public static void LogWarning(string msg)
        {
            Debug.LogWarning(msg);
        }

        public static void LogError(string msg)
        {
            Debug.LogError(msg);
        }
    }

    // 模板文件中的占位符替换规则
    public class ReplaceRule
    {
        public string oldStr;
        public string newStr;
    }
}
