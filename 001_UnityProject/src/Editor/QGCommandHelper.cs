/*
 * Launches shell commands for the editor and locates the mg-service executable. CreateCmdProcess
 * builds a hidden process with redirected UTF-8 streams: on macOS it uses the user's shell with
 * mg-service's folder prepended to PATH, elsewhere cmd.exe. RunCmdAsync streams output lines to a
 * callback, while RunCmd blocks and returns all output at once. The static lookups try a
 * shell-based which first and a fixed list of paths second, and sProcess lets a later run stop an
 * earlier long-lived process.
 */
using System;
using System.IO;
using System.Net;
using UnityEngine;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;

namespace QGMiniGameCore
{
    public class CommandHelper
    {
        /// <summary>
        /// RunCmdAsync sends these tags through the log callback after exit, and QGCommand matches
        /// on their text, so editing them changes how runs are seen to end.
        /// </summary>
        public static string CommandEndSuccessedTag = "command-end completed successfully";
        public static string CommandEndFailedTag = "command-end failed with exit code";

        public delegate void CommandLogPrint(int level, string log);
        private Process sProcess;

        /// <summary>
        /// Turns every separator into a backslash, then back to forward slashes only in the macOS
        /// editor. So "a/b" stays "a/b" there but becomes "a\b" on other editors.
        /// </summary>
        public string FormatPath(string path)
        {
            path = path.Replace("/", "\\");
            if (Application.platform == RuntimePlatform.OSXEditor)
            {
                path = path.Replace("\\", "/");
            }
            return path;
        }

