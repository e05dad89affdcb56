/*
 * Keeps the mini-game conversion form's state in editor memory. OnSettingsGUI and OnOtherGUI draw
 * the fields and write edits straight back into private fields. The Get/Is/Set pairs let other
 * editor code load values into the form and read them out. One shared instance is created when the
 * editor loads scripts and exposed through QGSettingsHelperInterface.helper, and no code here
 * persists the values.
 */
using UnityEngine;
using UnityEditor;
using UnityEngine.Rendering;

namespace QGMiniGameCore
{
    /// <summary>
    /// InitializeOnLoad runs the type initializer when scripts load. So helper exists before any
    /// window asks for it, and each domain reload rebuilds it with default values.
    /// </summary>
    [InitializeOnLoad]
    public class QGSettingsHelperInterface
    {
        public static QGSettingsHelper helper = new QGSettingsHelper();
    }

    /// <summary>
    /// 转换小游戏的表单：保存界面上的每个值，QGWindowHepler 通过 Get/Is/Set 与 QGGameConfig 同步
    /// </summary>
    public class QGSettingsHelper
    {
        /// <summary>
        /// Popup returns an index that is cast straight to SubWasmPkgType, so these labels must
        /// stay in the order of that enum's numeric values.
        /// </summary>
        private static readonly string[] subWasmPkgTypeNames = new string[] { "整包", "CDN", "vivo分包" };
        /// <summary>
        /// Indexed by (int)orientation in both the popup and GetDeviceOrientation, so Portrait must
        /// be 0 and Landscape 1. These strings are also the exact deviceOrientation values
        /// returned.
        /// </summary>
        private static readonly string[] orientationNames = new string[] { "portrait", "landscape" };

        private string buildSrc = "";
        private string bgImageSrc = "";
        private string icon = "";
        private string package = "";
        private string name = "";
        private int versionCode = 1;
        private string versionName = "";
        private int minPlatformVersion = 1090;
        private Orientation orientation = Orientation.Portrait;

        // 首包资源加载方式，只能选一种
        private SubWasmPkgType subWasmPkgType = SubWasmPkgType.NONE;
        private string wasmUrl = "";
        private string wasmDataUrl = "";

        private bool useAddressable = false;
        private string streamingAssetsUrl = "";
        private string preLoadUrls = "";

        private bool useWebgl2 = false;
        private bool useCodeSize = false;
        private bool useBrotli = false;
        private bool useReleaseSign = false;
        private bool useSdk = false;
        private int usTargetBgType = 0;
        private int usTargetIconType = 0;
        private string assetCache = "";
        private string projectConf = "";

        /// <summary>
        /// Must run inside an OnGUI pass. Each call draws every field and stores whatever the user
        /// has entered, so the fields always hold the last drawn frame's values.
        /// </summary>
        public void OnSettingsGUI()
        {
            EditorGUILayout.LabelField("基本设置", EditorStyles.boldLabel);
            buildSrc = EditorGUILayout.TextField("游戏导出路径", buildSrc);
            package = EditorGUILayout.TextField("游戏包名", package);
            name = EditorGUILayout.TextField("游戏名称", name);
            // Integer fields accept any value, negatives included, and nothing here checks ranges.
            versionCode = EditorGUILayout.IntField("游戏版本号", versionCode);
            versionName = EditorGUILayout.TextField("游戏版本名称", versionName);
            minPlatformVersion = EditorGUILayout.IntField("最小平台版本号", minPlatformVersion);
            orientation = (Orientation)EditorGUILayout.Popup("游戏方向", (int)orientation, orientationNames);
            icon = EditorGUILayout.TextField("游戏图标", icon);
            bgImageSrc = EditorGUILayout.TextField("加载背景图", bgImageSrc);

            subWasmPkgType = (SubWasmPkgType)EditorGUILayout.Popup("首包资源加载方式", (int)subWasmPkgType, subWasmPkgTypeNames);
            // Both address fields are shown whichever loading type is selected.
            wasmUrl = EditorGUILayout.TextField("CDN资源地址", wasmUrl);
            wasmDataUrl = EditorGUILayout.TextField("分包资源地址", wasmDataUrl);

            useAddressable = EditorGUILayout.Toggle("使用Addressable", useAddressable);
            streamingAssetsUrl = EditorGUILayout.TextField("StreamingAssets地址", streamingAssetsUrl);
            preLoadUrls = EditorGUILayout.TextField("预下载资源地址", preLoadUrls);

            useWebgl2 = EditorGUILayout.Toggle("使用WebGL2.0", useWebgl2);
            useCodeSize = EditorGUILayout.Toggle("代码大小优化", useCodeSize);
            useBrotli = EditorGUILayout.Toggle("使用Brotli压缩", useBrotli);
            useReleaseSign = EditorGUILayout.Toggle("使用release签名", useReleaseSign);
        }

