using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using WXTextureTools.Application.FirstBundle;
using WXTextureTools.Application.Texture;
using WXTextureTools.Application.utils;
using wxlog;

namespace WXTextureTools.Application.Record
{
    class BundlePicRecord
    {
        private string recordDir;

        private string dealsFileRecordPath;

        private Dictionary<string, JSON_DealsFileRecordFileInfo> filesHashMap = new Dictionary<string, JSON_DealsFileRecordFileInfo>();

        private bool rule = true;

        public BundlePicRecord(string recordDir, string recodeFile = "DEALSFILERECORD.json")
        {
            this.recordDir = recordDir;
            this.dealsFileRecordPath = this.recordDir + CONST.DS + recodeFile;
            this.initFile();
            this.readAllRecord();
        }

        public string getDealsFileRecordPath()
        {
            return this.dealsFileRecordPath;
        }

        private void initFile()
        {
            WXLogger.log(new object[]
            {
                "BundlePicRecord initFile",
                this.dealsFileRecordPath
            });
            if (!Directory.Exists(this.recordDir))
            {
                WXLogger.log("BundlePicRecord initFile Directory");
                Directory.CreateDirectory(this.recordDir);
            }
            if (!System.IO.File.Exists(this.dealsFileRecordPath))
            {
                WXLogger.log("BundlePicRecord initFile File");
                using (FileStream fileStream = new FileStream(this.dealsFileRecordPath, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter streamWriter = new StreamWriter(fileStream))
                    {
                        streamWriter.Write("");
                    }
                }
            }
        }

        private void readAllRecord()
        {
            this.filesHashMap.Clear();
            string text = "";
            using (FileStream fileStream = new FileStream(this.dealsFileRecordPath, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    text = streamReader.ReadToEnd();
                }
            }
            WXLogger.log(new object[]
            {
                "BundlePicRecord readAllRecord",
                text
            });
            try
            {
                JSON_DealsFileRecord jSON_DealsFileRecord = JsonMapper.ToObject<JSON_DealsFileRecord>(text);
                if (jSON_DealsFileRecord != null)
                {
                    foreach (JSON_DealsFileRecordFileInfo current in jSON_DealsFileRecord.files)
                    {
                        this.filesHashMap.Add(current.path, current);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public string[] findTextInSomeBundles(string text)
        {
            List<string> list = new List<string>();
            foreach (KeyValuePair<string, JSON_DealsFileRecordFileInfo> current in this.filesHashMap)
            {
                foreach (JSON_DealsFileTextureInfo current2 in current.Value.textures)
                {
                    string text2 = WebUtility.UrlDecode(current2.name);
                    if (text2 == text)
                    {
                        list.Add(current.Value.path);
                        break;
                    }
                }
            }
            return list.ToArray();
        }

        public string getBundleDstPath(string path)
        {
            if (!this.filesHashMap.ContainsKey(path))
            {
                return null;
            }
            return this.filesHashMap[path].dstPath;
        }

        public void useRule(bool used)
        {
            this.rule = used;
        }

        public void save()
        {
            JSON_DealsFileRecord jSON_DealsFileRecord = new JSON_DealsFileRecord
            {
                timestamp = 0,
                files = new List<JSON_DealsFileRecordFileInfo>()
            };
            foreach (KeyValuePair<string, JSON_DealsFileRecordFileInfo> current in this.filesHashMap)
            {
                jSON_DealsFileRecord.files.Add(current.Value);
            }
            string text = JsonMapper.ToJson(jSON_DealsFileRecord);
            WXLogger.log(new object[]
            {
                "BundlePicRecord save",
                text
            });
            using (FileStream fileStream = new FileStream(this.dealsFileRecordPath, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.Write(text);
                }
            }
        }

        public void recordFileDone(AssetBundleText text)
        {
            string originPath = text.getOriginPath();
            JSON_DealsFileRecordFileInfo jSON_DealsFileRecordFileInfo = new JSON_DealsFileRecordFileInfo
            {
                path = originPath,
                dstPath = text.getDstPath(),
                md5 = Utils.GetMd5FromFile(originPath),
                textures = text.getTextureInfos()
            };
            if (this.filesHashMap.ContainsKey(originPath))
            {
                this.filesHashMap[originPath] = jSON_DealsFileRecordFileInfo;
            }
            else
            {
                this.filesHashMap.Add(originPath, jSON_DealsFileRecordFileInfo);
            }
        }

        public void recordFileDone(FirstBundleHandler handler)
        {
            string originPath = handler.getOriginPath();
            JSON_DealsFileRecordFileInfo jSON_DealsFileRecordFileInfo = new JSON_DealsFileRecordFileInfo
            {
                path = originPath,
                dstPath = handler.getDstPath(),
                md5 = Utils.GetMd5FromFile(originPath),
                textures = handler.getTextureInfos()
            };
            if (this.filesHashMap.ContainsKey(originPath))
            {
                this.filesHashMap[originPath] = jSON_DealsFileRecordFileInfo;
            }
            else
            {
                this.filesHashMap.Add(originPath, jSON_DealsFileRecordFileInfo);
            }
        }

        public bool fileIsDone(string path)
        {
            if (!this.rule)
            {
                return false;
            }
            JSON_DealsFileRecordFileInfo jSON_DealsFileRecordFileInfo = this.filesHashMap.ContainsKey(path) ? this.filesHashMap[path] : null;
            if (jSON_DealsFileRecordFileInfo != null)
            {
                if (!System.IO.File.Exists(path))
                {
                    return false;
                }
                byte[] bytes = File.ReadAllBytes(path);
                string md5Str = Utils.GetMd5Str(bytes);
                if (jSON_DealsFileRecordFileInfo.md5.Equals(md5Str))
                {
                    return true;
                }
            }
            return false;
        }

        public JSON_DealsFileTextureInfo[] loadTextList()
        {
            List<JSON_DealsFileTextureInfo> list = new List<JSON_DealsFileTextureInfo>();
            foreach (KeyValuePair<string, JSON_DealsFileRecordFileInfo> current in this.filesHashMap)
            {
                foreach (JSON_DealsFileTextureInfo current2 in current.Value.textures)
                {
                    bool flag = false;
                    foreach (JSON_DealsFileTextureInfo current3 in list)
                    {
                        if (current3.name == current2.name)
                        {
                            flag = true;
                            break;
                        }
                    }
                    if (!flag)
                    {
                        list.Add(current2);
                    }
                }
            }
            return list.ToArray();
        }
    }
}
