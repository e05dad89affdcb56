/*
 * Test helper that runs the built WXTextureTools.exe under mono and turns its UTF-8 standard
 * output into non-empty lines paired with the exit code. Run reads answers from those lines by
 * prefix. Tool finds the repository root, copies the sample WebGL build into a fresh temp folder,
 * and runs the text export job against that copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace WXTextureTools.Tests
{
    /// <summary>Runs the built WXTextureTools.exe as its Unity caller does and gives back its answer lines.</summary>
    class Run
    {
        public int Code;
        public string[] Lines;

        /// <summary>
        /// Gives the text after the "[DONE]" prefix on the last such line, for example "[DONE]ok"
        /// gives "ok", or null when no line has it.
        /// </summary>
        public string Done => Lines.LastOrDefault(l => l.StartsWith("[DONE]"))?.Substring(6);
        public string Error => Lines.LastOrDefault(l => l.StartsWith("[DONEERR]"))?.Substring(9);
        /// <summary>
        /// Throws unless exactly one "[BIGMSGDONE]" line exists; the rest of that line is read as a
        /// file path and its contents are returned.
        /// </summary>
        public string BigMsg => File.ReadAllText(Lines.Single(l => l.StartsWith("[BIGMSGDONE]")).Substring(12));
        public bool Has(string prefix) => Lines.Any(l => l.StartsWith(prefix));
    }

    static class Tool
    {
        public static readonly string Root = FindRoot();
        public static readonly string ClassData = Path.Combine(Root, "stubs", "sample", "classdata.tpk");
        public static readonly string ExecRoot = Path.Combine(Root, "stubs", "execRoot");

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Games.sln")))
            {
                // TrimEnd matters because BaseDirectory ends with a separator, and
                // GetDirectoryName would otherwise return the same folder and never climb.
                dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            }
            return dir;
        }

        public static Run Exec(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WXTextureTools.exe");
            // Each argument is wrapped in double quotes so paths containing spaces stay one
            // argument.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
            };
            using (var p = Process.Start(info))
            {
                // Output is read fully before WaitForExit so a full pipe cannot stall the child
                // process.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Splitting on '\n' and trimming '\r' accepts both line-ending styles.
                return new Run { Code = p.ExitCode, Lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray() };
            }
        }

        /// <summary>A fresh folder holding a copy of the sample WebGL build under webgl/.</summary>
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wxtt-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(Root, "stubs", "sample", "webgl"), Path.Combine(dir, "webgl"));
            return dir;
        }

        static void Copy(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(src)) Copy(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        /// <summary>Job 1 (-option=text -do=true) on dir/webgl into dir/out with dir/data.</summary>
        public static Run Export(string dir, params string[] more)
        {
            return Exec(new[] { "-option=text", "-do=true", "-sourceDir=" + dir + "/webgl", "-outDir=" + dir + "/out",
                "-classDataPath=" + ClassData, "-dataDir=" + dir + "/data" }.Concat(more).ToArray());
        }

        public static string FirstData(string dir, string root = "webgl") => Path.Combine(dir, root, "Build", "game.webgl.data.unityweb.bin.txt");
    }
}
