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
            string text = "";
            using (FileStream fileStream = new FileStream(this.ignoreFilePath, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    text = streamReader.ReadToEnd();
                }
            }
            string[] array = text.Split(new char[]
            {
                '\r',
                '\n'
            }, StringSplitOptions.RemoveEmptyEntries);
            this.ignore.Clear();
            this.noneIgnore.Clear();
            this.textIgnore.Clear();
            this.textNoneIgnore.Clear();
            for (int i = 0; i < array.Length; i++)
            {
                string text2 = array[i];
                if (!string.IsNullOrWhiteSpace(text2))
                {
                    bool flag = false;
                    if (text2.Length > 1 && text2[0] == '@')
                    {
                        flag = true;
                        text2 = text2.Substring(1);
                    }
                    if (text2.Length > 0 && text2[0] == '!')
                    {
                        if (text2.Equals("!#"))
                        {
                            this.dealFirstBundle = true;
                        }
                        else
                        {
                            if (flag)
                            {
                                this.textNoneIgnore.Add(text2.Substring(1));
                            }
                            else
                            {
                                this.noneIgnore.Add(text2.Substring(1));
                            }
                        }
                    }
                    else if (text2.Equals("#"))          // 不处理一包，仅仅处理敏感图资源
                    {
                        this.dealFirstBundle = false;
                    }
                    else
                    {
                        if (flag)
                        {
                            this.textIgnore.Add(text2);
                        }
                        else
                        {
                            this.ignore.Add(text2);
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
