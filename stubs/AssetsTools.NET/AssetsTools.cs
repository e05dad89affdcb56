// Plain stand-in for AssetsTools.NET (not served by any registry): only the members WXTextureTools calls
// (TextureBase, FirstBundleText, AssetBundleText), reading and writing the simple formats below.
//
// Serialized assets file: UTF-8 JSON
//   {"unityVersion": "2019.4.40f1", "assets": [{"pathId": 1, "classId": 28, "fields": {"m_Name": "hero",
//    "m_Width": 4, "m_Height": 4, "m_TextureFormat": 4, "m_MipCount": 1, "m_IsReadable": false,
//    "image data": "<base64 of the pixel bytes, rows bottom first>"}}]}
//   (classId 28 = Texture2D; m_TextureFormat holds Unity's TextureFormat numbers, see Texture.cs)
// Bundle: the 8 bytes "UnityFS\0", one byte for compression (0 none, 3 LZ4 block), int32 little-endian length
//   of the uncompressed body, then the body (LZ4 compressed when the byte is 3), UTF-8 JSON
//   {"files": [{"name": "CAB-…", "assets": <a serialized assets file as above>},
//              {"name": "CAB-….resS", "bytes": "<base64>"}]}
// The class data file (classdata.tpk) must exist but its content is not used: these files carry their fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using K4os.Compression.LZ4;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AssetsTools.NET
{
    public class AssetsFileReader : BinaryReader
    {
        public AssetsFileReader(Stream stream) : base(stream) { }
    }

    public class AssetsFileWriter : BinaryWriter
    {
        public AssetsFileWriter(string path) : base(File.Open(path, FileMode.Create)) { }
        public AssetsFileWriter(Stream stream) : base(stream) { }
    }

    public class ClassPackageFile { }

    public class ClassDatabaseFile
    {
        public string unityVersion;
    }

    public class AssetTypeValueField
    {
        internal JToken token;

        internal AssetTypeValueField(JToken token)
        {
            this.token = token;
        }

        public AssetTypeValueField this[string name] => new AssetTypeValueField(token[name]);
        public int AsInt => (int)token;
        public string AsString => (string)token;
    }

    public class AssetFileInfo
    {
        internal JObject asset;

        public void SetNewData(AssetTypeValueField baseField)
        {
            asset["fields"] = baseField.token;
        }
    }

    public class AssetsFileMetadata
    {
        public string UnityVersion;
    }

    public class AssetsFile
    {
        internal JObject root;
        public AssetsFileMetadata Metadata;

        internal AssetsFile(JObject root)
        {
            this.root = root;
            Metadata = new AssetsFileMetadata { UnityVersion = (string)root["unityVersion"] };
        }

        public AssetFileInfo[] GetAssetsOfType(int classId)
        {
            return root["assets"].Where(a => (int)a["classId"] == classId).Select(a => new AssetFileInfo { asset = (JObject)a }).ToArray();
        }

        public void Write(AssetsFileWriter writer, long filePos)
        {
            // This stub writes the whole file as compact JSON and ignores filePos, whereas
            // AssetsTools.NET writes Unity's binary serialized-file format.
            writer.Write(Encoding.UTF8.GetBytes(root.ToString(Formatting.None)));
        }
    }

    public enum AssetBundleCompressionType
    {
        None,
        LZMA,
        LZ4
    }

    public class AssetBundleDirectoryInfo
    {
        internal JObject entry;

        public void SetNewData(AssetsFile file)
        {
            entry["assets"] = file.root;
        }
    }

    public class AssetBundleBlockAndDirInfo
    {
        public AssetBundleDirectoryInfo[] DirectoryInfos;
    }

    public class AssetBundleFile
    {
        private AssetsFileReader reader;
        internal JObject body;
        public AssetBundleBlockAndDirInfo BlockAndDirInfo;

        public void Read(AssetsFileReader reader)
        {
            this.reader = reader;
            if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "UnityFS\0")
            {
                throw new Exception("not a bundle");
            }
            byte compression = reader.ReadByte();
            byte[] data = new byte[reader.ReadInt32()];
            byte[] rest = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
            if (compression == 0)
            {
                data = rest;
            }
            else if (LZ4Codec.Decode(rest, 0, rest.Length, data, 0, data.Length) != data.Length)
            {
                throw new Exception("bad LZ4 body");
            }
            body = JObject.Parse(Encoding.UTF8.GetString(data));
            BlockAndDirInfo = new AssetBundleBlockAndDirInfo
            {
                DirectoryInfos = body["files"].Select(f => new AssetBundleDirectoryInfo { entry = (JObject)f }).ToArray()
            };
        }

        public List<string> GetAllFileNames()
        {
            return body["files"].Select(f => (string)f["name"]).ToList();
        }

        public void Write(AssetsFileWriter writer, long filePos)
        {
            Pack(writer, AssetBundleCompressionType.None);
        }

        public void Pack(AssetsFileWriter writer, AssetBundleCompressionType compType, bool blockDirAtEnd = true, object progress = null)
        {
            byte[] data = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            writer.Write(Encoding.ASCII.GetBytes("UnityFS\0"));
            // Only LZ4 is compressed here. LZMA is written uncompressed with flag 0, and
            // blockDirAtEnd and progress are ignored, unlike AssetsTools.NET, which also packs
            // LZMA.
            writer.Write((byte)(compType == AssetBundleCompressionType.LZ4 ? 3 : 0));
            writer.Write(data.Length);
            if (compType == AssetBundleCompressionType.LZ4)
            {
                byte[] packed = new byte[LZ4Codec.MaximumOutputSize(data.Length)];
                writer.Write(packed, 0, LZ4Codec.Encode(data, 0, data.Length, packed, 0, packed.Length));
            }
            else
            {
                writer.Write(data);
            }
        }

        public void Close()
        {
            reader.Close();
        }
    }
}

