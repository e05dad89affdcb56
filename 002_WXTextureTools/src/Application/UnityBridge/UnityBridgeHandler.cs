/*
 * Speaks to the Unity side one line at a time on standard output. A bracketed tag at the start of
 * each line names its kind. Every line is logged through WXLogger first, then written under a lock
 * so lines from several threads never interleave. ResponseBigMsg writes its text to a file and
 * sends only that file's path.
 */
using System;
using System.IO;
using System.Text;

namespace WXTextureTools.Application.UnityBridge
{
    /// <summary>
    /// 与 Unity 端的行协议：标准输出每行一条消息
    /// </summary>
    class UnityBridgeHandler
    {
        private static readonly object locker = new object();

        // 大消息文件所在的数据目录
        public static string dataDir = null;

        public static void ConsoleMessage(string msg)
        {
            write("[LOG]" + msg);
        }

        public static void ProgressMessage(int current, int total, string msg)
        {
            write("[PROGRESS]" + current + "," + total + "," + msg);
        }

        public static void ResponseMsg(string msg)
        {
            write("[DONE]" + msg);
        }

        public static void ResponseBigMsg(string msg)
        {
            string dir = string.IsNullOrEmpty(dataDir) ? Path.GetTempPath() : dataDir;
            Directory.CreateDirectory(dir);
            // The "N" GUID format gives 32 hex digits without hyphens, so concurrent calls get
            // distinct file names.
            string path = Path.Combine(dir, "bigmsg-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, msg, new UTF8Encoding(false));
            write("[BIGMSGDONE]" + path);
        }

        public static void ResponseErrorMsg(string msg)
        {
            // Carriage returns and newlines become spaces, so a multi-line message such as a stack
            // trace still fits the one-line protocol.
            write("[DONEERR]" + msg.Replace("\r", " ").Replace("\n", " "));
        }

        public static void RecordFileMessage(string path)
        {
            write("[RECORDFILE]" + path);
        }

        private static void write(string line)
        {
            // Logged outside this lock; WXLogger serialises file writes with its own lock.
            wxlog.WXLogger.log(line);
            lock (locker)
            {
                Console.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}
