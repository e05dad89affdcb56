/*
 * An exception that keeps its own copy of the message. The message constructor also logs it
 * through WXLogger, while the parameterless one logs nothing and makes getErrMsg return an empty
 * string.
 */
using System;
using wxlog;

namespace WXTextureTools.Application.lib
{
    class WXException : Exception
    {
        private string wxMessage;

        public WXException()
        {
            this.wxMessage = "";
        }

        public WXException(string message) : base(message)
        {
            this.wxMessage = message;
            WXLogger.log(new object[]
            {
                "WXException",
                message
            });
        }

        public string getErrMsg()
        {
            return this.wxMessage;
        }
    }
}
