// Stand-in for AssetStudio's WebFile (AssetStudio is not served by any registry): reads a UnityWebData1.0 file
// (the WebGL first data file): signature, uint32 header length, entries (offset, size, path length, path), data.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AssetStudio
{
    public class StreamFile
    {
        public string fileName;
        public Stream stream;
    }

    public class WebFile
    {
        public class WebData
        {
            public string path;
            public byte[] pathBytes;
        }

        public byte[] startBytes;
        public List<StreamFile> fileList = new List<StreamFile>();
        public List<WebData> dataList = new List<WebData>();

        public WebFile(FileReader reader)
        {
            reader.BaseStream.Position = 0;
            startBytes = reader.ReadBytes(16); // "UnityWebData1.0\0"
            int headerLength = reader.ReadInt32();
            while (reader.BaseStream.Position < headerLength)
            {
                int offset = reader.ReadInt32();
                int size = reader.ReadInt32();
                WebData data = new WebData();
                data.pathBytes = reader.ReadBytes(reader.ReadInt32());
                data.path = Encoding.UTF8.GetString(data.pathBytes);
                dataList.Add(data);

                long next = reader.BaseStream.Position;
                reader.BaseStream.Position = offset;
                fileList.Add(new StreamFile { fileName = Path.GetFileName(data.path), stream = new MemoryStream(reader.ReadBytes(size)) });
                reader.BaseStream.Position = next;
            }
        }
    }
}
