/*
 * Base class for running an external converter. A subclass sets execPath, options and optionsList,
 * then calls run. run starts the process with a timeout scaled from the image width, retries with
 * longer timeouts up to three times, and passes the final outcome to an optional callback.
 */
using System.Collections.Generic;
using System.Diagnostics;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.utils;
using Log = wxlog.WXLogger;

namespace WXTextureTools.Application.TextureConvert
{
    public class ConvertCmdBase
    {
        protected string execPath = "";
        protected string options = "";
        protected List<string> optionsList = new List<string>();

        private static int[] TimeoutLevel = new int[] { 1, 2, 5 };
        /// <summary>
        /// Keys are checked in the order listed, largest first, and the first key not above the
        /// width wins. For example, width 1500 matches 1024, so the factor is 70 and the timeouts
        /// are 70, 140 and 350 seconds. Widths below 256 use 30.
        /// </summary>
        private static Dictionary<int, int> TimeoutFactor = new Dictionary<int, int>() { { 4096, 200 }, { 2048, 80 }, { 1024, 70 }, { 512, 60 }, { 256, 40 } };
        //* 求值因子
        private int factor = 30;
        //* 当前转化超时时间 - 秒
        private int outtime = 30;

        public ConvertCmdBase(int width)
        {
            foreach (KeyValuePair<int,int> item in TimeoutFactor)
            {
                if (width>= item.Key)
                {
                    factor = TimeoutFactor[item.Key];
                    return;
                }
            }
            factor = 30;
        }


        /// <summary>
        /// Runs synchronously. Each attempt sets outtime before calling runCmd, the loop stops at
        /// the first success, and the callback receives the result of the last attempt.
        /// </summary>
        protected void run(System.Action<bool> callback = null)
        {
            bool result = false;
            //* 多超时等级执行，最多执行3次
            for (int index = 0; index < TimeoutLevel.Length; index++)
            {
                outtime = TimeoutLevel[index] * factor;
                Log.log(new object[] { "ConvertCmdBase.run - outtime", TimeoutLevel[index], factor, outtime });

                result = runCmd();
                Log.log(new object[] { "ConvertCmdBase.run - res", result });
                //* 成功则退出执行
                if (result) //* 执行成功
                {
                    break;
                }
            }

            if (callback != null)
            {
                callback(result);
            }
        }

        /// <summary>
        /// 执行Cmd指令
        /// </summary>
        /// <returns>
        /// true 进程在超时前结束
        /// false 进程执行超时
        /// </returns>
        private bool runCmd()
        {
            // Builds the arguments from options followed by each list item, quoting any item that
            // contains a space. For example, "-q" with ["-i","a b.png"] becomes -q -i  "a b.png"
            // after Trim.
            string argsStr = this.options;
            if (this.optionsList.Count != 0)
            {
                foreach (string _str in this.optionsList)
                {
                    string _item = _str;
                    //*check 带有空格转化
                    bool hasSpace = _item.IndexOf(" ") != -1;
                    if (hasSpace)
                    {
                        _item = " \"" + _item + "\" ";
                    }
                    argsStr += " " + _item;
                }
            }
            argsStr = argsStr.Trim();

            Log.log(new object[] { "ConvertCmdBase.runCmd - options", this.execPath, argsStr, this.outtime * 1000});

            using (Process process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = this.execPath,
                    Arguments = argsStr,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            })
            {
                process.Start();
                //* 读取输出，避免缓冲区写满阻塞进程
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Success means only that the process exited within the timeout; the exit code is
                // not checked.
                bool result = process.WaitForExit(this.outtime * 1000);
                Log.log(new object[] { "ConvertCmdBase.runCmd - WaitForExit", result});
                if (result)
                {
                    return true;
                }
                else
                {
                    //* 超时进程结束掉，避免与下一次执行同时写入输出
                    process.Kill();
                    return false;
                }
            }
        }
    }
}
