/*
 * Enumerates four file kinds: assets, bundle, web and resource files.
 */
namespace AssetStudio
{
    public enum FileType
    {
        AssetsFile,
        BundleFile,
        WebFile,
        ResourceFile
    }
}
