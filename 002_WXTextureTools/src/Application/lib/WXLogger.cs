/*
 * Writes timestamped lines to one log file per run. Until init names that file, lines wait in
 * memory and are then written into it in their original order. A single lock covers buffering,
 * file creation and appending, so no line is lost or interleaved across threads. init announces
 * the file through UnityBridgeHandler, whose write logs that announcement back into the new file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WXTextureTools.Application.UnityBridge;

namespace wxlog
{
    /// <summary>
    /// 运行日志：每次调用一行，带时间戳，写入 dataDir/log/ 下的日志文件（多线程安全）
    /// </summary>
    public class WXLogger
    {
        private static readonly object locker = new object();
        private static string logPath = null;
        // 日志文件确定前的记录
        private static List<string> pending = new List<string>();

        /// <summary>
        /// 在 logDir 下创建本次运行的日志文件
        /// </summary>
        public static void init(string logDir)
        {
            lock (locker)
            {
                Directory.CreateDirectory(logDir);
                // The name is local time down to milliseconds. A second init in the same
                // millisecond would append to the same file.
                logPath = Path.Combine(logDir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
                // With nothing pending, Concat yields an empty string and AppendAllText just
                // creates the empty file.
                File.AppendAllText(logPath, string.Concat(pending), new UTF8Encoding(false));
                pending.Clear();
            }
            // Called after the lock is released; the announcing line goes through log, which takes
            // the lock again.
            UnityBridgeHandler.RecordFileMessage(logPath);
        }

        public static void log(params object[] args)
        {
            StringBuilder sb = new StringBuilder(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            foreach (object arg in args)
            {
                sb.Append(" ").Append(format(arg));
            }
            sb.Append(Environment.NewLine);
            lock (locker)
            {
                // Before init, or if init is never called (no -dataDir), lines only accumulate in
                // memory.
                if (logPath == null)
                {
                    pending.Add(sb.ToString());
                }
                else
                {
                    File.AppendAllText(logPath, sb.ToString(), new UTF8Encoding(false));
                }
            }
        }

        private static string format(object arg)
        {
            if (arg == null)
            {
                return "null";
            }
            // A string is IEnumerable of char, so it is tested first; otherwise it would print as
            // a list of characters.
            if (arg is string || !(arg is IEnumerable))
            {
                return arg.ToString();
            }
            // Collections are printed recursively, e.g. new[] { 1, 2 } gives "[1, 2]", and a null
            // element gives "null".
            List<string> items = new List<string>();
            foreach (object item in (IEnumerable)arg)
            {
                items.Add(format(item));
            }
            return "[" + string.Join(", ", items) + "]";
        }
    }
}
