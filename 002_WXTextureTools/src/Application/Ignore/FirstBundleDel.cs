/*
 * Reads a list of paths from fbslimConfig.txt in the data directory once, during construction, and
 * reports whether a given path is in that list. Lines starting with '!' are skipped, and each
 * other non-blank line is one entry. The rule is active only when at least one entry was loaded,
 * so a missing or empty file makes needDel return false for every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WXTextureTools.Application.utils;
using wxlog;

namespace WXTextureTools.Application.Ignore
{
    class FirstBundleDel
    {
        private string delFilePath;
        /// <summary>
        /// Set to true only by loadData, and only when the file gave at least one entry.
        /// </summary>
        private bool useRule = false;
        private List<string> delFiles = new List<string>();
        public FirstBundleDel(string dataDir)
        {
            this.delFilePath = dataDir + CONST.DS + "fbslimConfig.txt";
            WXLogger.log("FirstBundleDel", delFilePath);
            loadData();
        }

        public bool isUseRule()
        {
            return useRule;
        }

        public bool needDel(string path)
        {
            if (!useRule)
            {
                return false;
            }

            // The whole line is compared case-sensitively and without trimming, so an entry with a
            // trailing space never matches.
            if (delFiles.Contains(path)) {
                return true;
            }
            return false;
        }

        private void loadData()
        {
            if (!File.Exists(delFilePath))
            {
                return;
            }

            String content = String.Empty;
            using (FileStream fs = new FileStream(delFilePath, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    content = sr.ReadToEnd();
                }
            }

            // Splitting on both characters with RemoveEmptyEntries handles LF and CRLF files
            // alike: "a\r\nb" gives "a" and "b".
            String[] arr_row = content.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < arr_row.Length; i++)
            {
                String row = arr_row[i];
                if (String.IsNullOrWhiteSpace(row) || row.Length <= 0)
                {
                    continue;
                }
                if (row[0] == '!')   // 注释
                {
                    continue;
                }
                else
                {
                    delFiles.Add(row);
                }

            }

            if (delFiles.Count == 0)
            {
                useRule = false;
            } else
            {
                useRule = true;
            }

            WXLogger.log("delFiles", delFiles.ToArray());
        }
    }
}