namespace AssetsTools.NET.Extra
{
    public enum AssetClassID
    {
        Texture2D = 28
    }

    public class AssetsFileInstance
    {
        public AssetsFile file;
    }

    public class BundleFileInstance
    {
        public string path;
        public AssetBundleFile file;
    }

    public class AssetsManager
    {
        private List<BundleFileInstance> bundles = new List<BundleFileInstance>();
        public ClassPackageFile ClassPackage;
        public ClassDatabaseFile ClassDatabase;

        public AssetsFileInstance LoadAssetsFile(string path, bool loadDeps)
        {
            // loadDeps is ignored here, while AssetsTools.NET loads dependencies when it is true.
            return new AssetsFileInstance { file = new AssetsFile(JObject.Parse(File.ReadAllText(path, Encoding.UTF8))) };
        }

        public BundleFileInstance LoadBundleFile(string path, bool unpackIfPacked)
        {
            BundleFileInstance inst = new BundleFileInstance { path = path, file = new AssetBundleFile() };
            // unpackIfPacked is ignored: the body is always decompressed on read, whereas
            // AssetsTools.NET leaves a packed bundle compressed when the flag is false.
            inst.file.Read(new AssetsFileReader(File.OpenRead(path)));
            bundles.Add(inst);
            return inst;
        }

        // null for an entry that is not a serialized assets file
        public AssetsFileInstance LoadAssetsFileFromBundle(BundleFileInstance inst, int index)
        {
            JObject assets = inst.file.body["files"][index]["assets"] as JObject;
            return assets == null ? null : new AssetsFileInstance { file = new AssetsFile((JObject)assets.DeepClone()) };
        }

        public AssetTypeValueField GetBaseField(AssetsFileInstance inst, AssetFileInfo info)
        {
            return new AssetTypeValueField(info.asset["fields"].DeepClone());
        }

        public void LoadClassPackage(string path)
        {
            File.ReadAllBytes(path);
            ClassPackage = new ClassPackageFile();
        }

        public void LoadClassDatabaseFromPackage(string version)
        {
            ClassDatabase = new ClassDatabaseFile { unityVersion = version };
        }

        /// <summary>
        /// The body is empty, since this stub keeps no list of loaded assets files; AssetsTools.NET
        /// unloads the assets files it loaded.
        /// </summary>
        public void UnloadAllAssetsFiles(bool clearCache)
        {
        }

        public void UnloadBundleFile(string path)
        {
            foreach (BundleFileInstance inst in bundles.FindAll(b => b.path == path))
            {
                inst.file.Close();
                bundles.Remove(inst);
            }
        }
    }
}
