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
        public OppoConfig oppoConfig = new OppoConfig();
        public MiConfig miConfig = new MiConfig();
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

    public class OppoConfig
    {
        public string appid = "";
        public string version = "";
        public string sdkPayUrl = "";
    }

    public class MiConfig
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
        public Dictionary<string, Dictionary<string, string>> vivo = new Dictionary<string, Dictionary<string, string>>();
        public Dictionary<string, Dictionary<string, string>> oppo = new Dictionary<string, Dictionary<string, string>>();
        public Dictionary<string, Dictionary<string, string>> mi = new Dictionary<string, Dictionary<string, string>>();
        public Dictionary<string, Dictionary<string, string>> honor = new Dictionary<string, Dictionary<string, string>>();
    }
}
