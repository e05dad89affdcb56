/*
 * Runs an external PNG quantizer over a single file. The argument list names originPath as both
 * the input and the "-o" target, followed by "-f". outPath appears only in the failure message.
 */
using WXTextureTools.Application.lib;
using WXTextureTools.Application.utils;

namespace WXTextureTools.Application.TextureConvert
{
    public class PNGmin : ConvertCmdBase
    {
        private static string exec;

        private string originPath;
        private string outPath;

        static PNGmin()
        {
            exec = CONST.isMacOS ? "pngquant" : "pngquant.exe";
        }

        public PNGmin(string execRoot, string originPath, string outPath, int witdh = 2048) : base(witdh)
        {
            this.execPath = execRoot + CONST.DS + exec;
            this.originPath = originPath;
            this.outPath = outPath;
        }

        public void convert()
        {
            this.optionsList.Add(this.originPath);
            this.optionsList.Add("-o");
            this.optionsList.Add(this.originPath);
            this.optionsList.Add("-f");

            run((bool result) =>
            {
                // Unlike the texture converters, success here is decided by the result flag passed
                // to the callback, and a false value throws a WXException.
                if (!result)
                {
                    throw new WXException("Wechat Texture Convert - PNGmin convert failed #0. file:[" + outPath + "]");
                }
            });

        }

    }
}