        /// <summary>
        /// logPrint receives level 0 for stdout and 2 for stderr, and empty lines are skipped. With
        /// isKill, the process from the previous isKill run is killed first, and the new one is
        /// remembered in its place.
        /// </summary>
        public async Task RunCmdAsync(string args, string workingDir = "", CommandLogPrint logPrint = null, bool isKill = false)
        {
            if (isKill)
            {
                try
                {
                    if (sProcess != null)
                    {
                        QGLog.Log("sProcess  kill");

                        sProcess.Kill();
                        sProcess.Close();
                    }
                }
                catch (Exception ex)
                {
                    QGLog.LogError("RunCmdAsync: " + ex.Message);
                }
            }

            using (Process process = CreateCmdProcess(args, workingDir))
            {
                if (isKill)
                {
                    sProcess = process;
                }

                process.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        if (logPrint != null)
                        {
                            logPrint(0, e.Data);
                        }
                    }
                };

                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        if (logPrint != null)
                        {
                            logPrint(2, e.Data);
                        }
                    }
                };

                // Async reads start before stdin is written, so the child cannot stall on a full
                // output pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Sends one "y" line and disposes the writer, which closes stdin. A yes/no prompt
                // is answered, and any later read sees end of input.
                try
                {
                    using (var writer = process.StandardInput)
                    {
                        if (writer.BaseStream.CanWrite)
                        {
                            writer.WriteLine("y");
                        }
                    }
                }
                catch (IOException)
                {
                    // 命令已结束，无需再确认
                }

                // WaitForExit blocks a pool thread, leaving the editor thread free while the
                // command runs.
                await Task.Run(() => process.WaitForExit());

                if (logPrint != null)
                {
                    if (process.ExitCode == 0)
                    {
                        logPrint(0, CommandEndSuccessedTag);
                    }
                    else
                    {
                        // For example, exit code 1 gives "command-end failed with exit code, 1".
                        logPrint(0, $"{CommandEndFailedTag}, {process.ExitCode}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns stdout and stderr as a two-element array. Exit is polled once a second, so
        /// timeout counts roughly in seconds, and a process still running after that many checks is
        /// killed. A timeout of 0 kills it at once if it has not already exited, and results are
        /// read only after exit or kill.
        /// </summary>
        public string[] RunCmd(string args, string workingDir = "", int timeout = 60)
        {
            string[] result = new string[2];

            using (Process process = CreateCmdProcess(args, workingDir))
            {
                // 同时读取输出和错误，避免管道写满阻塞进程
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();

                for (int i = 0; i < timeout; i++)
                {
                    if (process.HasExited) { break; }

                    System.Threading.Thread.Sleep(1000);
                }

                if (!process.HasExited)
                {
                    process.Kill();
                }

                result[0] = output.Result;
                result[1] = error.Result;
            }

            return result;
        }

        /// <summary>
        /// 获取 mg-service 的完整路径
        /// 通过登录 shell 加载配置文件后执行 which 查找，获取不到则返回空字符串
        /// </summary>
        public static string GetQGPath()
        {
            // Falls back to bash when SHELL is unset. A shell path containing "zsh" picks the zsh
            // startup files; any other shell gets the bash ones.
            string shellPath = Environment.GetEnvironmentVariable("SHELL") ?? "/bin/bash";
            // 加载常用配置文件
            string sourceConfigCmd = shellPath.Contains("zsh")
                ? "source ~/.zshrc ~/.zprofile 2>/dev/null"
                : "source ~/.bash_profile ~/.bashrc 2>/dev/null";

            // 构建带配置加载的命令
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = shellPath,
                Arguments = $"-c \"{sourceConfigCmd}; which mg-service\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        return string.Empty;
                    }
                    // Only the first output line is taken as the path, and it is kept only when
                    // the shell exits with 0.
                    string path = process.StandardOutput.ReadLine()?.Trim();
                    process.WaitForExit();
                    // 未找到时 zsh 的 which 也会向标准输出打印提示
                    return process.ExitCode == 0 ? path ?? string.Empty : string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        // 若 GetQGPath 不可靠，可尝试常见路径
        public static string FindQGInCommonPaths()
        {
            // Checked in order, and the first existing file wins.
            string[] commonPaths = new[]
            {
                "/usr/local/bin/mg-service",
                "/opt/homebrew/bin/mg-service",
                "/usr/bin/mg-service",
                "/opt/local/bin/mg-service"
            };

            foreach (var path in commonPaths)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the folder holding mg-service, or "" if neither lookup finds it. A folder under
        /// the home directory is rewritten with $HOME: with home /Users/u,
        /// /Users/u/.npm/bin/mg-service gives "$HOME/.npm/bin". The shell expands it when
        /// CreateCmdProcess puts it into PATH.
        /// </summary>
        public static string GetQGBinDir()
        {
            // 优先通过 GetQGPath 获取路径
            string qgPath = GetQGPath();

            // 若获取不到，尝试常见路径
            if (string.IsNullOrEmpty(qgPath))
            {
                qgPath = FindQGInCommonPaths();
            }

            if (string.IsNullOrEmpty(qgPath))
            {
                return string.Empty;
            }

            // 提取目录部分
            string dir = Path.GetDirectoryName(qgPath);
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (dir != null && dir.StartsWith(userProfile))
            {
                dir = dir.Replace(userProfile, @"$HOME");
            }
            return dir;
        }

        public static Process CreateCmdProcess(string args, string workingDir = "")
        {
            Encoding targetEncoding = Encoding.UTF8;
            ProcessStartInfo startInfo = new ProcessStartInfo();

            // On macOS each call runs the which lookup again, starting an extra shell before the
            // real command.
            if (IsInMacOS)
            {
                string qgBinDir = GetQGBinDir();
                startInfo.FileName = Environment.GetEnvironmentVariable("SHELL") ?? "/bin/bash";
                // args sits inside the double-quoted -c string, so the shell expands variables and
                // operators in it.
                startInfo.Arguments = $"-c \"export PATH={qgBinDir}:$PATH; {args}\"";
            }
            else
            {
                startInfo.FileName = "cmd.exe";
                startInfo.Arguments = $"/c \"{args}\"";
            }
            QGLog.Log("CreateCmdProcess: " + startInfo.Arguments);
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.Verb = "runas";
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.StandardErrorEncoding = targetEncoding;
            startInfo.StandardOutputEncoding = targetEncoding;
            if (!string.IsNullOrEmpty(workingDir))
            {
                startInfo.WorkingDirectory = workingDir;
            }

            return Process.Start(startInfo);
        }

        /// <summary>
        /// Works like the overload above, but joins cmd and args with a space and does not log the
        /// command line.
        /// </summary>
        public static Process CreateCmdProcess(string cmd, string args, string workingDir = "")
        {
            Encoding targetEncoding = Encoding.UTF8;
            ProcessStartInfo startInfo = new ProcessStartInfo();

            if (IsInMacOS)
            {
                string qgBinDir = GetQGBinDir();
                startInfo.FileName = Environment.GetEnvironmentVariable("SHELL") ?? "/bin/bash";
                startInfo.Arguments = $"-c \"export PATH={qgBinDir}:$PATH; {cmd} {args}\"";
            }
            else
            {
                startInfo.FileName = "cmd.exe";
                startInfo.Arguments = $"/c \"{cmd} {args}\"";
            }
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.Verb = "runas";
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.StandardErrorEncoding = targetEncoding;
            startInfo.StandardOutputEncoding = targetEncoding;
            if (!string.IsNullOrEmpty(workingDir))
            {
                startInfo.WorkingDirectory = workingDir;
            }

            return Process.Start(startInfo);
        }

        /// <summary>
        /// True when SystemInfo.operatingSystem contains "Mac OS"; the match is case-sensitive.
        /// </summary>
        public static bool IsInMacOS
        {
            get
            {
                string system = UnityEngine.SystemInfo.operatingSystem;
                if (system.IndexOf("Mac OS") == -1)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Sends a HEAD request without following redirects and treats 200–399 as reachable, so a
        /// 301 counts. timeoutSeconds 5 becomes 5000 ms. Error statuses make GetResponse throw, and
        /// any exception returns false.
        /// </summary>
        public static bool IsHttpUrlReachableSync(string url, int timeoutSeconds = 5)
        {
            try
            {
                // 创建HTTP请求，默认使用GET方法
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD"; // 使用HEAD方法更高效，仅获取响应头
                request.Timeout = timeoutSeconds * 1000;
                request.AllowAutoRedirect = false;

                // 发送请求并获取响应
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // 检查HTTP状态码
                    return response.StatusCode >= HttpStatusCode.OK
                        && response.StatusCode < HttpStatusCode.BadRequest;
                }
            }
            catch
            {
                // 捕获各种异常：域名解析失败、网络超时、连接拒绝等
                return false;
            }
        }
    }
}
