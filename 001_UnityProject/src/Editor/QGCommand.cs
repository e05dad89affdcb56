/*
 * Drives the external mg-service CLI for a build folder: PackageRpk runs a build or release, and
 * RunServer starts a preview server. Each run parses the CLI's streamed output lines to advance
 * the progress bar and reports results through commandCallback. Init must be called first, because
 * it sets the working and output paths and starts the main-thread queue that progress updates rely
 * on. commandLog and hasBuildRpkEnd are per-run state shared between a launch method and its
 * callback, which is invoked on process-output threads.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using UnityEngine;

namespace QGMiniGameCore
{
    public class QGCommand
    {
        private string commandLog = "";

        private string workDir;
        /// <summary>
        /// The output folder checked for the finished package, built as buildSrc plus "/dist".
        /// </summary>
        private string rpkDir;
        /// <summary>
        /// Makes the end of a packaging run be handled once, whether it is marked by the dist path
        /// line, the success tag or the failure tag.
        /// </summary>
        private bool hasBuildRpkEnd;
        private CommandCallback commandCallback;

        private CommandHelper commandHelper;
        private ProgressBarHelper progressBarHelper;

        public QGCommand()
        {
            commandHelper = new CommandHelper();
            progressBarHelper = new ProgressBarHelper();
        }

        public void Init(string buildSrc, CommandCallback commandCallback)
        {
            workDir = commandHelper.FormatPath(buildSrc);
            rpkDir = commandHelper.FormatPath(buildSrc + "/dist");
            this.commandCallback = commandCallback;
            ProgressBarUtil.Initialize();

            QGLog.Log("QGCommand workDir "+ workDir);
        }

        void PackageRpkCallback(int level, string log)
        {
            // Stderr lines (level 2) count as errors unless they contain one of the listed
            // deprecation-warning phrases. Filtered lines fall through to the normal log branch
            // below.
            if (level == 2 && !string.IsNullOrEmpty(log)
                && !log.Contains("DEP_WEBPACK_COMPILATION_ASSETS")
                && !log.Contains("BREAKING CHANGE")
                && !log.Contains("Do changes to assets earlier")
                && !log.Contains("Compilation.PROCESS_ASSETS_STAGE_*")
                && !log.Contains("--trace-deprecation")
                && !log.Contains("DEP_WEBPACK_MODULE_ID")
                && !log.Contains("DeprecationWarning"))
            {
                QGLog.LogError(">>>" + log);
                // The install hint is printed only for the first error of a run, since commandLog
                // holds no error marker until this line appends one.
                if (!commandLog.Contains(">>ERROR>>"))
                {
                    QGLog.LogError("检查下全局依赖mg-service是否安装？可以运行 `npm i -g @vivo-minigame/cli` 安装下最新的vivo脚手架~");
                }
                
                commandLog = commandLog + ">>ERROR>> " + log + "\n";
            }
            else if (!string.IsNullOrEmpty(log))
            {
                commandLog = commandLog + ">>LOG>> " + log + "\n";
                if (log.Contains("mg-service build") || log.Contains("mg-service release"))
                {
                    progressBarHelper.UpdateProgressBar(ProgressInfo.build);
                }
                else if (log.Contains(rpkDir + " ") || log.Contains(CommandHelper.CommandEndSuccessedTag))
                {
                    if (!hasBuildRpkEnd)
                    {
                        // Reached on a line with the dist path followed by a space, or on the
                        // success tag RunCmdAsync sends for exit code 0. The folder's existence
                        // decides the outcome, so a zero exit with no dist folder is reported as a
                        // failure.
                        if (Directory.Exists(rpkDir))
                        {
                            commandLog = "打包结束：" + log + "\n\n" + commandLog;
                            QGLog.Log(commandLog);
                            QGLog.LogWarning("PackageRpkCallback>" + rpkDir);
                            hasBuildRpkEnd = true;
                            if (commandCallback != null)
                            {
                                // Only this success branch passes RunBuildEnd and the dist path to
                                // the caller; the failure branches just clear the progress bar.
                                commandCallback(ProgressInfo.RunBuildEnd, rpkDir);
                            }
                            progressBarHelper.UpdateProgressBar(ProgressInfo.RunBuildEnd);
                        }
                        else
                        {
                            QGLog.Log(commandLog);
                            QGLog.LogError(">>>打包失败，rpk未成功生成");
                            hasBuildRpkEnd = true;
                            progressBarHelper.UpdateProgressBar(ProgressInfo.RunBuildEnd);
                        }
                    }
                }
                else if (log.Contains(CommandHelper.CommandEndFailedTag))
                {
                    if (!hasBuildRpkEnd)
                    {
                        commandLog = "打包结束：" + log + "\n\n" + commandLog;
                        QGLog.LogError(">>>" + commandLog);
                        hasBuildRpkEnd = true;
                        progressBarHelper.UpdateProgressBar(ProgressInfo.RunBuildEnd);
                    }
                }
            }
        }

        public void PackageRpk(bool isReleaseSign)
        {
            // The three stages are queued back to back, so by the next editor update the bar shows
            // install at 50%.
            progressBarHelper.UpdateProgressBar(ProgressInfo.start);

            progressBarHelper.UpdateProgressBar(ProgressInfo.prepare);

            try
            {
                commandLog = "";
                hasBuildRpkEnd = false;

                progressBarHelper.UpdateProgressBar(ProgressInfo.install);

                // Not awaited: RunCmdAsync returns after starting the process and writing to its
                // input. The rest of the run arrives through PackageRpkCallback.
                Task commandTask = commandHelper.RunCmdAsync(isReleaseSign ? "mg-service release" : "mg-service build",
                    workDir, PackageRpkCallback, false);
            }
            catch (Exception ex)
            {
                QGLog.LogError($"Error: {ex.Message}");
                progressBarHelper.UpdateProgressBar(ProgressInfo.RunBuildEnd);
            }
        }


        void RunServerCallback(int level, string log)
        {
            if (level == 2 && !string.IsNullOrEmpty(log)
                && !log.Contains("DEP_WEBPACK_COMPILATION_ASSETS")
                && !log.Contains("BREAKING CHANGE")
                && !log.Contains("Do changes to assets earlier")
                && !log.Contains("Compilation.PROCESS_ASSETS_STAGE_*")
                && !log.Contains("--trace-deprecation")
                && !log.Contains("DEP_WEBPACK_MODULE_ID")
                && !log.Contains("DeprecationWarning"))
            {
                QGLog.LogError(">>>"+ log);
                if (!commandLog.Contains(">>ERROR>>"))
                {
                    QGLog.LogError("检查下全局依赖mg-service是否安装？可以运行 `npm i -g @vivo-minigame/cli` 安装下最新的vivo脚手架~");
                }

                commandLog = commandLog + ">>ERROR>> " + log + "\n";
            }
            else if (!string.IsNullOrEmpty(log))
            {
                // Lines echoing the server command move the bar to the server stage at 70%.
                if (log.Contains("mg-service server"))
                {
                    progressBarHelper.UpdateProgressBar(ProgressInfo.server);
                }
                else
                {
                    if (log.Contains(CommandHelper.CommandEndSuccessedTag))
                    {
                        progressBarHelper.UpdateProgressBar(ProgressInfo.RunServerEnd);
                    }
                    else if (log.Contains(CommandHelper.CommandEndFailedTag))
                    {
                        progressBarHelper.UpdateProgressBar(ProgressInfo.RunServerEnd);
                    }
                    else if (log.Contains("地址"))
                    {
                        // Only a line containing 地址 is searched for an address. A non-empty match
                        // resets commandLog and reports RunServerEnd with the URL.
                        string url = GetUrlFromLog(log);
                        if (!string.IsNullOrEmpty(url))
                        {
                            commandLog = "";
                            QGLog.Log("QGCommand update qrUrl " + url);
                            if (commandCallback != null)
                            {
                                commandCallback(ProgressInfo.RunServerEnd, url);
                            }
                            progressBarHelper.UpdateProgressBar(ProgressInfo.RunServerEnd);
                        }
                    }
                }
                
            }
                        
        }


        public void RunServer()
        {
            progressBarHelper.UpdateProgressBar(ProgressInfo.start);

            try
            {
                // isKill true makes the helper stop the server process it started earlier before
                // launching a new one.
                Task commandTask = commandHelper.RunCmdAsync("mg-service server", workDir, RunServerCallback, true);
            }
            catch (Exception ex)
            {
                QGLog.LogError($"Error: {ex.Message}");
                progressBarHelper.UpdateProgressBar(ProgressInfo.RunServerEnd);
            }
        }

        public void KillProcessByServerPort(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return;
                }

                Uri uri = new Uri(url);
                int port = uri.Port;

                string command = $"lsof -i :{port} -t | xargs -r kill -9";

                commandHelper.RunCmd(command);
            }
            catch (Exception ex)
            {
                QGLog.Log($"KillProcessByServerPort Error: {ex.Message}");
            }
        }

        public string GetUrlFromLog(string log)
        {
            string url = "";

            if (string.IsNullOrEmpty(log))
            {
                return url;
            }

            if (log.Contains("http://"))
            {
                // 定义正则表达式，匹配 IP 地址和端口
                var regex = new System.Text.RegularExpressions.Regex(@"(https?:\/\/)?((?:\d{1,3}\.){3}\d{1,3})(:\d{1,5})([\/\w\.-]*)*\/?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var match = regex.Match(log);
                if (match.Success)
                {
                    url = match.Value;
                }
            }

            return url;
        }
    }
}
