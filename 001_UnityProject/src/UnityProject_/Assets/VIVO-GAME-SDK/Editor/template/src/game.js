// vivo 小游戏入口：加载转换后的 Unity WebGL 构建（Build 目录和 env-config.json 由插件转换时复制到 src 下）
var unityNamespace = require('../engine/unity-namespace.js');
var env = require('./env-config.json');

// 占位符在插件转换时替换
var webglVersion = $WEBGL_VERSION;
console.log('vivo unity plugin $PLUGIN_VERSION, WebGL ' + webglVersion + ', ' + unityNamespace.unityColorSpace);

function fileName(url) {
    return url.substring(url.lastIndexOf('/') + 1);
}

// 首包资源加载方式：整包、CDN (wasmUrl)、vivo 分包 (wasmcode)
var dataUrl = env.dataUrl;
var codeUrl = env.codeUrl;
if (env.useSelfLoading) {
    dataUrl = env.envConfig.wasmUrl + '/' + fileName(env.dataUrl);
    codeUrl = env.envConfig.wasmUrl + '/' + fileName(env.codeUrl);
} else if (env.useSubPkgLoading) {
    dataUrl = 'wasmcode/' + fileName(env.dataUrl);
    codeUrl = 'wasmcode/' + fileName(env.codeUrl);
}

function start() {
    // Unity 的 loader.js 定义全局函数 createUnityInstance
    require('./' + env.loaderUrl);
    createUnityInstance(qg.createCanvas(), {
        dataUrl: dataUrl,
        frameworkUrl: env.frameworkUrl,
        codeUrl: codeUrl,
        streamingAssetsUrl: unityNamespace.deployUrl || 'StreamingAssets',
        productName: env.envConfig.name,
        productVersion: env.envConfig.versionName
    });
}

if (env.useSubPkgLoading) {
    qg.loadSubpackage({ name: 'wasmcode', success: start });
} else {
    start();
}
