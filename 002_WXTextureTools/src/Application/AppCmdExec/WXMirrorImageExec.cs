/*
 * Mirrors one image file into another: the constructor checks -inPath and -outPath, converts with
 * MirrorImage and replies with the output path to the Unity bridge.
 */
using System.IO;
using wxlog;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.Options;
using WXTextureTools.Application.PhotoOutput;
using WXTextureTools.Application.UnityBridge;

namespace WXTextureTools.Application.AppCmdExec
{
    class WXMirrorImageExec
    {
        OptionsConfig config;

        string inPath = string.Empty;// 翻转的图片文件 inPath
        string outPath = string.Empty;// 输出的图片文件 的全路径
        string dataDir = string.Empty;

        public WXMirrorImageExec(OptionsConfig config)
        {
            WXLogger.log("WXMirrorImageExec");

            this.config = config;

            checkConfig();
            todo();
        }

        private void checkConfig()
        {
            dataDir = config.getConfig("-dataDir");

            inPath = config.getConfig("-inPath");
            // The input must be non-empty and an existing file, while the output only has to be
            // non-empty.
            if (string.IsNullOrEmpty(inPath) || !File.Exists(inPath))
            {
                throw new WXException("-inPath file [" + inPath + "] is not exists!");
            }

            outPath = config.getConfig("-outPath");
            if (string.IsNullOrEmpty(outPath))
            {
                throw new WXException("-outPath file [" + outPath + "] is not exists!");
            }
        }

        private void todo()
        {
            MirrorImage.convert(inPath, outPath);
            // The reply is sent only after convert returns; if convert throws, no reply goes out.
            UnityBridgeHandler.ResponseMsg(outPath);
        }
    }

}
