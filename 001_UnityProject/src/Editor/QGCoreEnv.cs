/*
 * Holds global, mutable static settings: an SDK version number plus flags for engine-version
 * features. All flags start false except the wasm-support flag, and any code can read or overwrite
 * them at run time.
 */
namespace QGMiniGameCore
{
    public class QGCoreEnv
    {
        public static int SDK_VERSION = 31;
        public static bool QG_UNITY_2019_1_OR_NEWER = false;
        public static bool QG_UNITY_2020_1_OR_NEWER = false;
        public static bool QG_UNITY_2021_1_OR_NEWER = false;
        public static bool QG_UNITY_2021_2_OR_NEWER = false;
        public static bool QG_UNITY_2021_3_OR_NEWER = false;
        public static bool QG_TUANJIE_2022_3_OR_NEWER = false;
        public static bool QG_UNITY_2021 = false;
        public static bool QG_UNITY_2022 = false;
        public static bool QG_UNITY_2020_3_OR_NEWER = false;
        public static bool QG_UNITY_2019 = false;
        public static bool QG_SUPPORT_WASM = true;
    }
}
