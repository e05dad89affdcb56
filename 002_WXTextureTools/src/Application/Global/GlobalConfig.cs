/*
 * Holds user-level settings from wxAssetsTools.conf in the given data directory, in one static
 * dictionary shared by the whole process. LoadConfig reads the file if it exists and passes
 * non-empty text to ParseConfContent, which stores each key = value line. GetConfig then looks
 * keys up and returns null for unknown ones. LoadConfig must run before GetConfig can return
 * anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WXTextureTools.Application.utils;

namespace WXTextureTools.Application.Global
{
    /// <summary>
    /// 记录用户级别的配置
    /// </summary>
    public class GlobalConfig
    {
        /// <summary>
        /// This map is never cleared, so a second LoadConfig adds to and overwrites the entries
        /// from the first instead of replacing them.
        /// </summary>
        private static Dictionary<string, string> Configs = new Dictionary<string, string>();

        /// <summary>
        /// 加载配置文件
        /// </summary>
        /// <param name="dataDir">Database路径</param>
        public static void LoadConfig(string dataDir)
        {
            string confPath = dataDir + CONST.DS + "wxAssetsTools.conf";
            if (File.Exists(confPath))
            {
                String content = String.Empty;
                using (FileStream fs = new FileStream(confPath, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        content = sr.ReadToEnd();
                    }
                }

                if (!string.IsNullOrEmpty(content))
                {
                    ParseConfContent(content);
                }
            }
        }

        /// <summary>
        /// 获取配置信息
        /// </summary>
        /// <param name="key">配置信息Key</param>
        public static string GetConfig(string key)
        {
            if (Configs.ContainsKey(key))
            {
                return Configs[key];
            }
            return null;
        }

        /// <summary>
        /// 解析配置文本
        /// </summary>
        /// <param name="content">配置文本，每行以 key = value 的方式存储</param>
        private static void ParseConfContent(string content)
        {
            // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, and the Trim calls
            // below strip it.
            string[] rows = content.Split('\n');
            for (int i = 0; i < rows.Length; i++)
            {
                string row = rows[i];
                if (string.IsNullOrEmpty(row))
                {
                    continue;
                }

                // A limit of 2 splits only at the first '=', so 'path = a=b' stores key 'path'
                // with value 'a=b'. Lines without '=' are skipped, and a repeated key keeps its
                // last value.
                string[] arr = row.Split(new char[] { '=' }, 2);
                if (arr.Length >= 2)
                {
                    Configs[arr[0].Trim()] = arr[1].Trim();
                }
            }
        }
    }
}
