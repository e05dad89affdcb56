/*
 * Runs one command of the tool: it parses the arguments, optionally prepares a data directory,
 * then constructs the executor that -option names. Each executor object is discarded right away,
 * so any work it does is started from its constructor. Every failure is logged and answered with
 * one [DONEERR] line through UnityBridgeHandler. That covers exceptions caught here and ones
 * escaping on other threads, and the process then exits with 1; otherwise Main returns 0.
 */
using System;
using System.IO;
using System.Text;
using wxlog;
using WXTextureTools.Application.DataClean;
using WXTextureTools.Application.Global;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.Options;
using WXTextureTools.Application.UnityBridge;
using WXTextureTools.Application.utils;

namespace WXTextureTools.Application.AppCmdExec
{
    class Program
    {
        static int Main(string[] args)
        {
            // AutoFlush sends each protocol line to the reading process at once.
            // UTF8Encoding(false) keeps a byte-order mark from appearing before the first line.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });

            // 工作线程中的异常同样以一行错误应答结束
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                // Reports the crash in the same one-line error form the catch below uses. Exit(1)
                // then gives the same exit code as that path.
                fail(e.ExceptionObject as Exception);
                Environment.Exit(1);
            };

            try
            {
                OptionsConfig config = OptionsParser.ConsoleArgsParse(args);

                // Without -dataDir, no config is loaded and no log file is opened. WXLogger then
                // keeps its lines in memory, and ResponseBigMsg falls back to the temp folder.
                string dataDir = config.getConfig("-dataDir");
                if (!string.IsNullOrEmpty(dataDir))
                {
                    Directory.CreateDirectory(dataDir);
                    UnityBridgeHandler.dataDir = dataDir;
                    GlobalConfig.LoadConfig(dataDir);
                    // DeleteOldFiles runs on the log folder before WXLogger.init creates this
                    // run's file there, so the new file is never among what it is handed.
                    string logDir = dataDir + CONST.DS + "log";
                    DataClear.DeleteOldFiles(logDir);
                    WXLogger.init(logDir);
                }

                string option = config.getConfig("-option");
                switch (option)
                {
                    case "text": new WXTextureMinExec(config); break;
                    case "fb": new WXSlimFirstBundleExec(config); break;
                    case "fbDecompress": new WXFirstBundleDecompressExec(config); break;
                    case "mirror": new WXMirrorImageExec(config); break;
                    case "readerAB": new WXReaderAssetsBundle(config); break;
                    case "readerFB": new WXReaderFirstBundle(config); break;
                    case "ignore": new WXAssetsIgnoreExec(config); break;
                    case "convert": new WXConvertTextExec(config); break;
                    case "errorTest": new ErrorTest(config); break;
                    case "chineseTest": new ChineseTest(); break;
                    case "test": new Test(); break;
                    // Any value not listed, null included, reaches here and ends as a [DONEERR]
                    // reply.
                    default: throw new WXException("-option [" + option + "] is illegal!");
                }
            }
            catch (Exception e)
            {
                fail(e);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// A WXException answers with its own getErrMsg text; any other exception sends its full
        /// ToString, stack trace included, which ResponseErrorMsg flattens to one line.
        /// </summary>
        private static void fail(Exception e)
        {
            WXLogger.log(e);
            WXException wxe = e as WXException;
            UnityBridgeHandler.ResponseErrorMsg(wxe != null ? wxe.getErrMsg() : e.ToString());
        }
    }
}
