/*
 * Converts a texture to ETC2 RGBA through the same external tool used for BC3, writing a ".pvr"
 * temporary file. If that file is not there yet, the callback passed to the inherited run waits
 * once. It then copies the file to outPath without its first 52 bytes and deletes the temporary
 * file. If the file still does not exist, a WXException is thrown.
 */
using WXTextureTools.Application.Global;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.utils;
using System;
using System.IO;
using System.Threading;
using Log = wxlog.WXLogger;

namespace WXTextureTools.Application.TextureConvert
{
    public class ETC2: ConvertCmdBase
    {
        private static string exec;

        private string originPath;
        private string outPath;
        private string colorSpace;

        static ETC2()
        {
            //* ETC2实际调用还是 PVRTex
            exec = CONST.isMacOS ? "PVRTexToolCLI" : "PVRTexToolCLI.exe";
        }

        public ETC2(string execRoot, string originPath, string outPath, int witdh = 2048, string colorSpace = "Gamma") : base(witdh)
        {
            this.execPath = execRoot + CONST.DS + exec;
            this.originPath = originPath;
            this.outPath = outPath;
            // Any colour space other than "Linear" produces "sRGB", so by default the format
            // argument reads "ETC2_RGBA,UBN,sRGB".
            this.colorSpace = colorSpace == "Linear" ? "lRGB" : "sRGB";
        }


        public void convert()
        {
            if (File.Exists(outPath))
            {
                File.Delete(outPath);
            }

            string tempPath = outPath + ".pvr";

            this.optionsList.Add("-i");
            this.optionsList.Add(this.originPath);
            this.optionsList.Add("-o");
            this.optionsList.Add(tempPath);
            this.optionsList.Add("-f");
            this.optionsList.Add("ETC2_RGBA,UBN," + this.colorSpace);

            run((bool result) =>
            {
                // There is a single two-second wait and no retry loop, so a file that appears
                // later than that is reported as a failure.
                if (!File.Exists(tempPath))
                {
                    Log.log(new object[] { "ETC2.convert - File.Exists.Sleep", tempPath });
                    //* 休眠2秒，等待文件写入完成
                    Thread.Sleep(2000);
                }
                if (File.Exists(tempPath))
                {
                    Log.log(new object[] { "ETC2.convert - File.Exists", tempPath, true });
                    if (File.Exists(outPath))
                    {
                        Log.log(new object[] { "ETC2.convert - File.Exists - outPath", tempPath, true });
                        File.Delete(outPath);
                    }

                    //* 去除文件头部52字节，是为兼容微信格式
                    byte[] fileBytes = File.ReadAllBytes(tempPath);
                    // For example, a 1,076-byte temporary file yields a 1,024-byte output.
                    byte[] outBytes = new byte[fileBytes.Length - 52];
                    Array.Copy(fileBytes, 52, outBytes, 0, outBytes.Length);

                    File.WriteAllBytes(outPath, outBytes);
                    // Unlike the other converters, the output is written fresh rather than moved,
                    // so the temporary file has to be removed explicitly.
                    File.Delete(tempPath);
                }
                else
                {
                    Log.log(new object[] { "ETC2.convert - File.Exists", tempPath, false });
                    throw new WXException("Wechat Texture Convert - ETC2 convert failed #0. file:[" + outPath + "]");
                }
            });

        }
    }
}
