/*
 * Provides static file-system and hashing helpers. None keeps state, so each call stands alone and
 * the calls can be used in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WXTextureTools.Application.utils
{
    public class Utils
    {
        public static string GetMd5Str(byte[] data)
        {
            // Lowercase hex, two digits per byte ("x2" pads 0x0a to "0a"), so the result is always
            // 32 characters.
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(data))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string GetMd5FromFile(string path)
        {
            return GetMd5Str(File.ReadAllBytes(path));
        }

        /// <summary>
        /// 拷贝单个文件，自动创建目标目录
        /// </summary>
        public static void CopyFiles(string src, string dst)
        {
            // A bare file name such as "a.png" gives an empty directory; the check skips
            // CreateDirectory, which would throw on an empty path.
            string dir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.Copy(src, dst, true);
        }

        /// <summary>
        /// 清空目录内容，保留目录
        /// </summary>
        public static void ClearDir(string dir)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }
            // A missing dir is a no-op; files go first, then each subdirectory recursively, and
            // dir itself stays.
            foreach (string file in Directory.GetFiles(dir))
            {
                File.Delete(file);
            }
            foreach (string sub in Directory.GetDirectories(dir))
            {
                Directory.Delete(sub, true);
            }
        }

        public static void DelectDir(string dir)
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }

        public static void CheckDir(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public static List<string> ScanDirFiles(string dir)
        {
            return ScanDirFiles(dir, new string[0]);
        }

        /// <summary>
        /// 目录下的全部文件，跳过匹配任一正则规则的路径
        /// </summary>
        public static List<string> ScanDirFiles(string dir, string[] ignoreRules)
        {
            List<string> files = new List<string>();
            // Lists recursively; paths are built from dir, so rules see dir as given plus the
            // platform's separators.
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                bool ignore = false;
                foreach (string rule in ignoreRules)
                {
                    // Matching is unanchored against the whole path: the rule "\.meta$" drops
                    // every path ending in .meta. The first hit stops the check, and an empty rule
                    // list keeps every file.
                    if (Regex.IsMatch(file, rule))
                    {
                        ignore = true;
                        break;
                    }
                }
                if (!ignore)
                {
                    files.Add(file);
                }
            }
            return files;
        }

        /// <summary>
        /// 删除空目录（含 dir 下层层为空的子目录）
        /// </summary>
        public static void DeleteEmptyDir(string dir)
        {
            // Depth first: children are pruned before their parent is tested, so a chain a/b/c
            // with no files is removed from the bottom up. dir itself is never deleted.
            foreach (string sub in Directory.GetDirectories(dir))
            {
                DeleteEmptyDir(sub);
                if (Directory.GetFileSystemEntries(sub).Length == 0)
                {
                    Directory.Delete(sub);
                }
            }
        }

        /// <summary>
        /// 去掉路径末尾的分隔符
        /// </summary>
        public static string PathSuffixFix(string path)
        {
            if (path == null)
            {
                return null;
            }
            // Strips every trailing slash or backslash: "out//" becomes "out", and a bare "/"
            // becomes an empty string.
            return path.TrimEnd('/', '\\');
        }

        /// <summary>
        /// 查找目录下的 WebGL 首包文件
        /// </summary>
        public static string SeatchDirFirstBundle(string dir)
        {
            string[] found = Directory.GetFiles(dir, "*.webgl.data.unityweb.bin.txt", SearchOption.AllDirectories);
            // Returns null when nothing matches; with several matches, the first in GetFiles order
            // wins, and that order is not guaranteed sorted.
            return found.Length > 0 ? found[0] : null;
        }
    }
}
