using System;
using System.Collections.Generic;
using LitJson;
using System.IO;
using WXTextureTools.Application.utils;
using wxlog;

namespace WXTextureTools.Application.Record
{
    /// <summary>
    /// Keeps one JSON_TextFileRecordFileInfo per name, read from JSDEALSFILERECORD.json in
    /// recordDir when constructed. Changes stay in memory until save() rewrites the whole file.
    /// </summary>
    class TextureConvertRecord
    {
        private string recordDir;

        private string dealsFileRecordPath;

        private Dictionary<string, JSON_TextFileRecordFileInfo> filesHashMap = new Dictionary<string, JSON_TextFileRecordFileInfo>();

        public TextureConvertRecord(string recordDir)
        {
            this.recordDir = recordDir;
            this.dealsFileRecordPath = this.recordDir + CONST.DS + "JSDEALSFILERECORD.json";
            // Must run before readAllRecord, which opens the file with FileMode.Open and would
            // throw if the file did not exist yet.
            this.initFile();
            this.readAllRecord();
        }

        private void initFile()
        {
            WXLogger.log(new object[]
            {
                "TextureConvertRecord initFile",
                this.dealsFileRecordPath
            });
            if (!Directory.Exists(this.recordDir))
            {
                WXLogger.log("TextureConvertRecord initFile Directory");
                Directory.CreateDirectory(this.recordDir);
            }
            if (!System.IO.File.Exists(this.dealsFileRecordPath))
            {
                WXLogger.log("TextureConvertRecord initFile File");
                using (FileStream fileStream = new FileStream(this.dealsFileRecordPath, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter streamWriter = new StreamWriter(fileStream))
                    {
                        // A new record file is empty. Parsing it fails or gives null, so the map
                        // simply starts empty.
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
                "TextureConvertRecord readAllRecord",
                json
            });
            // Any parse failure is swallowed and leaves the map empty or partly filled. The next
            // save() then overwrites the file with only what is in memory.
            try
            {
                JSON_TextFileRecord record = JsonMapper.ToObject<JSON_TextFileRecord>(json);
                if (record != null)
                {
                    foreach (JSON_TextFileRecordFileInfo fileInfo in record.files)
                    {
                        // If the file holds duplicate names, the first one wins.
                        if (!this.filesHashMap.ContainsKey(fileInfo.name))
                        {
                            this.filesHashMap.Add(fileInfo.name, fileInfo);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void save()
        {
            JSON_TextFileRecord record = new JSON_TextFileRecord
            {
                timestamp = 0,
                files = new List<JSON_TextFileRecordFileInfo>()
            };
            foreach (KeyValuePair<string, JSON_TextFileRecordFileInfo> entry in this.filesHashMap)
            {
                record.files.Add(entry.Value);
            }
            string json = JsonMapper.ToJson(record);
            WXLogger.log(new object[]
            {
                "TextureConvertRecord save",
                json
            });
            // FileMode.Create truncates the file, so entries missing from the map are dropped from
            // disk.
            using (FileStream fileStream = new FileStream(this.dealsFileRecordPath, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.Write(json);
                }
            }
        }

        public JSON_TextFileRecordFileInfo getRecord(string name)
        {
            if (this.filesHashMap.ContainsKey(name))
            {
                return this.filesHashMap[name];
            }
            return null;
        }

        /// <summary>
        /// Keyed by info.name. A later record with the same name replaces the earlier one.
        /// </summary>
        public void setRecord(JSON_TextFileRecordFileInfo info)
        {
            if (this.filesHashMap.ContainsKey(info.name))
            {
                this.filesHashMap[info.name] = info;
            }
            else
            {
                this.filesHashMap.Add(info.name, info);
            }
        }
    }
}
