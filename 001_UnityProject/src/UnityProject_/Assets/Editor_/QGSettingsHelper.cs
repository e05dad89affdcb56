using UnityEngine;
using UnityEditor;
using UnityEngine.Rendering;

namespace QGMiniGameCore
{
    [InitializeOnLoad]
    public class QGSettingsHelperInterface
    {
        public static QGSettingsHelper helper = new QGSettingsHelper();
    }
}
