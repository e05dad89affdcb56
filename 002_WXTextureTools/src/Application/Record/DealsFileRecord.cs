/*
 * Plain classes that LitJson maps to and from the processed-bundle record file: a list of files,
 * each with its source path, output path, MD5 and the textures it contained.
 */
using System.Collections.Generic;

namespace WXTextureTools.Application.Record
{
    class JSON_DealsFileRecord
    {
        public int timestamp;
        public List<JSON_DealsFileRecordFileInfo> files = new List<JSON_DealsFileRecordFileInfo>();
    }

    class JSON_DealsFileRecordFileInfo
    {
        public string path = "";

        public string dstPath = "";

        public string md5 = "";

        public List<JSON_DealsFileTextureInfo> textures = new List<JSON_DealsFileTextureInfo>();
    }

    class JSON_DealsFileTextureInfo
    {
        public int width;
        public int height;

        public string name = "";

        public string astc = "8x8";

        public string limittype = "";
    }
}
