using System;
using System.IO;

using WXTextureTools.Application.utils;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.Options;
using WXTextureTools.Application.FirstBundle;
using WXTextureTools.Application.UnityBridge;

namespace WXTextureTools.Application.AppCmdExec
{
    /// <summary> 
    /// 对图片精简
    /// </summary> 
    class WXSlimFirstBundleExec
    {
        OptionsConfig config;

        string classDataPath;
        string sourceDir;
        string sourcePath;
        string filename;
        string outDir;

        string tempDir;

        /// <summary>
        /// Every '&amp;'-separated -do value must equal one of these exactly, with the same letter
        /// case.
        /// </summary>
        static string[] doKeywordList = {

            "slim",//精简包体
            "delmetadata"//删除元数据
        };

        /// <summary>
        /// Set by checkConfig before hasDoValue first reads it.
        /// </summary>
        string[] doValues;
        string slimConfPath;

        string dataDir;


        public WXSlimFirstBundleExec(OptionsConfig config)
        {
            this.config = config;

            checkConfig();
            todo();
        }

        private void checkConfig()
        {
            classDataPath = config.getConfig("-classDataPath");
            if (classDataPath == null || !File.Exists(classDataPath))
            {
                throw new WXException("-classDataPath [" + classDataPath + "] is not exists!");
            }

            string p_do = config.getConfig("-do");
            if (p_do == null)
            {
                throw new WXException("The [-do] option is necessary!");
            }

            // For example "slim&delmetadata" gives two accepted values, while "slim&" gives an
            // empty second value that matches no keyword and throws.
            doValues = p_do.Split('&');
            foreach (var doValue in doValues)
            {
                bool isMacth = false;
                foreach (var doKey in doKeywordList)
                {
                    if (doKey.Equals(doValue))
                    {
                        isMacth = true;
                        break;
                    }
                }
                if (!isMacth)
                {
                    throw new WXException("-do [" + p_do + "] is illegal!");
                }
            }

            // The slim config path is required and checked only when slim is requested.
            if (hasDoValue("slim"))
            {
                slimConfPath = config.getConfig("-slimConfPath");
                if (string.IsNullOrEmpty(slimConfPath))
                {
                    throw new WXException("-slimConfPath [" + slimConfPath + "] is not exists!");
                }

                if (!File.Exists(slimConfPath))
                {
                    throw new WXException("-slimConfPath [" + slimConfPath + "] file is not exists!");
                }
            }

            sourceDir = config.getConfig("-sourceDir");
            if (sourceDir != null)
            {
                sourceDir = Utils.PathSuffixFix(config.getConfig("-sourceDir"));
                if (sourceDir == null || !Directory.Exists(sourceDir))
                {
                    throw new WXException("-sourceDir [" + sourceDir + "] is not exists!");
                }
                sourcePath = Utils.SeatchDirFirstBundle(sourceDir);
            }

            // -sourcePath, when given, replaces the file found in -sourceDir.
            string p_sourcePath = config.getConfig("-sourcePath");
            if (p_sourcePath != null)
            {
                sourcePath = p_sourcePath;
            }

            if (sourcePath != null)
            {
                if (!File.Exists(sourcePath))
                {
                    throw new WXException("-sourcePath [" + sourcePath + "] is not exists!");
                }
                FileInfo sourceFileInfo = new FileInfo(sourcePath);
                filename = sourceFileInfo.Name;
            }

            if (sourcePath == null && sourceDir == null)
            {
                throw new WXException("-sourcePath and -sourceDir is all empty!");
            }

            dataDir = config.getConfig("-dataDir");

            tempDir = dataDir + CONST.DS + "unpackTemp";
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            Utils.ClearDir(tempDir);

            // outDir must already exist; it is not created here.
            outDir = Utils.PathSuffixFix(config.getConfig("-outDir"));

            if (outDir == null || !Directory.Exists(outDir))
            {
                throw new WXException("-outDir [" + outDir + "] is not exists!");
            }
        }

        private bool hasDoValue(string value)
        {
            foreach (var doKey in doValues)
            {
                if (doKey.Equals(value))
                {
                    return true;
                }
            }
            return false;
        }

        private void todo()
        {
            var fileInfo = new FileInfo(sourcePath);
            // The size is taken before processing so the reply can compare it with the output
            // size.
            long oldsize = fileInfo.Length;

            //-------------- firstBundle 解包 执行对 bundle 的处理
            FirstBundleHandler firstBundle = new FirstBundleHandler(sourcePath, tempDir, classDataPath);

            // 1. 解包
            firstBundle.unpack();

            // 2. 删除 元数据
            if (hasDoValue("delmetadata"))
            {
                // Metadata removal always runs before slimming, whatever their order in -do.
                firstBundle.delMetadata();
            }

            // 3. 按配置精简
            if (hasDoValue("slim"))
            {
                firstBundle.slim(slimConfPath, dataDir);
            }

            // 4. 合成输出文件
            string filePath = outDir + CONST.DS + filename;
            // The bundle is joined whether one step ran or both.
            firstBundle.join(filePath);

            //---------------交付信息
            string outMsg = filePath+"\n";// 增加输出

            FileInfo oFileInfo = new FileInfo(filePath);

            // The reply has three lines: output path, original size and output size in bytes, for
            // example the path, 1048576 and 524288.
            UnityBridgeHandler.ResponseBigMsg(outMsg + oldsize.ToString() + "\n" + oFileInfo.Length.ToString());
        }
    }
}
