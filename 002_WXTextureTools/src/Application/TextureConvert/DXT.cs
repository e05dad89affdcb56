/*
 * Converts a texture to BC3 by running an external command-line tool with input, output and format
 * options. The tool writes outPath plus ".dds". The callback given to the inherited run moves that
 * file onto outPath, or throws a WXException if it is absent.
 */
using WXTextureTools.Application.Global;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.utils;
using System;
using System.IO;
using Log = wxlog.WXLogger;

namespace WXTextureTools.Application.TextureConvert
{
    public class DXT: ConvertCmdBase
    {
        private static string exec;

        private string originPath;
        private string outPath;
        private string colorSpace;

        static DXT()
        {
            exec = CONST.isMacOS ? "PVRTexToolCLI" : "PVRTexToolCLI.exe";
        }

        public DXT(string execRoot, string originPath, string outPath, int witdh = 2048, string colorSpace = "Gamma") : base(witdh)
        {
            this.execPath = execRoot + CONST.DS + exec;
            this.originPath = originPath;
            this.outPath = outPath;
            // Only the exact string "Linear" selects "lRGB"; every other value, null included,
            // yields "sRGB". That value becomes the last field of the format argument, for example
            // "BC3,UBN,sRGB".
            this.colorSpace = colorSpace == "Linear" ? "lRGB" : "sRGB";
        }

        public void convert()
        {
            // Deleting an existing outPath first means a failed run cannot leave an older result
            // behind that looks current.
            if (File.Exists(outPath))
            {
                File.Delete(outPath);
            }

            string tempPath = outPath + ".dds";

            this.optionsList.Add("-i");
            this.optionsList.Add(this.originPath);
            this.optionsList.Add("-o");
            this.optionsList.Add(tempPath);
            this.optionsList.Add("-f");
            this.optionsList.Add("BC3,UBN," + this.colorSpace);

            run((bool result) =>
            {
                // The result flag is not consulted; success is judged only by whether the
                // temporary file exists.
                if (File.Exists(tempPath))
                {
                    Log.log(new object[] { "DXT.convert - File.Exists", tempPath, true });
                    if (File.Exists(outPath))
                    {
                        Log.log(new object[] { "DXT.convert - File.Exists - outPath", tempPath, true });
                        File.Delete(outPath);
                    }
                    File.Move(tempPath, outPath);
                }
                else
                {
                    Log.log(new object[] { "DXT.convert - File.Exists", tempPath, false });
                    throw new WXException("Wechat Texture Convert - DXT5 convert failed #0. file:[" + outPath + "]");
                }
            });

        }
    }
}
