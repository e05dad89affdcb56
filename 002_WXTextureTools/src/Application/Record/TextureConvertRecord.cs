using System;
using System.Collections.Generic;
using LitJson;
using System.IO;
using WXTextureTools.Application.utils;
using wxlog;

namespace WXTextureTools.Application.Record
{
    class TextureConvertRecord
    {
        private string recordDir;

        private string dealsFileRecordPath;

        private Dictionary<string, JSON_TextFileRecordFileInfo> filesHashMap = new Dictionary<string, JSON_TextFileRecordFileInfo>();

        public TextureConvertRecord(string recordDir)
        {
            this.recordDir = recordDir;
            this.dealsFileRecordPath = this.recordDir + CONST.DS + "JSDEALSFILERECORD.json";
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
                "TextureConvertRecord readAllRecord",
                text
            });
            try
            {
                JSON_TextFileRecord jSON_TextFileRecord = JsonMapper.ToObject<JSON_TextFileRecord>(text);
                if (jSON_TextFileRecord != null)
                {
                    foreach (JSON_TextFileRecordFileInfo current in jSON_TextFileRecord.files)
                    {
                        if (!this.filesHashMap.ContainsKey(current.name))
                        {
                            this.filesHashMap.Add(current.name, current);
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
            JSON_TextFileRecord jSON_TextFileRecord = new JSON_TextFileRecord
            {
                timestamp = 0,
                files = new List<JSON_TextFileRecordFileInfo>()
            };
            foreach (KeyValuePair<string, JSON_TextFileRecordFileInfo> current in this.filesHashMap)
            {
                jSON_TextFileRecord.files.Add(current.Value);
            }
            string text = JsonMapper.ToJson(jSON_TextFileRecord);
            WXLogger.log(new object[]
            {
                "TextureConvertRecord save",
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

        public JSON_TextFileRecordFileInfo getRecord(string name)
        {
            if (this.filesHashMap.ContainsKey(name))
            {
                return this.filesHashMap[name];
            }
            return null;
        }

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
