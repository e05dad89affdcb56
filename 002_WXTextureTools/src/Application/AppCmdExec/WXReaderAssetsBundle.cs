/*
 * Prints texture information for one asset bundle. The constructor requires -abPath to be an
 * existing file that AssetBundleText.IsAssetBundle accepts, and -classDataPath to exist, throwing
 * WXException otherwise. It then builds an AssetBundleText from both paths and prints its texture
 * info. No files are written.
 */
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
    /// 只输出 ab 贴图信息 
    /// </summary> 
    class WXReaderAssetsBundle
    {
        OptionsConfig config;
        string abPath;
        string classDataPath;

        public WXReaderAssetsBundle(OptionsConfig config)
        {
            WXLogger.log("WXReaderAssetsBundle");
            this.config = config;

            checkConfig();
            todo();
        }

        private void checkConfig()
        {
            abPath = config.getConfig("-abPath");
            if (string.IsNullOrEmpty(abPath) || !File.Exists(abPath))
            {
                throw new WXException("-abPath [" + abPath + "] is not exists!");
            }
            // The format check runs after the existence check, so IsAssetBundle is only given
            // files that exist.
            if (!AssetBundleText.IsAssetBundle(abPath))
            {
                throw new WXException("-abPath [" + abPath + "] file is not assetsBundle!");
            }

            classDataPath = config.getConfig("-classDataPath");
            if (classDataPath == null || !File.Exists(classDataPath))
            {
                throw new WXException("-classDataPath [" + classDataPath + "] is not exists!");
            }
        }

        private void todo()
        {
            AssetBundleText assetsBundles = new AssetBundleText(abPath, classDataPath);
            assetsBundles.printTextInfo();
        }
    }
}
