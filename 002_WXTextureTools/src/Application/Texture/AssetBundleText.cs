/*
 * Rewrites the Texture2D assets inside a Unity asset bundle and writes the result to a new path.
 * The bundle is loaded with AssetsTools.NET, and each assets file in it is walked texture by
 * texture. Each texture gets a reference name built from its sanitised name plus a short MD5-based
 * hash, and that name decides what happens to it. export saves textures as PNG files and replaces
 * each pixel payload with a length-prefixed copy of its reference name. slim replaces selected
 * textures with a one-byte placeholder instead. Both then write the bundle with any changed assets
 * files, or copy the input unchanged when nothing changed, and pass the output to CompressLZ4.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using AssetsTools.NET.Texture;
using System.Text.RegularExpressions;
using AssetStudio;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.Record;
using WXTextureTools.Application.PhotoOutput;
using WXTextureTools.Application.Ignore;
using WXTextureTools.Application.FirstBundle;
using WXTextureTools.Application.utils;
using WXTextureTools.Application.UnityBridge;
using wxlog;

namespace WXTextureTools.Application.Texture
{
    /// <summary>
    /// Works on the bundle at the path given to TextureBase and reopens it from disk in every
    /// public method, so calls do not depend on each other, apart from the getters below.
    /// </summary>
    class AssetBundleText : TextureBase
    {
        /// <summary>
        /// Output bundle path; only export assigns it, so it stays null until export has been
        /// called.
        /// </summary>
        string dstPath;
        /// <summary>
        /// Per-texture records added by export for each texture written as PNG; the list is never
        /// cleared, so repeated export calls on one instance keep appending.
        /// </summary>
        List<JSON_DealsFileTextureInfo> texturesInfo = new List<JSON_DealsFileTextureInfo>();

        /// <summary>
        /// Filled only by printTextInfo, one entry per non-readable texture that has picture data.
        /// </summary>
        List<TextStruct> textlist = new List<TextStruct>();

        /// <summary>
        /// Fails fast with WXException when the bundle file does not exist, so every later method
        /// can assume the path was present at construction time.
        /// </summary>
        public AssetBundleText(string path, string classDataPath) : base(path, classDataPath) {
            if(!File.Exists(path))
            {
                throw new WXException("AssetBundleText file [" + path + "] is not Exists.");
            }
        }

        /// <summary>
        /// Returns null until export has run on this instance.
        /// </summary>
        public string getDstPath()
        {
            return dstPath;
        }

        /// <summary>
        /// Returns the live list rather than a copy, so changes made by a caller are seen by later
        /// export calls.
        /// </summary>
        public List<JSON_DealsFileTextureInfo> getTextureInfos()
        {
            return texturesInfo;
        }

        /// <summary>
        /// Replaces selected textures with a one-byte placeholder. A texture is chosen when
        /// fbDel.needDel accepts its reference name, or, when fbDel is not rule-based, when a conf
        /// entry matches its name and picture MD5. Writes the bundle to dstPath, or copies the
        /// input there unchanged when no texture was replaced.
        /// </summary>
        public void slim(JSON_SlimConf conf, FirstBundleDel fbDel, string dstPath)
        {
            AssetsTools.NET.Extra.AssetsManager am = new AssetsTools.NET.Extra.AssetsManager();
            BundleFileInstance inst = null;
            try
            {
                // Any load failure is reported as WXException naming the bundle, and the original
                // exception is dropped.
                inst = am.LoadBundleFile(path, true);
            }
            catch (Exception)
            {
                throw new WXException("AssetBundleText unpack failed [" + path + "]");
            }
            int total = 0;
            // The entry count drives the index i, which is used both to load each assets file and
            // to address DirectoryInfos[i] later, so both must follow the same order.
            int fileTotal = inst.file.GetAllFileNames().Count;
            try
            {
                for (int i = 0; i < fileTotal; i++)
                {
                    // Entries that yield no assets file (null) are left untouched and are not
                    // re-registered.
                    AssetsFileInstance fi = am.LoadAssetsFileFromBundle(inst, i);
                    if (fi != null)
                    {
                        // Called with this assets file's Unity version and the manager before any
                        // base field is read from it.
                        getAMClassData(fi.file.Metadata.UnityVersion, am);
                        foreach (AssetFileInfo assetInfo in fi.file.GetAssetsOfType((int)AssetClassID.Texture2D))
                        {
                            AssetTypeValueField baseField = am.GetBaseField(fi, assetInfo);

                            string name = baseField["m_Name"].AsString;
                            // Null or empty names become "emptyname", so such textures can still
                            // get a reference name.
                            if (string.IsNullOrEmpty(name))
                                name = "emptyname";

                            if (TextureBase.GetTextureNameLowercase())
                            {
                                name = name.ToLower();
                            }

                            int width = baseField["m_Width"].AsInt;
                            int height = baseField["m_Height"].AsInt;

                            // Pipes, slashes and '#' become underscores, e.g. "ui/icon|a#b"
                            // becomes "ui_icon_a_b"; export uses the same steps, so both methods
                            // derive the same name.
                            name = Regex.Replace(name, @"(\||/)", "_");
                            name = name.Replace('#', '_');
                       

                            TextureFile tf = TextureFile.ReadTextureFile(baseField);
                            // Readable textures are never changed here.
                            if (!tf.m_IsReadable)
                            {
                                var pictureData = tf.pictureData;
                                byte[] textureData;
                                try
                                {
                                    // A null result becomes an empty array so the hash below can
                                    // still run; an exception skips only this texture and leaves
                                    // it as it was.
                                    textureData = tf.GetTextureData(fi);
                                    if (textureData == null)
                                    {
                                        textureData = new byte[0];
                                    }
                                }
                                catch (Exception)
                                {
                                    WXLogger.log("AssetBundleText slim - GetTextureData.Exception", name);
                                    continue;
                                }
                                String blockSize = null;
                                String limitType = null;

                                String limitTypeSuffix = "";
                                // Dimensions that are not multiples of four set limitType "1",
                                // e.g. 30x32 gives 30 % 4 = 2; slim still processes such textures,
                                // and the flag only changes the hash.
                                if ((width % 4 != 0) || (height % 4 != 0))
                                {
                                    limitType = "1";
                                }
                                // 强制压缩
                                string forceAstcBlockSize = GetForceAstcBlockSize();
                                // A forced block size replaces whatever the texture's own format
                                // would give.
                                if (forceAstcBlockSize != null)
                                {
                                    blockSize = forceAstcBlockSize;
                                }
                                else
                                {
                                    // Only the four ASTC_RGB formats map to a block size; any
                                    // other format leaves blockSize null.
                                    switch ((AssetsTools.NET.Texture.TextureFormat)(tf.m_TextureFormat))
                                    {
                                        case AssetsTools.NET.Texture.TextureFormat.ASTC_RGB_4x4:
                                            blockSize = "4x4";
                                            break;
                                        case AssetsTools.NET.Texture.TextureFormat.ASTC_RGB_5x5:
                                            blockSize = "5x5";
                                            break;
                                        case AssetsTools.NET.Texture.TextureFormat.ASTC_RGB_6x6:
                                            blockSize = "6x6";
                                            break;
                                        case AssetsTools.NET.Texture.TextureFormat.ASTC_RGB_8x8:
                                            blockSize = "8x8";
                                            break;
                                        default:
                                            break;
                                    }
                                }

                            
                            
                                String fileNameHash = null;
                                // The plain case (no limit flag, and no block size or 8x8) hashes
                                // only the texture bytes. Any other combination appends the
                                // genASTCSuffix text to the bytes before hashing, so the same
                                // pixels under different variants get different names. Only the
                                // first eight characters of the MD5 string are kept.
                                if (limitType == null && (blockSize == null || blockSize == "8x8"))
                                {
                                    fileNameHash = Utils.GetMd5Str(textureData).Substring(0, 8);
                                }
                                else
                                {
                                    limitTypeSuffix = genASTCSuffix(blockSize, limitType);
                                    byte[] limitTypeSuffixData = System.Text.Encoding.Default.GetBytes(limitTypeSuffix);
                                    byte[] nTextureData = new byte[limitTypeSuffixData.Length + textureData.Length];
                                    Array.ConstrainedCopy(textureData, 0, nTextureData, 0, textureData.Length);
                                    Array.ConstrainedCopy(limitTypeSuffixData, 0, nTextureData, textureData.Length, limitTypeSuffixData.Length);
                                    fileNameHash = Utils.GetMd5Str(nTextureData).Substring(0, 8);
                                }

                                // E.g. name "hero" and hash "1a2b3c4d" give "hero.1a2b3c4d", the
                                // same form export produces for this texture.
                                String pngName = name + "." + fileNameHash;
                                WXLogger.log("AssetBundleText slim - pngName", pngName, textureData == null);
                                // 如果有，删除贴图，使用 元数据 删除
                                if (textureData != null && fbDel.needDel(pngName))
                                {
                                    // The placeholder keeps the original width and height but
                                    // holds a single zero byte, declared as ETC_RGB4 with one mip
                                    // level.
                                    byte[] empData = new byte[] { 0b00000000 };

                                    tf.SetTextureDataRaw(empData, width, height);
                                    tf.m_TextureFormat = (int)AssetsTools.NET.Texture.TextureFormat.ETC_RGB4;
                                    tf.m_MipMap = false;
                                    tf.m_MipCount = 1;

                                    tf.WriteTo(baseField);
                                    total++;
                                    // Stores the edited field tree as this asset's new data, so it
                                    // is used when the assets file is serialised; total counts
                                    // replacements and decides later whether a new bundle is
                                    // written.
                                    assetInfo.SetNewData(baseField);

                                    WXLogger.log("AssetBundleText slim - 1", pngName);
                                }
                                // 老式删除 - 为了兼容性
                                else if (!fbDel.isUseRule())
                                {
                                    // Only the first conf item whose name equals the texture name
                                    // is checked, because the outer loop breaks after it whatever
                                    // the outcome.
                                    foreach (JSON_SlimConfItem item in conf.list)
                                    {
                                        // 如果相等
                                        if (name.Equals(item.name))
                                        {
                                            bool isNext = false;
                                            // Textures without picture data cannot be matched by
                                            // MD5, so the search ends for this texture.
                                            if (pictureData == null || pictureData.Length == 0)
                                            {
                                                isNext = true;
                                            }
                                            if (isNext)
                                            {
                                                break;
                                            }
                                            // Matching uses the full MD5 of pictureData, not the
                                            // truncated hash of the texture bytes used for
                                            // pngName.
                                            String md5 = Utils.GetMd5Str(pictureData);

                                            foreach (String md5Item in item.md5)
                                            {
                                                if (md5Item.Equals(md5))
                                                {
                                                    isNext = true;
                                                    byte[] empData = new byte[] { 0b00000000 };
                                                    tf.SetTextureDataRaw(empData, width, height);
                                                    tf.m_TextureFormat = (int)AssetsTools.NET.Texture.TextureFormat.ETC_RGB4;
                                                    tf.m_MipMap = false;
                                                    tf.m_MipCount = 1;
                                                    tf.WriteTo(baseField);
                                                    total++;
                                                    assetInfo.SetNewData(baseField);

                                                    WXLogger.log("AssetBundleText slim - 1", item.name);
                                                }

                                                if (isNext)
                                                {
                                                    break;
                                                }
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Registers the possibly edited assets file as replacement content for
                        // bundle entry i, so that inst.file.Write includes its changes.
                        inst.file.BlockAndDirInfo.DirectoryInfos[i].SetNewData(fi.file);
                    }
                }
            }
            catch (Exception)
            {
                // Releases the loaded bundle before rethrowing, so the caller sees the original
                // exception.
                am.UnloadBundleFile(path);
                throw;
            }

            // With no replacements, the input file is copied as-is and no rewrite or CompressLZ4
            // step runs.
            if (total == 0)
            {
                Utils.CopyFiles(path, dstPath);
                try
                {
                    am.UnloadBundleFile(path);
                }
                catch (Exception)
                {

                }
                return;
            }

            // The writer is disposed before CompressLZ4 runs, so the output file is complete
            // first.
            using (AssetsFileWriter writer = new AssetsFileWriter(dstPath))
            {
                inst.file.Write(writer, 0);
            }
            
            // Unload errors are ignored because the output has already been written.
            try
            {
                am.UnloadBundleFile(path);
            }
            catch (Exception)
            {

            }
            // Runs only on a freshly written bundle, never on the copied file.
            CompressLZ4(dstPath);
        }

        /// <summary>
        /// Exports each eligible texture as a PNG under outDir and replaces its pixels with a
        /// length-prefixed reference name. Eligible textures are non-readable, non-empty, and have
        /// dimensions that are multiples of four unless all is true. A non-null ignore handler
        /// disables PNG output and texture records; textures it does not ignore still get the name
        /// payload.
        /// </summary>
        public void export(string outDir, string dstPath, string colorSpace, IgnoreHandler ignore = null, bool all = false)
        {
            // Assigned before loading, so getDstPath returns this value even when loading fails.
            this.dstPath = dstPath;
            AssetsTools.NET.Extra.AssetsManager am = new AssetsTools.NET.Extra.AssetsManager();
            BundleFileInstance inst = null;
            try
            {
                inst = am.LoadBundleFile(path, true);
            }
            catch (Exception)
            {
                throw new WXException("AssetBundleText unpack failed [" + path + "]");
            }
            int fileTotal = inst.file.GetAllFileNames().Count;
            int total = 0;
            try
            {
                for (int i = 0; i < fileTotal; i++)
                {
                    AssetsFileInstance fi = am.LoadAssetsFileFromBundle(inst, i);
                    if (fi != null)
                    {
                        getAMClassData(fi.file.Metadata.UnityVersion, am);
                        foreach (AssetFileInfo assetInfo in fi.file.GetAssetsOfType((int)AssetClassID.Texture2D))
                        {
                            AssetTypeValueField baseField = am.GetBaseField(fi, assetInfo);

                            int width = baseField["m_Width"].AsInt;
                            int height = baseField["m_Height"].AsInt;

                            string name = baseField["m_Name"].AsString;
                            if (string.IsNullOrEmpty(name))
                                name = "emptyname";

                            if (TextureBase.GetTextureNameLowercase())
                            {
                                name = name.ToLower();
                            }

                            String limitType = null;
                            String blockSize = null;

                            // Zero-sized textures are skipped without a message and keep their
                            // original data.
                            if (width == 0 || height == 0)
                            {
                                continue;
                            }

                            // E.g. 30x32 is reported and skipped unless all is true; with all, it
                            // continues with limitType "1".
                            if ((width % 4 != 0) || (height % 4 != 0))
                            {
                                limitType = "1";

                                if (!all)
                                {
                                    UnityBridgeHandler.ConsoleMessage("Error: The width or height of picture [" + name + "] is not a multiple of 4, cannot use Wechat Texture Compressed.");
                                    continue;
                                }
                            }


                            name = Regex.Replace(name, @"(\||/)", "_");
                            name = name.Replace('#', '_');

                            TextureFile tf = TextureFile.ReadTextureFile(baseField);

                            // Readable textures are reported and left unchanged.
                            if (tf.m_IsReadable)
                            {
                                UnityBridgeHandler.ConsoleMessage("Warn: The picture [" + name + "] is readable, cannot use Wechat Texture Compressed.");
                                continue;
                            }

                            byte[] textureData;
                            try
                            {
                                textureData = tf.GetTextureData(fi);
                                // A null result means the bytes for this format could not be
                                // obtained; the texture is reported and skipped.
                                if (textureData == null)
                                {
                                    UnityBridgeHandler.ConsoleMessage("Error: The TextureFormat of picture [" + name + "] is " + (AssetsTools.NET.Texture.TextureFormat)tf.m_TextureFormat + " , cannot get its texture, please use DXT5 then try again!");
                                    continue;
                                }
                            }
                            catch (Exception)
                            {

                                UnityBridgeHandler.ConsoleMessage("Warn: The picture [" + name + "] unpack error.Skip processing");
                                continue;
                            }




                            string forceAstcBlockSize = GetForceAstcBlockSize();
                            // 强制压缩
                            if (forceAstcBlockSize != null)
                            {
                                blockSize = forceAstcBlockSize;
                            }
                            else
                            {
                                switch ((AssetsTools.NET.Texture.TextureFormat)(tf.m_TextureFormat))
                                {
                                    case AssetsTools.NET.Texture.TextureFormat.ASTC_RGB_4x4:
                                        blockSize = "4x4";
                                        break;
                                    case AssetsTools.NET.Texture.TextureFormat.ASTC_RGB_5x5:
                                        blockSize = "5x5";
                                        break;
                                    case AssetsTools.NET.Texture.TextureFormat.ASTC_RGB_6x6:
                                        blockSize = "6x6";
                                        break;
                                    case AssetsTools.NET.Texture.TextureFormat.ASTC_RGB_8x8:
                                        blockSize = "8x8";
                                        break;
                                    default:
                                        break;
                                }
                            }

                            String limitTypeSuffix = "";

                            String fileNameHash = null;
                            // Same hash rule as in slim, so a texture gets the same reference name
                            // in both methods.
                            if (limitType == null && (blockSize == null || blockSize == "8x8"))
                            {
                                fileNameHash = Utils.GetMd5Str(textureData).Substring(0, 8);
                            }
                            else
                            {
                                limitTypeSuffix = genASTCSuffix(blockSize, limitType);
                                byte[] limitTypeSuffixData = System.Text.Encoding.Default.GetBytes(limitTypeSuffix);
                                byte[] nTextureData = new byte[limitTypeSuffixData.Length + textureData.Length];
                                Array.ConstrainedCopy(textureData, 0, nTextureData, 0, textureData.Length);
                                Array.ConstrainedCopy(limitTypeSuffixData, 0, nTextureData, textureData.Length, limitTypeSuffixData.Length);
                                fileNameHash = Utils.GetMd5Str(nTextureData).Substring(0, 8);
                            }

                            var pngName = name + "." + fileNameHash;
                            // Percent-escaping turns non-ASCII characters into ASCII sequences,
                            // and the escaped form is both recorded and written into the payload.
                            var uriPngName = Uri.EscapeUriString(pngName);
                            // 引用名长度只用一个字节记录
                            if ((uriPngName + limitTypeSuffix).Length > 255)
                            {
                                UnityBridgeHandler.ConsoleMessage("Error: The name of picture [" + name + "] is too long, cannot use Wechat Texture Compressed.");
                                continue;
                            }
                            // When a handler is given, names it ignores are skipped entirely.
                            // Names it keeps go straight to the payload step, with no PNG written
                            // and no record added.
                            if (ignore != null)
                            {
                                if (ignore.needTextIgnore(pngName))
                                {
                                    WXLogger.log("AssetBundleText.export-ignore", pngName, true);
                                    continue;
                                }
                                WXLogger.log("AssetBundleText.export-ignore", pngName, false);
                            }
                            else
                            {
                                // PNGs are grouped by width, e.g.
                                // outDir/png/512/hero.1a2b3c4d.png, with CONST.DS as the
                                // separator.
                                string pngDir = String.Format("{0}{1}png{2}{3}", outDir, CONST.DS, CONST.DS, width);
                                string pngOutPath = pngDir + CONST.DS + pngName + ".png";
                                if (!Directory.Exists(pngDir))
                                {
                                    Directory.CreateDirectory(pngDir);
                                }


                                PhotoOutHandler pohandle = new PhotoOutHandler(textureData, width, height);
                                // An existing file with the same name is not overwritten; because
                                // the name includes a content hash, it is taken to hold the same
                                // image.
                                if (!File.Exists(pngOutPath))
                                {
                                    pohandle.writeDisk(pngOutPath);
                                }


                                // Only the exact string "Linear" adds a second, colour-converted
                                // copy under lpng/<width>.
                                if (colorSpace.Equals("Linear"))
                                {
                                    string lpngDir = String.Format("{0}{1}lpng{2}{3}", outDir, CONST.DS, CONST.DS, width);
                                    string lpngOutPath = lpngDir + CONST.DS + name + "." + fileNameHash + ".png";

                                    if (!Directory.Exists(lpngDir))
                                    {
                                        Directory.CreateDirectory(lpngDir);
                                    }
                                    PhotoOutHandler lpohandle = PhotoOutHandler.SRGBToLinear(pohandle);
                                    if (!File.Exists(lpngOutPath))
                                    {
                                        lpohandle.writeDisk(lpngOutPath);
                                    }
                                }

                                // Records the escaped name together with the limit flag and block
                                // size used in the hash.
                                texturesInfo.Add(new JSON_DealsFileTextureInfo
                                {
                                    name = uriPngName,
                                    width = width,
                                    height = height,
                                    limittype = limitType,
                                    astc = blockSize
                                });
                            }

                            // Payload layout: one length byte, then each character cast to a byte.
                            // E.g. "a.12345678" (10 chars) becomes [10, 'a', '.', '1', …].
                            string newName = uriPngName + limitTypeSuffix;
                            byte[] limitSizeNameData = new byte[1 + newName.Length];
                            limitSizeNameData[0] = (byte)(newName.Length);
                            for (int index = 0; index < newName.Length; index++)
                            {
                                limitSizeNameData[index + 1] = (byte)newName[index];
                            }

                            // Keeps width and height but replaces the pixels with the name
                            // payload, declared as ETC_RGB4 with one mip level.
                            tf.SetTextureDataRaw(limitSizeNameData, width, height);
                            tf.m_TextureFormat = (int)AssetsTools.NET.Texture.TextureFormat.ETC_RGB4;
                            tf.m_MipMap = false;
                            tf.m_MipCount = 1;

                            tf.WriteTo(baseField);
                            total++;
                            assetInfo.SetNewData(baseField);
                        }

                        // Same re-registration as in slim, needed for the edited texture to reach
                        // the written bundle.
                        inst.file.BlockAndDirInfo.DirectoryInfos[i].SetNewData(fi.file);
                    }
                }
            }
            catch (Exception)
            {
                am.UnloadBundleFile(path);
                throw;
            }

            // Copies the input unchanged when no texture was rewritten, e.g. when every texture
            // was skipped.
            if (total == 0)
            {
                Utils.CopyFiles(path, dstPath);
                try
                {
                    am.UnloadBundleFile(path);
                }
                catch (Exception)
                {

                }
                return;
            }

            using (AssetsFileWriter writer = new AssetsFileWriter(dstPath))
            {
                inst.file.Write(writer, 0);
            }

            try
            {
                am.UnloadBundleFile(path);
            }
            catch (Exception)
            {

            }
            // Runs only when a new bundle was written.
            CompressLZ4(dstPath);
        }


        /// <summary>
        /// Empty until printTextInfo has run; each call to printTextInfo appends more entries.
        /// </summary>
        public List<TextStruct> getTextInfo()
        {
            return textlist;
        }

        /// <summary>
        /// Prints every non-readable texture that has picture data and records its name, size and
        /// the MD5 of its picture data in textlist. The bundle is not modified. Textures with no
        /// picture data are reported but not recorded.
        /// </summary>
        public void printTextInfo()
        {
            Console.WriteLine("AB包信息打印：");

            AssetsTools.NET.Extra.AssetsManager am = new AssetsTools.NET.Extra.AssetsManager();

            BundleFileInstance inst = null;
            try
            {
                inst = am.LoadBundleFile(path, true);
            }
            catch (Exception)
            {
                throw new WXException("AssetBundleText unpack failed [" + path + "]");
            }

            int fileTotal = inst.file.GetAllFileNames().Count;

            for (int i = 0; i < fileTotal; i++)
            {
                AssetsFileInstance fi = am.LoadAssetsFileFromBundle(inst, i);
                if (fi != null)
                {
                    // Same per-file preparation as in export and slim, so fields read the same
                    // way.
                    getAMClassData(fi.file.Metadata.UnityVersion, am);
                    foreach (AssetFileInfo assetInfo in fi.file.GetAssetsOfType((int)AssetClassID.Texture2D))
                    {
                        AssetTypeValueField baseField = am.GetBaseField(fi, assetInfo);

                        int width = baseField["m_Width"].AsInt;
                        int height = baseField["m_Height"].AsInt;

                        string name = baseField["m_Name"].AsString;
                        if (string.IsNullOrEmpty(name))
                            name = "emptyname";

                        if (TextureBase.GetTextureNameLowercase())
                        {
                            name = name.ToLower();
                        }

                        name = Regex.Replace(name, @"(\||/)", "_");
                        name = name.Replace('#', '_');

                        TextureFile tf = TextureFile.ReadTextureFile(baseField);

                        if (tf.m_IsReadable)
                        {
                            Console.WriteLine("图片" + name + "为readable");
                            continue;
                        }
                        // pictureData, not the texture bytes, is what slim's legacy path compares
                        // against conf MD5 lists.
                        var pictureData = tf.pictureData;

                        if (pictureData == null || pictureData.Length == 0)
                        {
                            Console.WriteLine("图片" + name + "为 pictureData 无数据");
                            continue;
                        }

                        // Full MD5 string of pictureData, in the same form slim's legacy path
                        // compares against.
                        String picMD5 = Utils.GetMd5Str(pictureData);

                        textlist.Add(new TextStruct(name, width, height, picMD5));

                        Console.WriteLine("图片：" + name);
                        Console.WriteLine(String.Format("w:{0} h:{1}", width, height));
                        Console.WriteLine("format: " + ((AssetsTools.NET.Texture.TextureFormat)tf.m_TextureFormat));


                        Console.WriteLine("-----------------------------");
                    }
                }
            }


            // Nothing was written, so an unload failure is ignored.
            try
            {
                am.UnloadBundleFile(path);
            }
            catch (Exception)
            {

            }

            Console.WriteLine("AB包信息打印结束。");
        } 

        /// <summary>
        /// Detects a bundle from the file's detected type using AssetStudio's reader, which is
        /// disposed before the method returns.
        /// </summary>
        public static bool IsAssetBundle(String path)
        {
            using (FileReader reader = new FileReader(path))
            {
                if (reader.FileType == FileType.BundleFile)
                {
                    return true;
                }
                return false;
            }
        }
    }
}
