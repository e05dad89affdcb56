/*
 * Settings for the vivo mini-game conversion, read and written by LitJson with the public field
 * names as JSON keys. QGGameConfig holds the build options and the export root that both output
 * folders derive from. EnvConfig holds the values that the tools write into the vivo manifest.json
 * and, as a whole object, into env-config.json.
 */
namespace QGMiniGameCore
{
    /// <summary>
    /// 转换小游戏的配置，保存在 Assets/VIVO-GAME-SDK/Editor/QGGameConfig.json
    /// </summary>
    public class QGGameConfig
    {
        // 游戏导出路径
        public string buildSrc = "";
        public EnvConfig envConfig = new EnvConfig();

        // 首包资源加载方式：CDN / vivo分包
        public bool useSelfLoading;
        public bool useSubPkgLoading;
        public bool useAddressable;
        public bool usePreAsset;
        public bool useWebgl2;
        public bool useCodeSize;
        public bool useBrotli;
        public bool useReleaseSign;
        public bool useSdk;
        public int usTargetBgType;
        public int usTargetIconType;
        public string projectConf = "";
        public string qrUrl = "";

        public string GetWebGlPath()
        {
            // Both paths are plain string concatenations: buildSrc "D:/out" gives "D:/out/webgl"
            // here and "D:/out/webgl_vivo" below, while an empty buildSrc gives "/webgl".
            return buildSrc + "/webgl";
        }

        public string GetVivoWebGlPath()
        {
            return buildSrc + "/webgl_vivo";
        }
    }

    public class EnvConfig
    {
        public string bgImageSrc = "";
        public string icon = "";
        public string package = "";
        public string name = "";
        public int versionCode = 1;
        public string versionName = "";
        public int minPlatformVersion = 1090;
        // portrait / landscape，即 manifest.json 的 deviceOrientation
        public string orientation = "portrait";
        public string wasmUrl = "";
        public string wasmDataUrl = "";
        public string streamingAssetsUrl = "";
        public string preloadUrl = "";
        public string assetCache = "";
    }
}
