/*
 * Data classes for the unified SDK settings, one per client, plus each client's ad ids. The oppo
 * and mi clients share ClientConfig, which has only an app id, a version and a pay URL. Every
 * string defaults to "" and every map to an empty dictionary, so a newly constructed SdkConfig has
 * no null members.
 */
using System.Collections.Generic;

namespace QGMiniGameCore
{
    /// <summary>
    /// 统一SDK配置，保存在 Assets/VIVO-GAME-SDK/Editor/QGSdkConfig.json
    /// </summary>
    public class SdkConfig
    {
        public string environment = "";
        public string version = "";
        public VivoConfig vivoConfig = new VivoConfig();
        public ClientConfig oppoConfig = new ClientConfig();
        public ClientConfig miConfig = new ClientConfig();
        public HonorConfig honorConfig = new HonorConfig();
        public SdkAdInfoConfig sdkAdInfoConfig = new SdkAdInfoConfig();
    }

    public class VivoConfig
    {
        public string appid = "";
        public string appKey = "";
        public string appSecret = "";
        public string version = "";
        public string sdkPayUrl = "";
    }

    // OPPO 与小米客户端的配置
    public class ClientConfig
    {
        public string appid = "";
        public string version = "";
        public string sdkPayUrl = "";
    }

    public class HonorConfig
    {
        public string appid = "";
        public string appSecret = "";
        public string version = "";
        public string sdkLoginUrl = "";
    }

    // 各客户端的广告配置：广告类型 -> { id1, id2, ... }
    public class SdkAdInfoConfig
    {
        /// <summary>
        /// Two levels of lookup: the outer key is an ad type and the inner map holds that type's
        /// ids, so vivo[type]["id1"] reads the first id of one ad type.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> vivo = new Dictionary<string, Dictionary<string, string>>();
        public Dictionary<string, Dictionary<string, string>> oppo = new Dictionary<string, Dictionary<string, string>>();
        public Dictionary<string, Dictionary<string, string>> mi = new Dictionary<string, Dictionary<string, string>>();
        public Dictionary<string, Dictionary<string, string>> honor = new Dictionary<string, Dictionary<string, string>>();
    }
}
