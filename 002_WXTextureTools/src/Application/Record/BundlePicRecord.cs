/*
 * Keeps a JSON record, DEALSFILERECORD.json by default, of processed bundle files: for each source
 * path, its output path, MD5 and texture list. The constructor creates the directory and an empty
 * file if needed, then loads existing entries into a map keyed by source path. recordFileDone adds
 * or replaces entries in memory, and fileIsDone compares a file's current MD5 with the stored one
 * so unchanged files can be skipped. save writes the whole map back, and nothing reaches disk
 * until it is called.
 */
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

        /// <summary>
        /// Keyed by the source path exactly as passed in; lookups do no path normalising.
        /// </summary>
        private Dictionary<string, JSON_DealsFileRecordFileInfo> filesHashMap = new Dictionary<string, JSON_DealsFileRecordFileInfo>();

        /// <summary>
        /// When false, fileIsDone reports every file as not done, which forces reprocessing; the
        /// other queries are unaffected.
        /// </summary>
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
                // Creates a zero-length file so readAllRecord can open it on the first run.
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
            string json = "";
            using (FileStream fileStream = new FileStream(this.dealsFileRecordPath, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    json = streamReader.ReadToEnd();
                }
            }
            WXLogger.log(new object[]
            {
                "BundlePicRecord readAllRecord",
                json
            });
            // Any exception from parsing or from Add, including one caused by a path listed twice,
            // is swallowed, and the map keeps only the entries added before it. An empty or
            // unparsable file therefore leaves the map empty.
            try
            {
                JSON_DealsFileRecord record = JsonMapper.ToObject<JSON_DealsFileRecord>(json);
                if (record != null)
                {
                    foreach (JSON_DealsFileRecordFileInfo fileInfo in record.files)
                    {
                        this.filesHashMap.Add(fileInfo.path, fileInfo);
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
            foreach (KeyValuePair<string, JSON_DealsFileRecordFileInfo> entry in this.filesHashMap)
            {
                foreach (JSON_DealsFileTextureInfo texture in entry.Value.textures)
                {
                    // Stored names are URL-decoded before the exact comparison, so 'ui%2Ficon.png'
                    // matches 'ui/icon.png'. The break adds each bundle at most once.
                    string decodedName = WebUtility.UrlDecode(texture.name);
                    if (decodedName == text)
                    {
                        list.Add(entry.Value.path);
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
            // The timestamp is always written as 0, and entries are written in dictionary
            // enumeration order.
            JSON_DealsFileRecord record = new JSON_DealsFileRecord
            {
                timestamp = 0,
                files = new List<JSON_DealsFileRecordFileInfo>()
            };
            foreach (KeyValuePair<string, JSON_DealsFileRecordFileInfo> entry in this.filesHashMap)
            {
                record.files.Add(entry.Value);
            }
            string json = JsonMapper.ToJson(record);
            WXLogger.log(new object[]
            {
                "BundlePicRecord save",
                json
            });
            // FileMode.Create truncates the file, so afterwards it holds exactly the current map.
            using (FileStream fileStream = new FileStream(this.dealsFileRecordPath, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.Write(json);
                }
            }
        }

        public void recordFileDone(AssetBundleText text)
        {
            string originPath = text.getOriginPath();
            // The MD5 is taken from the source file as it is when this runs, and fileIsDone later
            // compares against that value.
            JSON_DealsFileRecordFileInfo fileInfo = new JSON_DealsFileRecordFileInfo
            {
                path = originPath,
                dstPath = text.getDstPath(),
                md5 = Utils.GetMd5FromFile(originPath),
                textures = text.getTextureInfos()
            };
            // An existing entry for the same source path is replaced, so the latest call's output
            // path and textures win.
            if (this.filesHashMap.ContainsKey(originPath))
            {
                this.filesHashMap[originPath] = fileInfo;
            }
            else
            {
                this.filesHashMap.Add(originPath, fileInfo);
            }
        }

        public void recordFileDone(FirstBundleHandler handler)
        {
            // Does the same bookkeeping as the AssetBundleText overload, taking the fields from a
            // FirstBundleHandler instead.
            string originPath = handler.getOriginPath();
            JSON_DealsFileRecordFileInfo fileInfo = new JSON_DealsFileRecordFileInfo
            {
                path = originPath,
                dstPath = handler.getDstPath(),
                md5 = Utils.GetMd5FromFile(originPath),
                textures = handler.getTextureInfos()
            };
            if (this.filesHashMap.ContainsKey(originPath))
            {
                this.filesHashMap[originPath] = fileInfo;
            }
            else
            {
                this.filesHashMap.Add(originPath, fileInfo);
            }
        }

        public bool fileIsDone(string path)
        {
            if (!this.rule)
            {
                return false;
            }
            // A file counts as done only when rules are on, an entry exists, the file still
            // exists, and its MD5 string exactly equals the stored one. This relies on
            // Utils.GetMd5FromFile and Utils.GetMd5Str giving the same string for the same bytes.
            // Any edit to the file makes it not done.
            JSON_DealsFileRecordFileInfo fileInfo = this.filesHashMap.ContainsKey(path) ? this.filesHashMap[path] : null;
            if (fileInfo != null)
            {
                if (!System.IO.File.Exists(path))
                {
                    return false;
                }
                byte[] bytes = File.ReadAllBytes(path);
                string md5Str = Utils.GetMd5Str(bytes);
                if (fileInfo.md5.Equals(md5Str))
                {
                    return true;
                }
            }
            return false;
        }

        public JSON_DealsFileTextureInfo[] loadTextList()
        {
            List<JSON_DealsFileTextureInfo> list = new List<JSON_DealsFileTextureInfo>();
            foreach (KeyValuePair<string, JSON_DealsFileRecordFileInfo> entry in this.filesHashMap)
            {
                foreach (JSON_DealsFileTextureInfo texture in entry.Value.textures)
                {
                    // Deduplicates by the raw stored name across all bundles and keeps the first
                    // texture seen in map order. Later textures with the same name are dropped
                    // even if their size or format differ. The linear scan makes this quadratic in
                    // the texture count.
                    bool found = false;
                    foreach (JSON_DealsFileTextureInfo listed in list)
                    {
                        if (listed.name == texture.name)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        list.Add(texture);
                    }
                }
            }
            return list.ToArray();
        }
    }
}
