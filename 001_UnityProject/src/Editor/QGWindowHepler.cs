/*
 * Drives the export editor window. OnConfigSetting pushes the saved QGGameConfig into the settings
 * GUI helper, OnConfigUpdate copies GUI edits back and saves them, and OnGUISetting draws the
 * settings, the action buttons and a QR/log panel. A build goes through DoBuildInternal, which
 * validates the config, picks the texture jslib, builds WebGL through IUnityCompatible or
 * QGGameTools, converts the output and fills template placeholders, then optionally packages.
 * Packaging and the local server run through QGCommand, whose callback CommandDataReceived logs
 * results and regenerates the QR texture from qgConfig.qrUrl. The config and the QR texture are
 * static, so all instances share them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEditor;

namespace QGMiniGameCore
{
    public class QGWindowHepler
    {
        /// <summary>
        /// Only the public constructor sets this; the GUI entry points use it to show error and
        /// status notifications.
        /// </summary>
        EditorWindow editorWindow = null;

        /// <summary>
        /// Optional adapter; when it is null or its calls return false, DoBuildInternal falls back
        /// to QGGameTools for player settings and the WebGL build.
        /// </summary>
        IUnityCompatible unityCompatible = null;

        /// <summary>
        /// Shared by every instance and loaded lazily from QGGameTools.GetEditorConfig by
        /// OnConfigSetting, OnConfigUpdate and GetQGGameConfig, so whichever runs first does the
        /// load.
        /// </summary>
        static QGGameConfig qgConfig;

        /// <summary>
        /// Creates one shared instance on first access through the private constructor, so this
        /// instance has no editor window set.
        /// </summary>
        public static QGWindowHepler Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new QGWindowHepler();
                }
                return instance;
            }
        }

        /// <summary>
        /// These four values reach the converted JavaScript templates only through
        /// ReplaceConfigContent, as $TEXTURE_HASH_LENGTH, $TEXTURES_PATH, $NEED_CACHE_TEXTURES and
        /// $BUNDLE_HASH_LENGTH, so changes must be made before the conversion step runs.
        /// </summary>
        public int texturesHashLength = 8;
        public string texturesPath = "Assets/Textures";
        public bool needCacheTextures = true;
        public int bundleHashLength = 32;

        QGCommand qGCommand = new QGCommand();

        QrCodeHelper qrCodeHelper = new QrCodeHelper();

        /// <summary>
        /// Log text shown in the QR panel; it is cleared when a package or server run starts, and
        /// UpdateQRTexture searches it to avoid writing the URL header twice.
        /// </summary>
        System.Text.StringBuilder logOutput = new System.Text.StringBuilder();

        private bool showTextureFoldout = true;
        private Vector2 scrollRoot = new Vector2();
        /// <summary>
        /// Used both as the requested QR size and as the size of the Texture2D filled from the
        /// helper's colors, so SetPixels32 expects 256 by 256 = 65,536 colors.
        /// </summary>
        private int qrCodeTextureSize = 256;

        /// <summary>
        /// DoBuildInternal calls the packaging step only when this is true, and that includes the
        /// convert-only button.
        /// </summary>
        private bool isBuildRpk = false;

        private static QGWindowHepler instance = null;

        /// <summary>
        /// Name of the config field that OnConfigUpdate last recorded as changed; a save happens
        /// only when the newly computed name differs from this value.
        /// </summary>
        private static string lastUpdateName = "";
        /// <summary>
        /// Static, so the generated image is shared across instances; it is replaced, and the old
        /// texture destroyed, only when a new image arrives with colors.
        /// </summary>
        private static Texture2D qrCodeTexture = null;


        private QGWindowHepler()
        {

        }

        public QGWindowHepler(EditorWindow editorWindow) {
            this.editorWindow = editorWindow;
        }

        public void SetUnityCompatible(IUnityCompatible unityCompatible) {
            this.unityCompatible = unityCompatible;
        }

        public void SetIsBuildRpk(bool isBuildRpk) {
            this.isBuildRpk = isBuildRpk;
        }

        /// <summary>
        /// Draw order is settings, then buttons, then the QR/log panel, all inside one scroll view
        /// whose position is kept in scrollRoot between passes.
        /// </summary>
        public void OnGUISetting() {
            scrollRoot = EditorGUILayout.BeginScrollView(scrollRoot);
            QGSettingsHelperInterface.helper.OnSettingsGUI();
            OnBuildButtonGUI();
            OnBuildMiniGameAndGenerateQR();
            QGSettingsHelperInterface.helper.OnOtherGUI();
            EditorGUILayout.EndScrollView();
        }

        /// <summary>
        /// Loads the config once, lets QGGameTools reconcile it with the manifest, and then pushes
        /// each value into the settings GUI helper. URL fields are pushed only for the loading
        /// modes that use them.
        /// </summary>
        public void OnConfigSetting() {
            if (qgConfig == null) {
                qgConfig = QGGameTools.GetEditorConfig();
            }
            QGGameTools.CheckConfigByManifestChanged(qgConfig);
            QGSettingsHelperInterface.helper.SetBuildSrc(qgConfig.buildSrc);
            QGSettingsHelperInterface.helper.SetBgImageSrc(qgConfig.envConfig.bgImageSrc);
            QGSettingsHelperInterface.helper.SetIcon(qgConfig.envConfig.icon);
            QGSettingsHelperInterface.helper.SetPackage(qgConfig.envConfig.package);
            QGSettingsHelperInterface.helper.SetName(qgConfig.envConfig.name);
            QGSettingsHelperInterface.helper.SetVersionCode(qgConfig.envConfig.versionCode);
            QGSettingsHelperInterface.helper.SetVersionName(qgConfig.envConfig.versionName);
            QGSettingsHelperInterface.helper.SetMinPlatformVersion(qgConfig.envConfig.minPlatformVersion);
            QGSettingsHelperInterface.helper.SetDeviceOrientation(qgConfig.envConfig.orientation);

            // When both flags are set, self-loading wins here; DoBuildInternal rejects that
            // combination at build time.
            if (qgConfig.useSelfLoading) {
                QGSettingsHelperInterface.helper.SetUseSelfLoading();
                QGSettingsHelperInterface.helper.SetWasmUrl(qgConfig.envConfig.wasmUrl);
            }else if (qgConfig.useSubPkgLoading) {
                QGSettingsHelperInterface.helper.SetUseSubPkgLoading();
                QGSettingsHelperInterface.helper.SetWasmDataUrl(qgConfig.envConfig.wasmDataUrl);
            }

            if (qgConfig.useAddressable)
            {
                QGSettingsHelperInterface.helper.SetStreamingAssetsUrl(qgConfig.envConfig.streamingAssetsUrl);
                QGSettingsHelperInterface.helper.SetUseAddressable();
            }
            // The preload list goes to the GUI only when usePreAsset is set; OnConfigUpdate
            // derives that flag from whether the list is non-empty.
            if (qgConfig.usePreAsset)
            {
                QGSettingsHelperInterface.helper.SetPreLoadUrls(qgConfig.envConfig.preloadUrl);
            }

            QGSettingsHelperInterface.helper.SetIsUseWebgl2(qgConfig.useWebgl2);
            QGSettingsHelperInterface.helper.SetIsUseCodeSize(qgConfig.useCodeSize);
            QGSettingsHelperInterface.helper.SetIsUseBrotli(qgConfig.useBrotli);
            QGSettingsHelperInterface.helper.SetIsUseReleaseSign(qgConfig.useReleaseSign);

            QGSettingsHelperInterface.helper.SetIsUseSdk(qgConfig.useSdk);
            QGSettingsHelperInterface.helper.SetUsTargetBgType(qgConfig.usTargetBgType);
            QGSettingsHelperInterface.helper.SetUsTargetIconType(qgConfig.usTargetIconType);

            QGSettingsHelperInterface.helper.SetAssetCacheData(qgConfig.envConfig.assetCache);
            QGSettingsHelperInterface.helper.SetProjectConf(qgConfig.projectConf);

            // Rebuilds the QR image only when a server URL from an earlier run is stored and
            // CommandHelper reports it reachable.
            if (!string.IsNullOrEmpty(qgConfig.qrUrl) && CommandHelper.IsHttpUrlReachableSync(qgConfig.qrUrl, 5))
            {
                UpdateQRTexture();
            }
        }

        /// <summary>
        /// Each GUI value that differs from the config is copied in, and the field's name goes into
        /// a local that shadows the static lastUpdateName. When several fields differ, the last one
        /// checked sets the name.
        /// </summary>
        public void OnConfigUpdate() {
            string lastUpdateName = "";
            if (qgConfig == null) {
                qgConfig = QGGameTools.GetEditorConfig();
            }
            if (QGSettingsHelperInterface.helper.GetBuildSrc() != qgConfig.buildSrc) {
                qgConfig.buildSrc = QGSettingsHelperInterface.helper.GetBuildSrc();
                lastUpdateName = "buildSrc";
            }
            if (QGSettingsHelperInterface.helper.GetBgImageSrc() != qgConfig.envConfig.bgImageSrc) {
                qgConfig.envConfig.bgImageSrc = QGSettingsHelperInterface.helper.GetBgImageSrc();
                lastUpdateName = "bgImageSrc";
            }
            if (QGSettingsHelperInterface.helper.GetIcon() != qgConfig.envConfig.icon) {
                qgConfig.envConfig.icon = QGSettingsHelperInterface.helper.GetIcon();
                lastUpdateName = "icon";
            }
            if (QGSettingsHelperInterface.helper.GetPackage() != qgConfig.envConfig.package)
            {
                qgConfig.envConfig.package = QGSettingsHelperInterface.helper.GetPackage();
                lastUpdateName = "package";
            }
            if (QGSettingsHelperInterface.helper.GetName() != qgConfig.envConfig.name) {
                qgConfig.envConfig.name = QGSettingsHelperInterface.helper.GetName();
                lastUpdateName = "name";
            }
            if (QGSettingsHelperInterface.helper.GetVersionCode() != qgConfig.envConfig.versionCode) {
                qgConfig.envConfig.versionCode = QGSettingsHelperInterface.helper.GetVersionCode();
                lastUpdateName = "versionCode";
            }
            if (QGSettingsHelperInterface.helper.GetVersionName() != qgConfig.envConfig.versionName) {
                qgConfig.envConfig.versionName = QGSettingsHelperInterface.helper.GetVersionName();
                lastUpdateName = "versionName";
            }
            if (QGSettingsHelperInterface.helper.GetMinPlatformVersion() != qgConfig.envConfig.minPlatformVersion)
            {
                qgConfig.envConfig.minPlatformVersion = QGSettingsHelperInterface.helper.GetMinPlatformVersion();
                lastUpdateName = "minPlatformVersion";
            }
            if (QGSettingsHelperInterface.helper.GetDeviceOrientation() != qgConfig.envConfig.orientation) {
                qgConfig.envConfig.orientation = QGSettingsHelperInterface.helper.GetDeviceOrientation();
                lastUpdateName = "orientation";
            }

            if (QGSettingsHelperInterface.helper.IsUseSelfLoading() != qgConfig.useSelfLoading) {
                qgConfig.useSelfLoading = QGSettingsHelperInterface.helper.IsUseSelfLoading();
                lastUpdateName = "useSelfLoading";
            }

            if (QGSettingsHelperInterface.helper.IsUseSubPkgLoading() != qgConfig.useSubPkgLoading) {
                qgConfig.useSubPkgLoading = QGSettingsHelperInterface.helper.IsUseSubPkgLoading();
                lastUpdateName = "useSubPkgLoading";
            }

            if (QGSettingsHelperInterface.helper.GetWasmUrl() != qgConfig.envConfig.wasmUrl)
            {
                qgConfig.envConfig.wasmUrl = QGSettingsHelperInterface.helper.GetWasmUrl();
                lastUpdateName = "wasmUrl";
            }

            if (QGSettingsHelperInterface.helper.GetWasmDataUrl() != qgConfig.envConfig.wasmDataUrl) {
                qgConfig.envConfig.wasmDataUrl = QGSettingsHelperInterface.helper.GetWasmDataUrl();
                lastUpdateName = "wasmDataUrl";
            }

            if (QGSettingsHelperInterface.helper.IsUseAddressable() != qgConfig.useAddressable) {
                qgConfig.useAddressable = QGSettingsHelperInterface.helper.IsUseAddressable();
                lastUpdateName = "useAddressable";
            }

            if (QGSettingsHelperInterface.helper.GetStreamingAssetsUrl() != qgConfig.envConfig.streamingAssetsUrl) {
                qgConfig.envConfig.streamingAssetsUrl = QGSettingsHelperInterface.helper.GetStreamingAssetsUrl();
                lastUpdateName = "streamingAssetsUrl";
            }
            // Read once so that the comparison and the assignment use the same value; usePreAsset
            // becomes true for any non-empty string and false for null or empty.
            var preLoadUrls = QGSettingsHelperInterface.helper.GetPreLoadUrls();
            if (preLoadUrls != qgConfig.envConfig.preloadUrl) {
                qgConfig.envConfig.preloadUrl = preLoadUrls;
                qgConfig.usePreAsset = !string.IsNullOrEmpty(preLoadUrls);
                lastUpdateName = "preLoadUrls";
            }

            if (QGSettingsHelperInterface.helper.IsUseWebgl2() != qgConfig.useWebgl2) {
                qgConfig.useWebgl2 = QGSettingsHelperInterface.helper.IsUseWebgl2();
                lastUpdateName = "useWebgl2";
            }

            if (QGSettingsHelperInterface.helper.IsUseCodeSize() != qgConfig.useCodeSize) {
                qgConfig.useCodeSize = QGSettingsHelperInterface.helper.IsUseCodeSize();
                lastUpdateName = "useCodeSize";
            }

            if (QGSettingsHelperInterface.helper.IsUseReleaseSign() != qgConfig.useReleaseSign) {
                qgConfig.useReleaseSign = QGSettingsHelperInterface.helper.IsUseReleaseSign();
                lastUpdateName = "useReleaseSign";
            }

            if (QGSettingsHelperInterface.helper.IsUseSdk() != qgConfig.useSdk) {
                qgConfig.useSdk = QGSettingsHelperInterface.helper.IsUseSdk();
                lastUpdateName = "useSdk";
            }

            if (QGSettingsHelperInterface.helper.IsUseBrotli() != qgConfig.useBrotli) {
                qgConfig.useBrotli = QGSettingsHelperInterface.helper.IsUseBrotli();
                lastUpdateName = "useBrotli";
            }

            if (QGSettingsHelperInterface.helper.GetUsTargetBgType() != qgConfig.usTargetBgType) {
                qgConfig.usTargetBgType = QGSettingsHelperInterface.helper.GetUsTargetBgType();
                lastUpdateName = "usTargetBgType";
            }

            if (QGSettingsHelperInterface.helper.GetUsTargetIconType() != qgConfig.usTargetIconType) {
                qgConfig.usTargetIconType = QGSettingsHelperInterface.helper.GetUsTargetIconType();
                lastUpdateName = "usTargetIconType";
            }

            if (QGSettingsHelperInterface.helper.GetAssetCacheData() != qgConfig.envConfig.assetCache) {
                qgConfig.envConfig.assetCache = QGSettingsHelperInterface.helper.GetAssetCacheData();
                lastUpdateName = "assetCache";
            }
            if (QGSettingsHelperInterface.helper.GetProjectConf() != qgConfig.projectConf) {
                qgConfig.projectConf = QGSettingsHelperInterface.helper.GetProjectConf();
                lastUpdateName = "projectConf";
            }
            // Example: the static holds "name" and this pass changed icon, so the local is "icon";
            // the two differ, so the config is saved and the static becomes "icon".
            if (QGWindowHepler.lastUpdateName != lastUpdateName) {
                QGLog.Log("SaveEditorConfigLocal");
                QGWindowHepler.lastUpdateName = lastUpdateName;
                QGGameTools.SaveEditorConfigLocal(qgConfig);
            }
        }

        /// <summary>
        /// Lazy accessor for callers that need the shared config without drawing the settings GUI.
        /// </summary>
        public QGGameConfig GetQGGameConfig()
        {
            if (qgConfig == null)
            {
                qgConfig = QGGameTools.GetEditorConfig();
            }
            return qgConfig;
        }

        /// <summary>
        /// The four buttons run a full build and convert, start the local server, open the export
        /// folder, and convert without a fresh WebGL build.
        /// </summary>
        private void OnBuildButtonGUI()
        {
            EditorGUILayout.BeginHorizontal();
            EditorGUILayout.LabelField(string.Empty, GUILayout.MinWidth(10));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("生成并转换"), GUILayout.Width(100), GUILayout.Height(25))) {
                DoBuild();
                // ExitGUI ends the rest of this GUI pass right after the action, so the remaining
                // buttons and the End layout calls are not processed for this event.
                GUIUtility.ExitGUI();
            }
            if (GUILayout.Button(new GUIContent("运行"), GUILayout.Width(50), GUILayout.Height(25)))
            {
                // The server counts as already running when the stored URL answers and a QR
                // texture exists; the server is then not restarted and only the QR is refreshed.
                if (!string.IsNullOrEmpty(qgConfig.qrUrl) && CommandHelper.IsHttpUrlReachableSync(qgConfig.qrUrl, 5) && qrCodeTexture != null)
                {
                    editorWindow.ShowNotification(new GUIContent("已运行，无需重复启动服务!!!"));
                    UpdateQRTexture();
                    GUIUtility.ExitGUI();
                    return;
                }
                DoRunServer();
                GUIUtility.ExitGUI();
            }
            if (GUILayout.Button(new GUIContent("打开产物"), GUILayout.Width(90), GUILayout.Height(25)))
            {
                ShowInExplorer();
                GUIUtility.ExitGUI();
            }
            if (GUILayout.Button(new GUIContent("仅构建rpk"), GUILayout.Width(90), GUILayout.Height(25)))
            {
                DoBuildRpkAndConfig();
                GUIUtility.ExitGUI();
            }
            EditorGUILayout.EndHorizontal();
        }

        /// <summary>
        /// Completion callback handed to QGCommand.Init, and other progress steps are ignored. For
        /// RunBuildEnd, path is the package file, or empty on failure. For RunServerEnd, path is
        /// the server URL; it is stored in qrUrl and saved even when empty, so a failed run clears
        /// the old URL.
        /// </summary>
        private void CommandDataReceived(ProgressInfo step, string path)
        {
            if (step == ProgressInfo.RunBuildEnd)
            {
                string rpkPath = path;
                if (string.IsNullOrEmpty(rpkPath))
                {
                    QGLog.Log("构建失败");
                    logOutput.AppendLine("构建失败");
                    return;
                }
                
                QGLog.Log("构建成功：" + rpkPath);
                logOutput.AppendLine("rpk构建成功，位置如下：");
                logOutput.AppendLine(rpkPath);
                // After a successful package, the QR image is refreshed only if a reachable server
                // URL is already stored.
                UpdateQRTexture();
            } else if (step == ProgressInfo.RunServerEnd)
            {
                qgConfig.qrUrl = path;
                if (string.IsNullOrEmpty(qgConfig.qrUrl))
                {
                    logOutput.AppendLine("运行失败");
                }
                else
                {
                    showTextureFoldout = true;
                    UpdateQRTexture();
                }
                QGGameTools.SaveEditorConfigLocal(qgConfig);
            }
        }

        /// <summary>
        /// Returns without output when there is no URL or it is unreachable. The image is made
        /// asynchronously. The callback copies the helper's colors into a new texture, swaps it
        /// into the static field and destroys the previous one, or discards the new texture if no
        /// colors came back. In both cases it resets the helper for the next request.
        /// </summary>
        void UpdateQRTexture() {
            if (qgConfig.qrUrl == null || !CommandHelper.IsHttpUrlReachableSync(qgConfig.qrUrl, 5))
            {
                return;
            }
            // Computed once before anything is appended, so a refresh for a URL already in the log
            // adds neither the header nor the completion line.
            bool isLogContainsUrl = logOutput.ToString().Contains(qgConfig.qrUrl);
            if (!isLogContainsUrl) {
                logOutput.AppendLine("二维码对应地址如下：");
                logOutput.AppendLine(qgConfig.qrUrl);
                logOutput.AppendLine("开始生成二维码...");
            }
            qrCodeHelper.GenerateQRImageAsync(qgConfig.qrUrl, qrCodeTextureSize, qrCodeTextureSize, () =>
            {
                 logOutput.AppendLine("生成二维码结束...");
                 ProgressBarUtil.ClearProgress();
                 Texture2D qrCodeNewTexture = new Texture2D(qrCodeTextureSize, qrCodeTextureSize);
                 Color32[] colors = qrCodeHelper.GetTextureColors();
                 if (colors != null && colors.Length > 0)
                 {
                     qrCodeNewTexture.SetPixels32(colors);
                     qrCodeNewTexture.Apply();
                     // Unity textures hold native memory that is freed only by Destroy calls, so
                     // the old texture is released before its reference is dropped.
                     if (qrCodeTexture != null) {
                         UnityEngine.Object.DestroyImmediate(qrCodeTexture);
                     }
                     qrCodeTexture = qrCodeNewTexture;
                     if (!isLogContainsUrl) {
                         logOutput.AppendLine("二维码生成完成");
                     }
                 }
                 else
                 {
                     UnityEngine.Object.DestroyImmediate(qrCodeNewTexture);
                 }
                 qrCodeHelper.ResetStatus();
             });
        }

        /// <summary>
        /// The log area shows whenever the foldout is open, and the image only once a texture
        /// exists; CommandDataReceived reopens the foldout after a successful server start.
        /// </summary>
        private void OnBuildMiniGameAndGenerateQR() {
            showTextureFoldout = EditorGUILayout.Foldout(showTextureFoldout, "转换完成后，点运行生成二维码，可直接使用vivo小游戏调试器扫码进行调试");
            if (showTextureFoldout) {
                EditorGUILayout.BeginVertical("frameBox", GUILayout.ExpandWidth(false));
                if (qrCodeTexture != null) {
                    GUILayout.FlexibleSpace();
                    GUILayout.Label(qrCodeTexture, GUILayout.Width(qrCodeTexture.width), GUILayout.Height(qrCodeTexture.height));
                    GUILayout.FlexibleSpace();
                }
                EditorGUILayout.TextArea(logOutput.ToString());
                EditorGUILayout.EndVertical();
            }
        }

        /// <summary>
        /// GUI entry point: errors appear as window notifications, packaging uses the window
        /// variant, and onlyRpk is false, so a full WebGL build runs first.
        /// </summary>
        public void DoBuild() {
            QGLog.Log("DoBuild");
            DoBuildInternal((msg) =>
            {
                editorWindow.ShowNotification(new GUIContent(msg));
            }, () => {
                DoBuildRpk();
            }, false);
        }

        /// <summary>
        /// Same flow as DoBuild, but errors and packaging errors go to the log instead of the
        /// editor window.
        /// </summary>
        public void DoBuildCMD() {
            QGLog.Log("DoBuildCMD");
            DoBuildInternal((msg) =>
            {
                QGLog.LogError(msg);
            }, () => {
                DoBuildRpkCMD();
            }, false);
        }

        /// <summary>
        /// Each validation returns early through onError. First the GUI edits are synced and saved
        /// and the texture jslib is selected. Then the checks require an export path, a WebGL
        /// target, and a CDN URL when self-loading is on, and they reject both loading modes at
        /// once. Unless onlyRpk is set, player settings are applied and the WebGL folder is deleted
        /// and rebuilt. Conversion and placeholder replacement follow.
        /// </summary>
        void DoBuildInternal(Action<string> onError, Action onRpk, bool onlyRpk, bool showInExplorer=false) {
            QGLog.Log("DoBuildInternal");
            OnConfigUpdate();
            QGGameTools.SaveEditorConfigLocal(qgConfig);

            // 设置qg.texturemin jslib启用状态
            SettingQGTextureMinJSLib();

            if (String.IsNullOrEmpty(qgConfig.buildSrc)) {
                onError("请先选择游戏导出路径");
                return;
            }
            // Switching is attempted only when the active target is not already WebGL; a failed
            // switch ends the build.
            if (EditorUserBuildSettings.activeBuildTarget != BuildTarget.WebGL && !EditorUserBuildSettings.SwitchActiveBuildTarget(BuildTargetGroup.WebGL, BuildTarget.WebGL)) {
                onError("构建失败，请配置unity webgl构建环境");
                return;
            }

            if (qgConfig.useSelfLoading && String.IsNullOrEmpty(qgConfig.envConfig.wasmUrl)) {
                onError("构建失败，首包资源加载方式选择CDN时，请配置CDN资源地址");
                return;
            }

            if (qgConfig.useSelfLoading && qgConfig.useSubPkgLoading) {
                onError("构建失败，只能选择一种自定义Loading加载方式");
                return;
            }

            if (!onlyRpk) {
                // Falls back to QGGameTools when there is no adapter or the adapter returns false.
                if (unityCompatible == null || !unityCompatible.SetPlayer(qgConfig.useWebgl2)) {
                    QGGameTools.SetPlayer(qgConfig.useWebgl2);
                }
                // 清理原目录
                QGGameTools.DelectDir(qgConfig.GetWebGlPath());

                bool isBuild = false;
                if (unityCompatible != null) {
                    isBuild = unityCompatible.BuildWebGL(qgConfig.GetWebGlPath(), qgConfig);
                }
                if (!isBuild) {
                    isBuild = QGGameTools.BuildWebGL(qgConfig.GetWebGlPath(), qgConfig);
                }
            }

            // 判断文件夹WebGl是否被创建才继续往下执行，没有创建则中断转换，防止构建window时webgl build失败
            if (!Directory.Exists(qgConfig.GetWebGlPath())) {
                // The folder's existence decides whether to continue, rather than isBuild, so with
                // onlyRpk this check needs output left by an earlier full build.
                onError("构建失败，WebGl项目未成功生成");
                return;
            }
            QGGameTools.CreateEnvConfig(qgConfig);
            QGGameTools.ConvetWebGl(unityCompatible, qgConfig);
            // The split conversion runs only when the core environment flag enables wasm support.
            if (QGCoreEnv.QG_SUPPORT_WASM) {
                QGGameTools.ConvetSplit(unityCompatible, qgConfig);
            }
            // Must come after conversion, because it edits files inside the converted output.
            ReplaceConfigContent();
            if (this.isBuildRpk && onRpk != null) {
                onRpk();
            }
            if (showInExplorer) {
                ShowInExplorer();
            }
        }

        /// <summary>
        /// onlyRpk is true, so player setup and the WebGL build are skipped and the existing WebGL
        /// folder is reconverted, then packaged if isBuildRpk is set.
        /// </summary>
        private void DoBuildRpkAndConfig()
        {
            QGLog.Log("DoBuildRpkAndConfig");
            DoBuildInternal((msg) =>
            {
                editorWindow.ShowNotification(new GUIContent(msg));
            }, () => {
                DoBuildRpk();
            }, true);
        }

        private void DoBuildRpk()
        {
            DoBuildRpkInternal((msg) =>
            {
                editorWindow.ShowNotification(new GUIContent(msg));
            });
        }
        private void DoBuildRpkCMD()
        {
            DoBuildRpkInternal((msg) =>
            {
                QGLog.LogError(msg);
            });
        }
        /// <summary>
        /// Packaging runs in the converted folder under buildSrc, and QGCommand reports the result
        /// through CommandDataReceived with RunBuildEnd.
        /// </summary>
        private void DoBuildRpkInternal(Action<string> onError) {
            if (String.IsNullOrEmpty(qgConfig.buildSrc)) {
                onError("请确认是否完成生成并转换，并正确导出小游戏");
                return;
            }
            logOutput.Clear();
            qGCommand.Init(qgConfig.buildSrc + "/webgl_vivo", CommandDataReceived);
            qGCommand.PackageRpk(qgConfig.useReleaseSign);
        }

        /// <summary>
        /// The guard asks qrCodeHelper rather than QGCommand whether work is in progress. Before
        /// starting, whatever holds the stored URL's port is killed; completion arrives as
        /// RunServerEnd.
        /// </summary>
        private void DoRunServer() {
            if (qrCodeHelper.IsNotRuning()) {
                logOutput.Clear();
                qGCommand.KillProcessByServerPort(qgConfig.qrUrl);
                qGCommand.Init(qgConfig.buildSrc + "/webgl_vivo", CommandDataReceived);
                qGCommand.RunServer();
            } else {
                QGLog.Log("QGCommand is runing npm");
            }

        }
        private void ShowInExplorer()
        {
            QGGameTools.ShowInExplorer(qgConfig.buildSrc);
        }
        /// <summary>
        /// 设置启用对应的qg.texturemin jslib
        /// </summary>
        private void SettingQGTextureMinJSLib()
        {
            string ds = QGGameTools.DS;
            string qgTextureLibRelativePath = "Assets" + ds + "VIVO-GAME-SDK" + ds + "Plugins" + ds;

            string[] qgTextureLibRelativeFilePaths = new string[]
            {
                qgTextureLibRelativePath + "qg.texturemin.webgl1.jslib",
                qgTextureLibRelativePath + "qg.texturemin.webgl2.jslib",
                qgTextureLibRelativePath + "qg.texturemin.webgl2.linear.jslib"
            };

            // Index into the list: 0 for WebGL1, 1 for WebGL2 with gamma, 2 for WebGL2 with
            // linear. For example, useWebgl2 with Linear color space gives 2, so only the linear
            // plugin stays enabled.
            int enableIndex = 0;
            if (qgConfig.useWebgl2) {
                if (PlayerSettings.colorSpace == ColorSpace.Linear) {
                    enableIndex = 2;
                } else {
                    enableIndex = 1;
                }
            }

            for (int i = 0; i < qgTextureLibRelativeFilePaths.Length; i++) {
                // Each plugin is explicitly switched on or off for WebGL so that one variant
                // remains; all three files must exist at these paths, since the importer is used
                // directly.
                var plugin = (PluginImporter)PluginImporter.GetAtPath(qgTextureLibRelativeFilePaths[i]);
                bool shouldEnable = i == enableIndex;
                plugin.SetCompatibleWithPlatform(BuildTarget.WebGL, shouldEnable);
                plugin.SaveAndReimport();
            }
        }

        /// <summary>
        /// All occurrences of each placeholder are replaced, in list order, in both files.
        /// $DEPLOY_URL comes from streamingAssetsUrl and $UNITY_COLORSPACE from GetColorSpace.
        /// Because the placeholders are gone afterwards, a second run on the same output changes
        /// nothing.
        /// </summary>
        public void ReplaceConfigContent()
        {

            // 替换转换后的模板文件 src/game.js 和 engine/unity-namespace.js 中的占位符
            ReplaceRule[] replaceList = new ReplaceRule[] {
                new ReplaceRule { oldStr = "$WEBGL_VERSION", newStr = qgConfig.useWebgl2 ? "2": "1" },
                new ReplaceRule { oldStr = "$DEPLOY_URL", newStr = qgConfig.envConfig.streamingAssetsUrl },

                new ReplaceRule { oldStr = "$TEXTURE_HASH_LENGTH", newStr = texturesHashLength.ToString()},
                new ReplaceRule { oldStr = "$NEED_CACHE_TEXTURES", newStr = needCacheTextures?"true":"false" },
                new ReplaceRule { oldStr = "$TEXTURES_PATH", newStr = texturesPath },
                new ReplaceRule { oldStr = "$BUNDLE_HASH_LENGTH", newStr = bundleHashLength.ToString() },
                
                new ReplaceRule { oldStr = "$PLUGIN_VERSION", newStr = $"{QGCoreEnv.SDK_VERSION}" },
                new ReplaceRule { oldStr = "$UNITY_COLORSPACE", newStr = GetColorSpace() },
            };

            List<string> replaceFileList = new List<string>(){
                Path.Combine("src", "game.js"),
                Path.Combine("engine", "unity-namespace.js")
            };
            ReplaceFileContent(qgConfig.GetVivoWebGlPath(), replaceFileList.ToArray(), replaceList);
        }

        /// <summary>
        /// Does nothing when either array is empty. Each file is read as UTF-8, the rules are
        /// applied in order, and the file is written back as UTF-8 without a byte order mark. The
        /// Contains check only logs; a null newStr, such as an unset streamingAssetsUrl, removes
        /// the placeholder.
        /// </summary>
        private void ReplaceFileContent(string dir, string[] files, ReplaceRule[] replaceList)
        {
            QGLog.Log("ReplaceFileContent start");
            if (files.Length > 0 && replaceList.Length > 0) {
                for (int i = 0; i < files.Length; i++) {
                    string path = Path.Combine(dir, files[i]);
                    QGLog.Log($"ReplaceFileContent ing {path}, {replaceList.Length}");
                    string content = File.ReadAllText(path, System.Text.Encoding.UTF8);
                    for (int j = 0; j < replaceList.Length; j++) {
                        ReplaceRule replace = replaceList[j];
                        if (content.Contains(replace.oldStr)) {
                            QGLog.Log($"ReplaceFileContent Contains {replace.oldStr}");
                        }
                        content = content.Replace(replace.oldStr, replace.newStr);
                    }
                    File.WriteAllText(path, content, new System.Text.UTF8Encoding(false));
                }
            }
            QGLog.Log("ReplaceFileContent end");
        }

        /// <summary>
        /// Returns the enum member's name; for example, Linear gives "Linear", which the templates
        /// receive as $UNITY_COLORSPACE. Any other value gives the fallback text.
        /// </summary>
        public static string GetColorSpace()
        {
            switch (PlayerSettings.colorSpace)
            {
                case ColorSpace.Uninitialized:
                    return nameof(ColorSpace.Uninitialized);
               case ColorSpace.Gamma:
                    return nameof(ColorSpace.Gamma);
                case ColorSpace.Linear:
                    return nameof(ColorSpace.Linear);
                default:
                    return "Unknow";
            }
        }
    }
}