        public void OnOtherGUI()
        {
            EditorGUILayout.LabelField("其他设置", EditorStyles.boldLabel);
            useSdk = EditorGUILayout.Toggle("使用统一SDK", useSdk);
            usTargetBgType = EditorGUILayout.IntField("背景图类型", usTargetBgType);
            usTargetIconType = EditorGUILayout.IntField("图标类型", usTargetIconType);
            assetCache = EditorGUILayout.TextField("资源缓存配置", assetCache);
            projectConf = EditorGUILayout.TextField("项目配置", projectConf);
        }

        public string GetBuildSrc() { return buildSrc; }
        public void SetBuildSrc(string value) { buildSrc = value; }

        public string GetBgImageSrc() { return bgImageSrc; }
        public void SetBgImageSrc(string value) { bgImageSrc = value; }

        public string GetIcon() { return icon; }
        public void SetIcon(string value) { icon = value; }

        public string GetPackage() { return package; }
        public void SetPackage(string value) { package = value; }

        public string GetName() { return name; }
        public void SetName(string value) { name = value; }

        public int GetVersionCode() { return versionCode; }
        public void SetVersionCode(int value) { versionCode = value; }

        public string GetVersionName() { return versionName; }
        public void SetVersionName(string value) { versionName = value; }

        public int GetMinPlatformVersion() { return minPlatformVersion; }
        public void SetMinPlatformVersion(int value) { minPlatformVersion = value; }

        // manifest.json 的 deviceOrientation：portrait / landscape
        public string GetDeviceOrientation() { return orientationNames[(int)orientation]; }
        /// <summary>
        /// Only the exact lowercase string "landscape" gives Landscape; "Landscape", null or any
        /// other text gives Portrait.
        /// </summary>
        public void SetDeviceOrientation(string value) { orientation = value == "landscape" ? Orientation.Landscape : Orientation.Portrait; }

        /// <summary>
        /// The CDN type is what counts as self-loading. The remaining non-NONE type is tested by
        /// IsUseSubPkgLoading below.
        /// </summary>
        public bool IsUseSelfLoading() { return subWasmPkgType == SubWasmPkgType.CDN; }
        /// <summary>
        /// These setters only switch to a type; NONE can be restored only through the popup.
        /// </summary>
        public void SetUseSelfLoading() { subWasmPkgType = SubWasmPkgType.CDN; }

        public bool IsUseSubPkgLoading() { return subWasmPkgType == SubWasmPkgType.VIVO; }
        public void SetUseSubPkgLoading() { subWasmPkgType = SubWasmPkgType.VIVO; }

        public string GetWasmUrl() { return wasmUrl; }
        public void SetWasmUrl(string value) { wasmUrl = value; }

        public string GetWasmDataUrl() { return wasmDataUrl; }
        public void SetWasmDataUrl(string value) { wasmDataUrl = value; }

        public bool IsUseAddressable() { return useAddressable; }
        /// <summary>
        /// Can only turn Addressable on; turning it off goes through the form's toggle.
        /// </summary>
        public void SetUseAddressable() { useAddressable = true; }

        public string GetStreamingAssetsUrl() { return streamingAssetsUrl; }
        public void SetStreamingAssetsUrl(string value) { streamingAssetsUrl = value; }

        public string GetPreLoadUrls() { return preLoadUrls; }
        public void SetPreLoadUrls(string value) { preLoadUrls = value; }

        public bool IsUseWebgl2() { return useWebgl2; }
        public void SetIsUseWebgl2(bool value) { useWebgl2 = value; }

        public bool IsUseCodeSize() { return useCodeSize; }
        public void SetIsUseCodeSize(bool value) { useCodeSize = value; }

        public bool IsUseBrotli() { return useBrotli; }
        public void SetIsUseBrotli(bool value) { useBrotli = value; }

        public bool IsUseReleaseSign() { return useReleaseSign; }
        public void SetIsUseReleaseSign(bool value) { useReleaseSign = value; }

        public bool IsUseSdk() { return useSdk; }
        public void SetIsUseSdk(bool value) { useSdk = value; }

        public int GetUsTargetBgType() { return usTargetBgType; }
        public void SetUsTargetBgType(int value) { usTargetBgType = value; }

        public int GetUsTargetIconType() { return usTargetIconType; }
        public void SetUsTargetIconType(int value) { usTargetIconType = value; }

        /// <summary>
        /// The asset cache and project config are kept as raw text-field strings, and nothing here
        /// parses them.
        /// </summary>
        public string GetAssetCacheData() { return assetCache; }
        public void SetAssetCacheData(string value) { assetCache = value; }

        public string GetProjectConf() { return projectConf; }
        public void SetProjectConf(string value) { projectConf = value; }
    }
}
