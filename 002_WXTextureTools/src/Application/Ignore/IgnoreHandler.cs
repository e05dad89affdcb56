/*
 * Reads bundlerIgnore.txt from the data directory into rule lists that decide which bundles and
 * textures are skipped and whether the first bundle is handled. The constructor loads the file at
 * once. needIgnore and needTextIgnore then do exact, case-sensitive list lookups. cancelRule
 * switches every query to its no-rule answer: nothing is ignored and the first bundle is handled.
 * With no file, all lists stay empty and the first bundle is handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WXTextureTools.Application.utils;
using wxlog;

namespace WXTextureTools.Application.Ignore
{
    /// <summary>
    /// 解析让WXA资源分析SDK忽略的输入规则
    /// </summary>
    class IgnoreHandler
    {
        private string ignoreFilePath;

        /// <summary>
        /// Defaults to true and changes only on '#' and '!#' lines. loadData does not reset it, so
        /// a reload keeps the last value unless the file sets it again.
        /// </summary>
        private bool dealFirstBundle = true;

        private List<String> ignore = new List<string>();

        private List<String> noneIgnore = new List<string>();

        private List<String> textIgnore = new List<string>();

        private List<String> textNoneIgnore = new List<string>();

        private bool useRule = true;

        public IgnoreHandler(string dataDir)
        {
            this.ignoreFilePath = dataDir + CONST.DS + "bundlerIgnore.txt";
            WXLogger.log("IgnoreHandler", this.ignoreFilePath);
            this.loadData();
        }

        public bool needDealFirstBundle()
        {
            // Returns true when rules are cancelled; otherwise it returns the flag set from the
            // file.
            return !this.useRule || this.dealFirstBundle;
        }

        public bool needTextIgnore(string pngName)
        {
            if (!this.useRule)
            {
                return false;
            }
            if (this.textIgnore.Contains(pngName))
            {
                return true;
            }
            return false;
        }

        public bool needIgnore(string path)
        {
            if (!this.useRule)
            {
                return false;
            }
            if (this.ignore.Contains(path))
            {
                return true;
            }
            return false;
        }

        public void cancelRule()
        {
            this.useRule = false;
        }

        public string[] getIgnoreBundles()
        {
            return this.ignore.ToArray();
        }

        public string[] getIgnoreTexts()
        {
            return this.textIgnore.ToArray();
        }

        public void loadData()
        {
            if (!System.IO.File.Exists(this.ignoreFilePath))
            {
                return;
            }
            string content = "";
            using (FileStream fileStream = new FileStream(this.ignoreFilePath, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    content = streamReader.ReadToEnd();
                }
            }
            // Splitting on either '\r' or '\n' with empty entries dropped makes CRLF and LF files
            // parse alike. Lines are not trimmed, so ' foo' is matched with its leading space.
            string[] rows = content.Split(new char[]
            {
                '\r',
                '\n'
            }, StringSplitOptions.RemoveEmptyEntries);
            this.ignore.Clear();
            this.noneIgnore.Clear();
            this.textIgnore.Clear();
            this.textNoneIgnore.Clear();
            for (int i = 0; i < rows.Length; i++)
            {
                string row = rows[i];
                if (!string.IsNullOrWhiteSpace(row))
                {
                    bool isTextureRule = false;
                    // '@' marks a texture rule only when something follows it, so a lone '@' is
                    // kept as a bundle path. After the prefix is stripped the same '!' and '#'
                    // checks apply, so '@#' and '@!#' also set the first-bundle flag.
                    if (row.Length > 1 && row[0] == '@')
                    {
                        isTextureRule = true;
                        row = row.Substring(1);
                    }
                    if (row.Length > 0 && row[0] == '!')
                    {
                        // '!#' turns first-bundle handling back on. Any other '!x' records x as an
                        // exception; for example, '@!a.png' adds 'a.png' to textNoneIgnore.
                        if (row.Equals("!#"))
                        {
                            this.dealFirstBundle = true;
                        }
                        else
                        {
                            if (isTextureRule)
                            {
                                this.textNoneIgnore.Add(row.Substring(1));
                            }
                            else
                            {
                                this.noneIgnore.Add(row.Substring(1));
                            }
                        }
                    }
                    else if (row.Equals("#"))          // 不处理一包，仅仅处理敏感图资源
                    {
                        this.dealFirstBundle = false;
                    }
                    else
                    {
                        // Plain lines are stored as exact names: 'ui/main.bundle' goes to ignore,
                        // and '@icon.png' goes to textIgnore as 'icon.png'.
                        if (isTextureRule)
                        {
                            this.textIgnore.Add(row);
                        }
                        else
                        {
                            this.ignore.Add(row);
                        }
                    }
                }
            }
            WXLogger.log("dealFirstBundle", this.dealFirstBundle);
            WXLogger.log("ignore", this.ignore.ToArray());
            WXLogger.log("noneIgnore", this.noneIgnore.ToArray());
            WXLogger.log("textIgnore", this.textIgnore.ToArray());
            WXLogger.log("textNoneIgnore", this.textNoneIgnore.ToArray());
        }
    }
}
