// Unity 在 vivo 小游戏中的运行配置，占位符在插件转换时替换
module.exports = {
    // StreamingAssets（Addressable）资源的 CDN 地址
    deployUrl: "$DEPLOY_URL",
    textureHashLength: $TEXTURE_HASH_LENGTH,
    needCacheTextures: $NEED_CACHE_TEXTURES,
    texturesPath: "$TEXTURES_PATH",
    bundleHashLength: $BUNDLE_HASH_LENGTH,
    unityColorSpace: "$UNITY_COLORSPACE"
};
