/*
 * Wraps a command-line ASTC encoder. The static constructor picks the executable for the host, and
 * the constructor resolves its path and normalizes the options. convert then builds the arguments
 * and hands a callback to the inherited run. The encoder writes outPath plus ".astc", which the
 * callback renames onto outPath, and a missing temporary file means failure.
 */
using WXTextureTools.Application.Global;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.utils;
using System;
using System.IO;
using Log = wxlog.WXLogger;

namespace WXTextureTools.Application.TextureConvert
{
    public class ASTC: ConvertCmdBase
    {
        private static string exec;

        private string originPath;
        private string outPath;
        private string blockSize;
        private string colorSpace;
        static ASTC()
        {
            // On macOS, isM1 picks the neon build and otherwise the avx2 build; other hosts get
            // the sse4.1 ".exe".
            exec = CONST.isMacOS? (CONST.isM1? "astcenc-neon":"astcenc-avx2"): "astcenc-sse4.1.exe";
        }

        public ASTC(string execRoot, string originPath, string outPath, string blockSize = "8x8", int witdh = 2048, string colorSpace = "Gamma"): base(witdh)
        {
            this.execPath = execRoot + CONST.DS + exec;
            this.originPath = originPath;
            this.outPath = outPath;
            this.blockSize = blockSize == null? "8x8": blockSize; // "4x4" "5x5" "6x6" "8x8"
            // Any value except exactly "Linear", null included, yields "-cs".
            this.colorSpace = colorSpace == "Linear"? "-cl": "-cs";
        }

        public void convert()
        {
            if (File.Exists(outPath))
            {
                File.Delete(outPath);
            }

            string tempPath = outPath + ".astc";

            // A leftover temporary file is taken as the result, and the encoder is never started.
            if (File.Exists(tempPath))
            {
                File.Move(tempPath, outPath);
                return;
            }

            // The order is fixed: colour flag, input, output, block size, then the quality preset.
            this.optionsList.Add(this.colorSpace);
            this.optionsList.Add(this.originPath);
            this.optionsList.Add(tempPath);
            this.optionsList.Add(this.blockSize);
            this.optionsList.Add("-medium");

            run((bool result) =>
            {
                // The result flag is ignored here; only the presence of the temporary file decides
                // success.
                if (File.Exists(tempPath))
                {
                    Log.log(new object[] { "ASTC.convert - File.Exists", tempPath, true });
                    if (File.Exists(outPath))
                    {
                        Log.log(new object[] { "ASTC.convert - File.Exists - outPath", tempPath, true });
                        File.Delete(outPath);
                    }
                    File.Move(tempPath, outPath);
                }
                else
                {
                    Log.log(new object[] { "ASTC.convert - File.Exists", tempPath, false });
                    throw new WXException("Wechat Texture Convert - ASTC convert failed #0. file:[" + outPath + "]");
                }
            });

        }

        
    }
}
