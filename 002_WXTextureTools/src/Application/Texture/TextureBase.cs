/*
 * Base class for the texture handlers. It keeps the assets file path and the class-data package
 * path and provides shared helpers. These cover loading the class database once, repacking a
 * bundle file in place with LZ4, building the ASTC suffix that export and slim hash, and reading
 * two global config switches.
 */
using System;
using System.IO;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace WXTextureTools.Application.Texture
{
    internal class TextureBase
    {
        protected string path;
        protected string classDataPath;

        public TextureBase(string path, string classDataPath)
        {
            this.path = path;
            this.classDataPath = classDataPath;
        }

        public string getOriginPath()
        {
            return path;
        }

        /// <summary>
        /// Loads only when either the database or the package is still missing, so repeated calls
        /// on one AssetsManager do nothing.
        /// </summary>
        protected void getAMClassData(string unityVersion, AssetsManager am)
        {
            if (am.ClassDatabase == null || am.ClassPackage == null)
            {
                am.LoadClassPackage(classDataPath);
                //* 去除衍生版本号
                unityVersion = unityVersion.Replace("\n2", "");
                am.LoadClassDatabaseFromPackage(unityVersion);
            }
        }

        /// <summary>
        /// 使用LZ4压缩输出
        /// </summary>
        /// <param name="origin">原文件路径(文件地址)</param>
        protected void CompressLZ4(string origin)
        {
            //* 将 二进制文件数据 转化为文件，保存至Bundle文件目录 并 覆盖替换原文件
            AssetBundleFile bundle = new AssetBundleFile();
            AssetsFileReader reader = new AssetsFileReader(File.OpenRead(origin));
            // The bundle is packed into origin + ".c" first, and the original is replaced only
            // after packing has finished.
            string tempOut = origin + ".c";
            try
            {
                bundle.Read(reader);
                using (AssetsFileWriter writer = new AssetsFileWriter(tempOut))
                {
                    bundle.Pack(writer, AssetBundleCompressionType.LZ4, true, null);
                }
            }
            finally
            {
                bundle.Close();
            }

            // An exception during read or pack escapes before this point, so the original file is
            // kept in that case.
            File.Delete(origin);
            try
            {
                File.Move(tempOut, origin);
            }
            catch (System.Exception)
            {
                System.Threading.Thread.Sleep(200);
                if (!File.Exists(origin))
                {
                    File.Move(tempOut, origin);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// 生成 后缀内容
        /// </summary>
        protected string genASTCSuffix(string astcBlockSize, string limittype)
        {
            // The result is "_", the first digit of the block size, the limit character, then
            // "##". For example, ("5x5", null) gives "_5###", and (null, "1") gives "_81##". Any
            // size other than 4x4, 5x5 or 6x6 falls back to 8.
            if (astcBlockSize == null)
            {
                astcBlockSize = "";
            }
            string limitTypeStr = "#";
            if (limittype == "1")
            {
                limitTypeStr = "1";
            }
            if (astcBlockSize.Equals("4x4"))
            {
                return "_4" + limitTypeStr + "##";
            }
            else if (astcBlockSize.Equals("5x5"))
            {
                return "_5" + limitTypeStr + "##";
            }
            else if (astcBlockSize.Equals("6x6"))
            {
                return "_6" + limitTypeStr + "##";
            }
            else
            {
                //* 包含 8x8
                return "_8" + limitTypeStr + "##";
            }
        }
        /// <summary>
        /// 获取强制使用指定astc转化规则数据
        /// </summary>
        /// <returns></returns>
        protected static string GetForceAstcBlockSize()
        {
            // Only the exact strings 8x8, 6x6, 5x5 and 4x4 are accepted. Any other value, such as
            // "8X8", returns null, and the texture format then decides.
            string sizeStr = Global.GlobalConfig.GetConfig("astcForceBlockSize");
            string blockSize = null;
            if (!string.IsNullOrEmpty(sizeStr))
            {
                foreach (string item in new string[] { "8x8", "6x6", "5x5", "4x4" })
                {
                    if (sizeStr == item)
                    {
                        blockSize = item;
                        break;
                    }
                }
            }
            return blockSize;
        }
        /// <summary>
        /// 获取  图片名称 是否更改为小写显示
        /// </summary>
        /// <returns></returns>
        protected static bool GetTextureNameLowercase()
        {
            // Only the exact string "true" turns lowercasing on; anything else, including "True",
            // leaves it off.
            if (Global.GlobalConfig.GetConfig("textureNameLowercase") == "true")
            {
                return true;
            }
            return false;
        }
    }
}
