/*
 * An editor window for viewing and editing a single shared static SdkConfig, kept as JSON at a
 * fixed asset path. ShowConfigWindow opens or focuses the window and then reloads the config from
 * that file. OnGUI draws the top-level fields and one foldout per client platform, using formInput
 * for strings and formAdList for ad-type-to-id maps; both write back through ref parameters. Each
 * change to the config calls saveSdkConfig at once, so the file follows every edit without waiting
 * for the Save Config button. The static window reference lets CloseWindow shut the window from
 * outside.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEngine;

namespace QGMiniGameCore
{
    public class QGSDKEditorWindow : EditorWindow
    {
        /// <summary>
        /// Set by ShowConfigWindow and cleared by CloseWindow; null when no window has been opened
        /// this way.
        /// </summary>
        private static QGSDKEditorWindow qGSDKEditorWindow;
        public static readonly string filePath = "Assets/VIVO-GAME-SDK/Editor/QGSdkConfig.json";
        /// <summary>
        /// Static, so every window instance edits the same object; LoadConfig replaces it wholesale
        /// when parsing succeeds.
        /// </summary>
        public static SdkConfig sdkConfig = new SdkConfig();

        /// <summary>
        /// Stored on the instance because OnGUI runs on every repaint and must get back the scroll
        /// offset it last returned.
        /// </summary>
        private Vector2 scrollRoot = Vector2.zero;

        private bool foldVivoConfigInfo = true;
        private bool foldOPPOConfigInfo = true;
        private bool foldMiConfigInfo = true;
        private bool foldHonorConfigInfo = true;


        /// <summary>
        /// Text of the "Input NewAdType" box; one field bound by all four platform sections, so
        /// text typed under one platform also shows under the others.
        /// </summary>
        private string newKey = "";


        public static void ShowConfigWindow()
        {
            qGSDKEditorWindow = EditorWindow.GetWindow<QGSDKEditorWindow>("统一SDK配置");
            if (qGSDKEditorWindow == null)
            {
                qGSDKEditorWindow = EditorWindow.GetWindow<QGSDKEditorWindow>("统一SDK配置");
            }
            else
            {
                qGSDKEditorWindow.Focus();
            }

            // Runs on every open, so the in-memory config is reloaded from disk each time the
            // window is shown.
            qGSDKEditorWindow.LoadConfig();
        }

        void OnGUI()
        {
            // Edits already save as they happen; this button just writes the current state again.
            if (GUILayout.Button("Save Config"))
            {
                saveSdkConfig();
            }

            scrollRoot = EditorGUILayout.BeginScrollView(scrollRoot);

            formInput(ref sdkConfig.environment, "environment");
            formInput(ref sdkConfig.version, "version");

            foldVivoConfigInfo = EditorGUILayout.Foldout(foldVivoConfigInfo, "vivo客户端配置");
            if (foldVivoConfigInfo)
            {
                EditorGUILayout.BeginVertical("frameBox", GUILayout.ExpandWidth(true));
                formInput(ref sdkConfig.vivoConfig.appid, "appid");
                formInput(ref sdkConfig.vivoConfig.appKey, "appKey");
                formInput(ref sdkConfig.vivoConfig.appSecret, "appSecret");
                formInput(ref sdkConfig.vivoConfig.version, "version");
                formInput(ref sdkConfig.vivoConfig.sdkPayUrl, "sdkPayUrl");
                // Each platform's ad data maps an ad type name to a dictionary of ids keyed "id1",
                // "id2" and so on.
                formAdList(ref sdkConfig.sdkAdInfoConfig.vivo);
                EditorGUILayout.EndVertical();
            }

            foldOPPOConfigInfo = EditorGUILayout.Foldout(foldOPPOConfigInfo, "OPPO客户端配置");
            if (foldOPPOConfigInfo)
            {
                EditorGUILayout.BeginVertical("frameBox", GUILayout.ExpandWidth(true));
                formInput(ref sdkConfig.oppoConfig.appid, "appid");
                formInput(ref sdkConfig.oppoConfig.version, "version");
                formInput(ref sdkConfig.oppoConfig.sdkPayUrl, "sdkPayUrl");
                formAdList(ref sdkConfig.sdkAdInfoConfig.oppo);
                EditorGUILayout.EndVertical();
            }

            foldMiConfigInfo = EditorGUILayout.Foldout(foldMiConfigInfo, "小米客户端配置");
            if (foldMiConfigInfo)
            {
                EditorGUILayout.BeginVertical("frameBox", GUILayout.ExpandWidth(true));
                formInput(ref sdkConfig.miConfig.appid, "appid");
                formInput(ref sdkConfig.miConfig.version, "version");
                formInput(ref sdkConfig.miConfig.sdkPayUrl, "sdkPayUrl");
                formAdList(ref sdkConfig.sdkAdInfoConfig.mi);
                EditorGUILayout.EndVertical();
            }

            foldHonorConfigInfo = EditorGUILayout.Foldout(foldHonorConfigInfo, "荣耀客户端配置");
            if (foldHonorConfigInfo)
            {
                EditorGUILayout.BeginVertical("frameBox", GUILayout.ExpandWidth(true));
                formInput(ref sdkConfig.honorConfig.appid, "appid");
                formInput(ref sdkConfig.honorConfig.appSecret, "appSecret");
                formInput(ref sdkConfig.honorConfig.version, "version");
                formInput(ref sdkConfig.honorConfig.sdkLoginUrl, "sdkLoginUrl");
                formAdList(ref sdkConfig.sdkAdInfoConfig.honor);
                EditorGUILayout.EndVertical();
            }

            EditorGUILayout.EndScrollView();
        }


        /// <summary>
        /// Draws one indented row: a 140-pixel label (with a tooltip when help is given) and a text
        /// field sized to the view width minus room for the indent and label. The field value is
        /// compared with the old one, so the ref target is updated and the file written only when
        /// the user actually changes the text, not on every repaint.
        /// </summary>
        public void formInput(ref string input, string label, string help = null)
        {
            GUILayout.BeginHorizontal();
            EditorGUILayout.LabelField(string.Empty, GUILayout.Width(10f));
            if (help == null)
            {
                GUILayout.Label(label, GUILayout.Width(140f));
            }
            else
            {
                GUILayout.Label(new GUIContent(label, help), GUILayout.Width(140f));
            }
            var newValue = GUILayout.TextField(input, GUILayout.MaxWidth(EditorGUIUtility.currentViewWidth - 195));
            if (newValue != input)
            {
                input = newValue;
                saveSdkConfig();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Iterates a ToList snapshot of the ad type names so that removing an entry does not break
        /// the enumeration. Row i of a type shows the id stored under key "id{i+1}", so the inner
        /// keys must run contiguously from id1.
        /// </summary>
        public void formAdList(ref Dictionary<string, Dictionary<string, string>> adConfigs)
        {
            EditorGUILayout.BeginVertical("box");
            foreach (var adType in adConfigs.Keys.ToList())
            {
                EditorGUILayout.BeginVertical("box");
                GUILayout.BeginHorizontal();
                EditorGUILayout.LabelField(string.Empty, GUILayout.Width(3f));
                GUILayout.Label(adType);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Add AdId", GUILayout.Width(80f)))
                {
                    // The new key follows the current count: with id1 and id2 present, Count is 2
                    // and "id3" is added with an empty value.
                    adConfigs[adType].Add($"id{adConfigs[adType].Count + 1}", string.Empty);
                    saveSdkConfig();
                }
                if (GUILayout.Button("Remove", GUILayout.Width(80f)))
                {
                    adConfigs.Remove(adType);
                    saveSdkConfig();
                    // The horizontal and vertical groups opened for this ad type are closed before
                    // leaving the loop so Begin and End calls stay paired; the outer box is still
                    // closed after the loop.
                    GUILayout.EndHorizontal();
                    EditorGUILayout.EndVertical();
                    break;
                }
                GUILayout.EndHorizontal();
                for (var i = 0; i < adConfigs[adType].Count; i++)
                {
                    EditorGUILayout.BeginHorizontal();
                    EditorGUILayout.LabelField(string.Empty, GUILayout.Width(10f));
                    GUILayout.Label($"id {i + 1}", GUILayout.Width(30f));
                    // Reading by "id{i+1}" depends on the contiguous key layout kept by the add
                    // and remove branches.
                    var adId = EditorGUILayout.TextField(adConfigs[adType][$"id{i + 1}"]);
                    if (adId != adConfigs[adType][$"id{i + 1}"])
                    {
                        adConfigs[adType][$"id{i + 1}"] = adId;
                        saveSdkConfig();
                    }
                    EditorGUILayout.LabelField(string.Empty, GUILayout.Width(5f));
                    if (GUILayout.Button("Remove", GUILayout.Width(80f)))
                    {
                        var ids = adConfigs[adType];
                        ids.Remove($"id{i + 1}");
                        // Shifts the later ids down to close the gap. Removing id2 from id1..id4:
                        // j=3 moves id3 to id2, j=4 moves id4 to id3, and j=5 stops since "id5" is
                        // absent, leaving id1..id3.
                        for (var j = i + 2; ids.ContainsKey($"id{j}"); j++)
                        {
                            ids[$"id{j - 1}"] = ids[$"id{j}"];
                            ids.Remove($"id{j}");
                        }
                        saveSdkConfig();
                        EditorGUILayout.EndHorizontal();
                        // Stops drawing the remaining rows after the dictionary has changed; the
                        // ad type's vertical box is closed below the loop.
                        break;
                    }
                    EditorGUILayout.EndHorizontal();
                }
                EditorGUILayout.EndVertical();
            }
            EditorGUILayout.Space();
            EditorGUILayout.BeginHorizontal("box");
            EditorGUILayout.LabelField(string.Empty, GUILayout.Width(6f));
            GUILayout.Label("Input NewAdType:", GUILayout.Width(140f));
            newKey = EditorGUILayout.TextField(newKey);
            EditorGUILayout.LabelField(string.Empty, GUILayout.Width(5f));
            if (GUILayout.Button("Add AdType", GUILayout.Width(80f)))
            {
                // An empty or already present name shows a dialog instead; newKey is cleared only
                // when the add succeeds.
                if (!string.IsNullOrEmpty(newKey) && !adConfigs.ContainsKey(newKey))
                {
                    adConfigs.Add(newKey, new Dictionary<string, string>());
                    newKey = "";
                    saveSdkConfig();
                }
                else
                {
                    EditorUtility.DisplayDialog("Invalid Entry", "The key must be unique and not empty.", "OK");
                }
            }
            EditorGUILayout.EndHorizontal();
            EditorGUILayout.EndVertical();
        }

        /// <summary>
        /// Creates the target folder if needed, then overwrites the file with the whole static
        /// config serialized by LitJson.
        /// </summary>
        public void saveSdkConfig()
        {
            string directoryPath = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            File.WriteAllText(filePath, JsonMapper.ToJson(sdkConfig));
            Debug.Log($"saveSdkConfig success: {filePath}");
        }

        private void LoadConfig()
        {
            if (File.Exists(filePath))
            {
                string json = File.ReadAllText(filePath);
                try
                {
                    // On a parse failure the error is only logged and sdkConfig keeps its previous
                    // value.
                    sdkConfig = JsonMapper.ToObject<SdkConfig>(json);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Failed to deserialize JSON: {ex.Message}");
                }
            }
            else
            {
                Debug.Log($"Config file not found: {filePath}");
            }
        }

        /// <summary>
        /// Does nothing when no window reference is held; otherwise closes it and clears the
        /// reference so a later open fetches a fresh one.
        /// </summary>
        public static void CloseWindow()
        {
            if (qGSDKEditorWindow != null)
            {
                qGSDKEditorWindow.Close();
                qGSDKEditorWindow = null;
            }
        }

    }
}
