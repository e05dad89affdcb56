using System.Collections.Generic;
using WXTextureTools.Application.Options;
using System.IO;
using WXTextureTools.Application.utils;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.Texture;
using WXTextureTools.Application.FirstBundle;
using wxlog;

namespace WXTextureTools.Application.AppCmdExec
{
    /// <summary> 
    /// 只输出 firstBundle 贴图信息 
    /// </summary> 
    class WXReaderFirstBundle
    {
        OptionsConfig config;
        string fbPath;
        string classDataPath;

        string infoPath;
        string infoDir;

        public WXReaderFirstBundle(OptionsConfig config)
        {
            WXLogger.log("WXReaderFirstBundle");
            this.config = config;

            checkConfig();
            todo();
        }

        private void checkConfig()
        {
            fbPath = config.getConfig("-fbPath");
            if (string.IsNullOrEmpty(fbPath) || !File.Exists(fbPath))
            {
                throw new WXException("-fbPath [" + fbPath + "] is not exists!");
            }
            if (!FirstBundleHandler.IsFirstBundle(fbPath))
            {
                throw new WXException("-fbPath [" + fbPath + "] file is not firstBundle!");
            }

            classDataPath = config.getConfig("-classDataPath");
            if (classDataPath == null || !File.Exists(classDataPath))
            {
                throw new WXException("-classDataPath [" + classDataPath + "] is not exists!");
            }

            // -infoPath is optional; infoDir stays null without it, and GetDirectoryName gives an
            // empty string for a bare file name, which the later folder check also skips.
            infoPath = config.getConfig("-infoPath");
            if (!string.IsNullOrEmpty(infoPath))
            {
                infoDir = Path.GetDirectoryName(infoPath);
            }
        }

        private void todo()
        {
            // The temp folder is emptied before unpacking, so files left from earlier runs are not
            // read.
            string tempDir = config.getConfig("-dataDir") + CONST.DS + "unpackTemp";
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            Utils.ClearDir(tempDir);

            FirstBundleHandler firstBundle = new FirstBundleHandler(fbPath, tempDir, classDataPath);
            firstBundle.unpack();

            // Both readers expect their inputs in tempDir's temp subfolder, under the names
            // CONST.default_resources_name and CONST.u3d_data_name.
            string tempPack = tempDir + CONST.DS + "temp";

            FirstBundleText resTextInfos = new FirstBundleText(tempPack + CONST.DS + CONST.default_resources_name, classDataPath);
            resTextInfos.printTextInfo();

            AssetBundleText u3dTextInfos = new AssetBundleText(tempPack + CONST.DS + CONST.u3d_data_name, classDataPath);
            u3dTextInfos.printTextInfo();

            if (!string.IsNullOrEmpty(infoPath))
            {
                // Resource textures come first, then the u3d data textures, each in its reader's
                // own order.
                List<TextStruct> textList = new List<TextStruct>();

                List<TextStruct> resTextures = resTextInfos.getTextInfo();
                List<TextStruct> u3dTextures = u3dTextInfos.getTextInfo();

                foreach (var v in resTextures)
                {
                    textList.Add(v);
                }

                foreach (var v in u3dTextures)
                {
                    textList.Add(v);
                }

                // If both lists are empty nothing is written, so an existing info file stays as it
                // was.
                if (textList.Count > 0)
                {
                    if (!string.IsNullOrEmpty(infoDir) && !Directory.Exists(infoDir))
                    {
                        Directory.CreateDirectory(infoDir);
                    }

                    // Each entry ends with a space, a comma and a newline, and cutting the last
                    // two characters removes the final comma and newline; for textures a and b the
                    // text is [{a} , newline {b} ].
                    string outString = "[";
                    foreach (var text in textList)
                    {
                        outString += string.Format("{{\"name\":\"{0}\",\"width\":{1},\"height\":{2},\"md5\":\"{3}\"}} ,\n", text.name, text.width, text.height, text.md5);
                    }
                    outString = outString.Substring(0, outString.Length - 2);
                    outString += "]";

                    // FileMode.Create replaces any existing file; the text is flushed when the
                    // using blocks close.
                    using (FileStream fs = new FileStream(infoPath, FileMode.Create, FileAccess.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(fs))
                        {
                            sw.Write(outString);
                        }
                    }
                }
            }
        }
    }
}
