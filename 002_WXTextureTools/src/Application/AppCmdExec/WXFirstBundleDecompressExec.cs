using System.IO;

using WXTextureTools.Application.Options;
using WXTextureTools.Application.utils;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.Texture;
using WXTextureTools.Application.FirstBundle;
using WXTextureTools.Application.UnityBridge;
using WXTextureTools.Application.Record;
namespace WXTextureTools.Application.AppCmdExec
{
    /// <summary> 
    /// 解包 firstBundle 并导出其中的贴图
    /// </summary> 
    class WXFirstBundleDecompressExec
    {
        OptionsConfig config;
        BundlePicRecord bundlePicRecord;

        string classDataPath;
        string sourceDir;
        string sourcePath;
        string filename;
        string tempDir;
        string unpackTexturesDir;
        string dataDir;


        public WXFirstBundleDecompressExec(OptionsConfig config)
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

            sourceDir = config.getConfig("-sourceDir");
            if (sourceDir != null)
            {
                // The value from PathSuffixFix is what gets validated and then searched for a
                // firstBundle, which becomes sourcePath.
                sourceDir = Utils.PathSuffixFix(config.getConfig("-sourceDir"));
                if (sourceDir == null || !Directory.Exists(sourceDir))
                {
                    throw new WXException("-sourceDir [" + sourceDir + "] is not exists!");
                }
                sourcePath = Utils.SeatchDirFirstBundle(sourceDir);
            }

            // An explicit -sourcePath replaces any file found in -sourceDir.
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

            // Both working folders are created if absent and then emptied, so every run starts
            // from empty folders.
            tempDir = dataDir + CONST.DS + "unpackTemp";
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            Utils.ClearDir(tempDir);

            unpackTexturesDir = dataDir + CONST.DS + "firstBundleTextures";
            if (!Directory.Exists(unpackTexturesDir))
            {
                Directory.CreateDirectory(unpackTexturesDir);
            }
            Utils.ClearDir(unpackTexturesDir);
        }

        private void todo()
        {
            // Reads the same -dataDir value that checkConfig already stored.
            dataDir = config.getConfig("-dataDir");

            bundlePicRecord = new BundlePicRecord(dataDir, "FIRSTBUNDLETEXTURES.json");

            FirstBundleHandler firstBundle = new FirstBundleHandler(sourcePath, tempDir, classDataPath);
            // The bundle is unpacked into tempDir before splitText exports its textures to
            // unpackTexturesDir with the Gamma color space argument.
            firstBundle.unpack();

            firstBundle.splitText(unpackTexturesDir, "Gamma", null, true);

            // The handler is recorded after export, tempDir is deleted, and only then is the
            // record saved; the reply is the saved record's path.
            bundlePicRecord.recordFileDone(firstBundle);

            Utils.DelectDir(tempDir);

            bundlePicRecord.save();
            UnityBridgeHandler.ResponseMsg(bundlePicRecord.getDealsFileRecordPath());
        }
    }
}
