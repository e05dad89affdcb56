/*
 * Sends one fixed string mixing Chinese, ASCII and full-width punctuation to the console channel,
 * and another as the response.
 */
using WXTextureTools.Application.Options;
using WXTextureTools.Application.UnityBridge;

namespace WXTextureTools.Application.AppCmdExec
{
    class ChineseTest
    {
        public ChineseTest()
        {
            UnityBridgeHandler.ConsoleMessage("从前有座山 abc 123");
            UnityBridgeHandler.ResponseMsg("山里有座庙 ,!@#%^& ！@#￥%……&");
        }
    }
}
