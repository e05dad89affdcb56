/*
 * LitJson shape for a per-texture record: its size, one flag per output format, the texture name,
 * its source PNG path, and a colour space that starts as Gamma.
 */
using System.Collections.Generic;

namespace WXTextureTools.Application.Record
{
    class JSON_TextFileRecord
    {
        public int timestamp;
        public List<JSON_TextFileRecordFileInfo> files = new List<JSON_TextFileRecordFileInfo>();
    }

    class JSON_TextFileRecordFileInfo
    {
        public int width;
        public int height;
        public bool astc;
        public bool dxt;
        public bool etc;
        public bool pngmin;
        public bool lpng;
        public bool lpngmin;

        public string name = "";

        public string originPngPath = "";

        public string colorSpace = "Gamma";
    }
}
