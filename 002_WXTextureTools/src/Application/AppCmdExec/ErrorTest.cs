/*
 * Raises a deliberate WXException to exercise error handling. When "-thread" is missing, empty or
 * "main", the constructor throws it directly; otherwise the constructor starts a thread that
 * throws it, and the constructor itself returns normally.
 */
using System;
using System.Threading;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.Options;
using wxlog;

namespace WXTextureTools.Application.AppCmdExec
{
    class ErrorTest
    {
        private bool testThread;

        public ErrorTest(OptionsConfig config)
        {
            WXLogger.log("ErrorTest");

            string thread = config.getConfig("-thread");

            if (string.IsNullOrEmpty(thread) || thread == "main")
            {
                this.testThread = false;
            }
            else
            {
                this.testThread = true;
            }

            if (!this.testThread)
            {
                throw new WXException("Test Error.");
            }

            try
            {
                // Only a failure to create or start the thread is caught here; the exception that
                // process throws happens later on the new thread, outside this try block.
                Thread process = new Thread(new ThreadStart(this.process));
                process.Start();
            }
            catch(Exception e)
            {
                WXLogger.log(e);
                throw new WXException("Test Create Thread Error.");
            }
        }

        private void process()
        {
            throw new WXException("Test Thread Error.");
        }
    }
}
