/*
 * Holds process-wide constants: the path separator, platform flags and the two WebGL first-package
 * file names.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WXTextureTools.Application.utils
{
    public class CONST
    {
        public static readonly string DS = Path.DirectorySeparatorChar.ToString();

        // Unix 与 macOS 使用同一套外部工具名
        public static readonly bool isMacOS = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;

        /// <summary>
        /// True on any Arm64 operating system, not only macOS.
        /// </summary>
        public static readonly bool isM1 = RuntimeInformation.OSArchitecture == Architecture.Arm64;

        // WebGL 首包中需要处理的两个文件
        public const string default_resources_name = "unity_default_resources";
        public const string u3d_data_name = "data.unity3d";
    }
}
