// Stand-in for AssetStudio's FileReader (AssetStudio is not served by any registry): opens a file and tells
// its kind from the signature, as FirstBundleHandler and AssetBundleText ask it.
using System.IO;
using System.Text;

namespace AssetStudio
{
    public class FileReader : BinaryReader
    {
        public FileType FileType;

        public FileReader(string path) : base(File.OpenRead(path))
        {
            byte[] head = ReadBytes(20);
            BaseStream.Position = 0;
            string signature = Encoding.ASCII.GetString(head).Split('\0')[0];
            // Gzip and Brotli files fall to the default here; AssetStudio detects them.
            switch (signature)
            {
                case "UnityWebData1.0":
                    FileType = FileType.WebFile;
                    break;
                case "UnityFS":
                case "UnityWeb":
                case "UnityRaw":
                case "UnityArchive":
                    FileType = FileType.BundleFile;
                    break;
                default:
                    // the AssetsTools.NET stand-in's serialized files are JSON objects
                    FileType = head.Length > 0 && head[0] == '{' ? FileType.AssetsFile : FileType.ResourceFile;
                    break;
            }
        }
    }
}
