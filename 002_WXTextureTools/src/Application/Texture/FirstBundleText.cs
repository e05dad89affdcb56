/*
 * Reads one Unity assets file with AssetsTools.NET, walks its Texture2D assets, and rewrites or
 * lists them. export replaces each usable texture's pixel data with a short length-prefixed name
 * reference, and can also write PNG copies. slim blanks textures chosen by a FirstBundleDel or by
 * a slim config. printTextInfo only reports textures to the console. export and slim name a
 * texture the same way: the sanitized asset name, a dot, and the first 8 characters of an MD5
 * string over the decoded data, with an ASTC suffix mixed into the hash in some cases. Each method
 * creates its own AssetsManager, loads the file at path and the class package at classDataPath,
 * and unloads everything at the end. export fills texturesInfo and printTextInfo fills textlist;
 * neither list is ever cleared, so repeated calls add to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using AssetsTools.NET.Texture;
using WXTextureTools.Application.Ignore;
using WXTextureTools.Application.utils;
using WXTextureTools.Application.FirstBundle;
using WXTextureTools.Application.Record;
using WXTextureTools.Application.UnityBridge;
using WXTextureTools.Application.PhotoOutput;
using WXTextureTools.Application.lib;
using Log = wxlog.WXLogger;

namespace WXTextureTools.Application.Texture
{
    /// <summary>
    /// 首资源包 二进制资源数据操作
    /// </summary>
    class FirstBundleText: TextureBase
    {
        /// <summary>
        /// Filled only by export, and only when no IgnoreHandler is passed; one entry per texture
        /// that got a PNG copy.
        /// </summary>
        private List<JSON_DealsFileTextureInfo> texturesInfo = new List<JSON_DealsFileTextureInfo>();
        /// <summary>
        /// Filled by printTextInfo, one entry per non-readable texture that has pictureData.
        /// </summary>
        private List<TextStruct> textlist = new List<TextStruct>();

        /// <summary>
        /// The base constructor stores both paths first; a missing assets file then raises
        /// WXException, so later methods can assume the file existed when the object was built.
        /// </summary>
        public FirstBundleText(string path, string classDataPath) : base(path, classDataPath)
        {
            if (!File.Exists(path))
            {
                throw new WXException("FirstBundleText file [" + path + "] is not Exists.");
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers see entries added by later export calls.
        /// </summary>
        public List<JSON_DealsFileTextureInfo> getTextureInfos()
        {
            return texturesInfo;
        }

        /// <summary>
        /// 首资源包无用资源裁剪去除
        /// </summary>
        public void slim(JSON_SlimConf conf, FirstBundleDel fbDel, string dstPath)
        {
            // slim follows the same steps as export to name each non-readable texture, then blanks
            // it when fbDel.needDel accepts the name. When fbDel is not in rule mode, a texture
            // whose name and pictureData MD5 match a conf entry is blanked as well. The whole file
            // is written to dstPath even when nothing was blanked, but nothing is written if the
            // file fails to load.
            AssetsManager am = new AssetsManager();
            AssetsFileInstance inst = am.LoadAssetsFile(path, false);
            if (inst == null)
            {
                am.UnloadAllAssetsFiles(false);
                return;
            }
            // The class package has to be loaded before a database can be chosen from it by the
            // file's Unity version.
            am.LoadClassPackage(classDataPath);
            //* 获取Package和Database
            am.LoadClassDatabaseFromPackage(inst.file.Metadata.UnityVersion);

            int cnt = 0;
            AssetFileInfo[] textures = inst.file.GetAssetsOfType((int)AssetClassID.Texture2D);
            foreach (AssetFileInfo info in textures)
            {
                //* 通过 Asset的基础信息 获取 元数据
                AssetTypeValueField baseField = am.GetBaseField(inst, info);
                //* 判断 指定的Texture 是否能裁剪
                int width = baseField["m_Width"].AsInt;
                int height = baseField["m_Height"].AsInt;
                string texture_name = baseField["m_Name"].AsString;
                // An empty name becomes "emptyname", so the generated name never starts with the
                // dot.
                if (string.IsNullOrEmpty(texture_name))
                {
                    texture_name = "emptyname";
                }
                if (TextureBase.GetTextureNameLowercase())
                {
                    texture_name = texture_name.ToLower();
                }
                // '|', '/' and '#' all become '_', so the name cannot contain '#', which
                // genASTCSuffix uses as filler.
                texture_name = Regex.Replace(texture_name, @"(\||/)", "_");
                texture_name = texture_name.Replace('#', '_');

                //* 通过基础信息 获取 Texture文件
                TextureFile tex = TextureFile.ReadTextureFile(baseField);
                // Only non-readable textures are handled; readable ones pass through to dstPath
                // unchanged.
                if (tex.m_IsReadable == false)
                {
                    //* 通过 AssetsManager(调用AssetClassID.Texture2D增加dll映射方法) 和 Texture文件 获取 Texture元数据
                    byte[] pictureData = tex.pictureData;
                    byte[] texData;

                    try
                    {
                        // A null result becomes an empty array so the hash can still be computed;
                        // a decode exception skips the texture and leaves it unchanged.
                        texData = tex.GetTextureData(inst);
                        if (texData == null) { texData = new byte[0]; }
                    }
                    catch (Exception)
                    {
                        Log.log(new object[] { "FirstBundleText slim - GetTextureData.Exception", texture_name });
                        continue;
                        //* 解码图片出错
                    }
                    string blockSize = null;    //* "4x4" "5x5" "6x6" "8x8"
                    string limittype = null;
                    string suffix = "";
                    string texture_nameShort = "";
                    // For example, a 30x32 texture gets limittype "1", which changes the suffix
                    // and therefore the hash.
                    if (width % 4 != 0 || height % 4 != 0)
                    {
                        limittype = "1";
                    }
                    //* 使用特殊处理文本
                    string forceAstcBlockSize = GetForceAstcBlockSize();
                    // A configured block size replaces the one taken from the texture format.
                    // Without it, any non-ASTC format leaves blockSize null.
                    if (forceAstcBlockSize != null)
                    {
                        blockSize = forceAstcBlockSize;
                    }
                    else
                    {
                        switch ((TextureFormat)tex.m_TextureFormat)
                        {
                            case TextureFormat.ASTC_RGB_4x4:
                                blockSize = "4x4";
                                break;
                            case TextureFormat.ASTC_RGB_5x5:
                                blockSize = "5x5";
                                break;
                            case TextureFormat.ASTC_RGB_6x6:
                                blockSize = "6x6";
                                break;
                            case TextureFormat.ASTC_RGB_8x8:
                                blockSize = "8x8";
                                break;
                        }
                    }
                    // Raw data is hashed alone only when the size is a multiple of 4 and the block
                    // is 8x8 or unknown. Otherwise the suffix bytes are appended first. For
                    // example, a 64x64 ASTC_RGB_6x6 texture hashes its data followed by "_6###",
                    // and a 30x32 4x4 texture hashes its data followed by "_41##".
                    if (limittype == null && (blockSize == null || blockSize == "8x8"))
                    {
                        texture_nameShort = Utils.GetMd5Str(texData).Substring(0, 8);
                    }
                    else
                    {
                        suffix = genASTCSuffix(blockSize, limittype);
                        byte[] suffixArr = Encoding.Default.GetBytes(suffix);
                        byte[] nTextureData = new byte[texData.Length + suffixArr.Length];
                        Array.ConstrainedCopy(texData, 0, nTextureData, 0, texData.Length);
                        Array.ConstrainedCopy(suffixArr, 0, nTextureData, texData.Length, suffixArr.Length);
                        texture_nameShort = Utils.GetMd5Str(nTextureData).Substring(0, 8);
                    }
                    // The suffix is not part of pngName, and export builds its pngName the same
                    // way, so both methods derive the same name for the same texture.
                    string pngName = texture_name + "." + texture_nameShort;
                    Log.log(new object[] { "FirstBundleText slim - pngName", pngName, (texData == null) });
                    if (texData != null && fbDel.needDel(pngName))
                    {
                        //* 移除该Texture纹理的数据，和特定格式处理
                        byte[] empData = new byte[1];
                        // Blanking keeps width and height but stores a one-byte payload as
                        // ETC_RGB4 with a single mip. WriteTo pushes the changes into baseField,
                        // and SetNewData stages it for the final write.
                        tex.SetTextureDataRaw(empData, width, height);
                        //* ETC_RGB4
                        tex.m_TextureFormat = (int)TextureFormat.ETC_RGB4;
                        tex.m_MipMap = false;
                        tex.m_MipCount = 1;
                        tex.WriteTo(baseField);

                        //* 将 二进制数据 验证数据 替换 原Bundle文件中的 数据
                        info.SetNewData(baseField);
                        Log.log(new object[] { "FirstBundleText slim - 0", pngName });
                    }
                    else
                    {
                        //* 使用配置清除
                        if (!fbDel.isUseRule())
                        {
                            foreach (JSON_SlimConfItem slimTem in conf.list)
                            {
                                if (texture_name.Equals(slimTem.name))
                                {
                                    bool isNext = false;
                                    // Empty pictureData ends the search for this texture, which is
                                    // then left unchanged.
                                    if (pictureData == null || pictureData.Length == 0)
                                    {
                                        isNext = true;
                                    }
                                    if (isNext)
                                    {
                                        //* 如果没有 pictureData 则表明该资源为上传更新资源，需要识别是否需要搜索 原资源进行匹配使用
                                        break;
                                    }
                                    string mdbStr = Utils.GetMd5Str(pictureData);
                                    foreach (string item in slimTem.md5)
                                    {
                                        if (item.Equals(mdbStr))
                                        {
                                            isNext = true;
                                            //* 移除该Texture纹理的数据，和特定格式处理
                                            byte[] empData = new byte[1];
                                            tex.SetTextureDataRaw(empData, width, height);
                                            //* ETC_RGB4
                                            tex.m_TextureFormat = (int)TextureFormat.ETC_RGB4;
                                            tex.m_MipMap = false;
                                            tex.m_MipCount = 1;
                                            tex.WriteTo(baseField);
                                            cnt++;
                                            info.SetNewData(baseField);
                                            Log.log(new object[] { "FirstBundleText slim - 1", slimTem.name });
                                        }
                                        if (isNext)
                                        {
                                            break;
                                        }
                                    }
                                    // The loop stops at the first item with a matching name,
                                    // whether or not an MD5 matched, so later items with the same
                                    // name are never checked.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // File.Create overwrites any existing dstPath; every replacement staged through
            // SetNewData is written out here.
            using (FileStream fs = File.Create(dstPath))
            using (AssetsFileWriter writer = new AssetsFileWriter(fs))
            {
                inst.file.Write(writer, 0);

                writer.Close();
            }
            // Releases the files opened by this AssetsManager; nothing else in this method holds
            // them.
            am.UnloadAllAssetsFiles(false);
        }

        /// <summary>
        /// 首资源包纹理资源压缩及导出操作
        /// </summary>
        public void export(string outDir, string dstPath, string colorSpace, IgnoreHandler ignore = null, bool all = false)
        {
            // export handles each Texture2D that has a non-zero size, is not readable, decodes,
            // and has a short enough name. When no IgnoreHandler is given, it writes PNG copies
            // and records the texture in texturesInfo. Every handled texture that is not ignored
            // has its data replaced by a name reference. Skipped or ignored textures keep their
            // original data in dstPath.
            AssetsManager am = new AssetsManager();
            AssetsFileInstance inst = am.LoadAssetsFile(path, false);
            //* 校验 指定的assets文件 是否可用
            if (inst == null)
            {
                am.UnloadAllAssetsFiles(false);
                return;
            }
            //* 获取Package和Database
            am.LoadClassPackage(classDataPath);
            am.LoadClassDatabaseFromPackage(inst.file.Metadata.UnityVersion);
            // cnt is incremented for each replaced texture below and is not otherwise read here.
            int cnt = 0;

            //* 指定类型的资源集合
            AssetFileInfo[] textures = inst.file.GetAssetsOfType((int)AssetClassID.Texture2D);
            foreach (AssetFileInfo info in textures)
            {
                //* 通过 Asset的基础信息 获取 元数据
                AssetTypeValueField baseField = am.GetBaseField(inst, info);

                string name = baseField["m_Name"].AsString;
                //* 判断 指定的Texture 是否能压缩
                int width = baseField["m_Width"].AsInt;
                int height = baseField["m_Height"].AsInt;
                string limittype = null; // 宽高有一个不是4的倍数

                //* 宽高都不为0
                if (width != 0 && height != 0)
                {
                    // Without all, a size that is not a multiple of 4 is reported and skipped.
                    // With all, it continues with limittype "1".
                    if (width % 4 != 0 || height % 4 != 0)
                    {
                        limittype = "1";
                        if (!all)
                        {
                            UnityBridgeHandler.ConsoleMessage("Error: The width or height of picture [" + name + "] is not a multiple of 4, cannot use Wechat Texture Compressed.");
                            continue;
                        }
                    }
                    if (string.IsNullOrEmpty(name))
                    {
                        name = "emptyname";
                    }
                    if (TextureBase.GetTextureNameLowercase())
                    {
                        name = name.ToLower();
                    }
                    name = Regex.Replace(name, @"(\||/)", "_");
                    name = name.Replace('#', '_');

                    //* 通过基础信息 获取 Texture文件
                    TextureFile tex = TextureFile.ReadTextureFile(baseField);
                    // Readable textures are reported and left unchanged.
                    if (tex.m_IsReadable == true)
                    {
                        UnityBridgeHandler.ConsoleMessage("Warn: The picture [" + name + "] is readable, cannot use Wechat Texture Compressed.");
                        continue;
                    }
                    //* 通过 AssetsManager(调用AssetClassID.Texture2D增加dll映射方法) 和 Texture文件 获取 Texture元数据
                    byte[] texData;

                    try
                    {
                        texData = tex.GetTextureData(inst);
                        // A null result means this format could not be decoded, so the texture is
                        // skipped.
                        if (texData == null)
                        {
                            UnityBridgeHandler.ConsoleMessage("Error: The TextureFormat of picture [" + name + "] is " + ((TextureFormat)tex.m_TextureFormat) + " , cannot get its texture, please use DXT5 then try again!");
                            continue;
                        }

                    } catch (Exception)
                    {
                        UnityBridgeHandler.ConsoleMessage("Warn: The picture [" + name + "] unpack error.Skip processing");
                        continue;
                        //* 当前文件无法处理，通过异常处理，直接略过
                    }
                    string blockSize = null;    //* "4x4" "5x5" "6x6" "8x8"

                    //* 使用特殊处理文本
                    string forceAstcBlockSize = GetForceAstcBlockSize();
                    if (forceAstcBlockSize != null)
                    {
                        blockSize = forceAstcBlockSize;
                    }
                    else
                    {
                        switch ((TextureFormat)tex.m_TextureFormat)
                        {
                            case TextureFormat.ASTC_RGB_4x4:
                                blockSize = "4x4";
                                break;
                            case TextureFormat.ASTC_RGB_5x5:
                                blockSize = "5x5";
                                break;
                            case TextureFormat.ASTC_RGB_6x6:
                                blockSize = "6x6";
                                break;
                            case TextureFormat.ASTC_RGB_8x8:
                                blockSize = "8x8";
                                break;
                        }
                    }

                    string md5Name = "";
                    string suffix = "";
                    // This is the same hashing rule as slim, so both methods produce identical
                    // names for identical data.
                    if (limittype == null && (blockSize == null || blockSize == "8x8"))
                    {
                        md5Name = Utils.GetMd5Str(texData).Substring(0, 8);
                    }
                    else
                    {
                        suffix = genASTCSuffix(blockSize, limittype);
                        byte[] suffixArr = Encoding.Default.GetBytes(suffix);
                        byte[] nTextureData = new byte[texData.Length + suffixArr.Length];
                        Array.ConstrainedCopy(texData, 0, nTextureData, 0, texData.Length);
                        Array.ConstrainedCopy(suffixArr, 0, nTextureData, texData.Length, suffixArr.Length);

                        md5Name = Utils.GetMd5Str(nTextureData).Substring(0, 8);
                    }

                    string pngName = name + "." + md5Name;
                    // The escaped name is what gets recorded in texturesInfo and embedded in the
                    // texture data; the unescaped pngName is used for ignore checks.
                    string uriPngName = Uri.EscapeUriString(pngName);
                    //* 引用名长度只用一个字节记录
                    if ((uriPngName + suffix).Length > 255)
                    {
                        UnityBridgeHandler.ConsoleMessage("Error: The name of picture [" + name + "] is too long, cannot use Wechat Texture Compressed.");
                        continue;
                    }
                    //* 过滤掉的纹理资源
                    if (ignore != null)
                    {
                        if (ignore.needTextIgnore(pngName))
                        {
                            Log.log(new object[] { "FirstBundleText.export-ignore", pngName, true });
                            continue;
                        }
                        Log.log(new object[] { "FirstBundleText.export-ignore", pngName, false });
                    }
                    else
                    {
                        //* 未保存 才导出到 out目录文件中
                        string pngOutDir = string.Format("{0}{1}{2}{3}{4}", outDir, CONST.DS, "png", CONST.DS, width);
                        string pngFilePath = pngOutDir + CONST.DS + name + "." + md5Name + ".png";
                        if (!Directory.Exists(pngOutDir))
                        {
                            Directory.CreateDirectory(pngOutDir);
                        }
                        PhotoOutHandler phro = new PhotoOutHandler(texData, width, height);
                        if (!File.Exists(pngFilePath))
                        {
                            phro.writeDisk(pngFilePath);
                        }
                        // Only the exact value "Linear" also writes an sRGB-to-linear converted
                        // copy under outDir/lpng/<width>/.
                        if (colorSpace.Equals("Linear"))
                        {
                            string lPngOutDir = string.Format("{0}{1}{2}{3}{4}", outDir, CONST.DS, "lpng", CONST.DS, width);
                            string lpngFilePath = lPngOutDir + CONST.DS + name + "." + md5Name + ".png";
                            if (!Directory.Exists(lPngOutDir))
                            {
                                Directory.CreateDirectory(lPngOutDir);
                            }
                            PhotoOutHandler phro_2 = PhotoOutHandler.SRGBToLinear(phro);
                            if (!File.Exists(lpngFilePath))
                            {
                                phro_2.writeDisk(lpngFilePath);
                            }
                        }
                        //* 保存纹理资源信息
                        texturesInfo.Add(new JSON_DealsFileTextureInfo() { name = uriPngName, width = width, height = height, limittype = limittype, astc = blockSize });
                    }

                    //* 处理最终 Texture的数据 为压缩规定格式，该数据可用于 游戏运行使用
                    /// 新建一个指定大小数组
                    /// 数组第一位则为长度
                    /// 写入 Texture2D 字段下的 m_TextureFormat 字段使用
                    string newName = uriPngName + suffix;
                    // Worked example: "a." plus the 8 hash characters plus "_6###" is 15
                    // characters, giving a 16-byte array with 15 in byte 0 and each character cast
                    // to a byte after it.
                    byte[] limitSizeNameData = new byte[1 + newName.Length];
                    limitSizeNameData[0] = (byte)newName.Length;
                    for (int index = 0; index < newName.Length; index++)
                    {
                        limitSizeNameData[1 + index] = (byte)newName[index];
                    }


                    //* 转化为新的纹理图片资源 -  替换原数据做转换操作
                    tex.SetTextureDataRaw(limitSizeNameData, width, height);
                    //* 强制设定数据格式为 ETC_RGB4
                    tex.m_TextureFormat = (int)TextureFormat.ETC_RGB4;
                    tex.m_MipMap = false;
                    tex.m_MipCount = 1;
                    tex.WriteTo(baseField);
                    //* 将 二进制数据 验证数据 替换 原Bundle文件中的 数据
                    info.SetNewData(baseField);

                    cnt++;
                }
            }
            // The whole file, with every staged replacement, overwrites dstPath.
            using (FileStream fs = File.Create(dstPath))
            using (AssetsFileWriter writer = new AssetsFileWriter(fs))
            {
                inst.file.Write(writer, 0);

                writer.Close();
            }
            am.UnloadAllAssetsFiles(false);
        }

        /// <summary>
        /// Returns the live list that printTextInfo fills.
        /// </summary>
        public List<TextStruct> getTextInfo()
        {
            return textlist;
        }
        public void printTextInfo()
        {
            Console.WriteLine("首资源包信息打印：");
            // printTextInfo lists each non-readable texture that has pictureData and adds it to
            // textlist; it writes no file. If loading fails, the opening line has already been
            // printed but the closing line is not.
            AssetsManager am = new AssetsManager();
            AssetsFileInstance inst = am.LoadAssetsFile(path, false);
            //* 校验 指定的assets文件 是否可用
            if (inst == null)
            {
                am.UnloadAllAssetsFiles(false);
                return;
            }

            //* 获取Package和Database
            am.LoadClassPackage(classDataPath);
            am.LoadClassDatabaseFromPackage(inst.file.Metadata.UnityVersion);

            //* 指定类型的资源集合
            AssetFileInfo[] textures = inst.file.GetAssetsOfType((int)AssetClassID.Texture2D);
            foreach (AssetFileInfo info in textures)
            {
                //* 通过 Asset的基础信息 获取 元数据
                AssetTypeValueField baseField = am.GetBaseField(inst, info);

                string name = baseField["m_Name"].AsString;
                int width = baseField["m_Width"].AsInt;
                int height = baseField["m_Height"].AsInt;

                if (string.IsNullOrEmpty(name))
                {
                    name = "emptyname";
                }
                if (TextureBase.GetTextureNameLowercase())
                {
                    name = name.ToLower();
                }
                name = Regex.Replace(name, @"(\||/)", "_");
                name = name.Replace('#', '_');

                //* 通过基础信息 获取 Texture文件
                TextureFile tex = TextureFile.ReadTextureFile(baseField);
                if (tex.m_IsReadable == true)
                {
                    Console.WriteLine("图片" + name + "为readable");
                    continue;
                }
                byte[] pictureData = tex.pictureData;
                // Textures with no pictureData are reported and skipped, so they never reach
                // textlist.
                if (pictureData == null || pictureData.Length == 0)
                {
                    Console.WriteLine("图片" + name + "为 pictureData 无数据");
                    continue;
                }

                // This hash is over the raw pictureData, not the decoded data, so it differs from
                // the 8-character name hash used by export and slim.
                string md5Name = Utils.GetMd5Str(pictureData);
                textlist.Add(new TextStruct(name, width, height, md5Name));

                Console.WriteLine("图片：" + name);
                Console.WriteLine(string.Format("w:{0} h:{1}", width, height));
                Console.WriteLine("format: " + ((TextureFormat)tex.m_TextureFormat));
                Console.WriteLine("-----------------------------");
            }
            am.UnloadAllAssetsFiles(false);
            Console.WriteLine("首资源包信息结束。");
        }

    }

    /// <summary>
    /// Holds one texture as listed by printTextInfo: its sanitized name, its size, and the MD5
    /// string of its raw pictureData.
    /// </summary>
    class TextStruct
    {
        public string name;
        public int width;
        public int height;
        public string md5;
        public TextStruct(string name, int width, int height, string md5)
        {
            this.name = name;
            this.width = width;
            this.height = height;
            this.md5 = md5;
        }
    }
}
