/*
 * These tests run the convert option of the texture tool over PNGs that a prior text export wrote,
 * using the stub converters in Tool.ExecRoot or a copy with some of them replaced by shell
 * scripts. Outputs land under out/Assets/Textures/<kind>/<width>/<name>.txt.
 * JSDEALSFILERECORD.json in the data dir records per texture what was made and in which colour
 * space, and that record decides whether a later run converts again. To detect whether a run
 * rewrote a file, the tests overwrite an output with marker text and check whether the text
 * survives. Other tests cover failure counting, the timeout-and-retry path and bad settings.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WXTextureTools.Tests
{
    /// <summary>-option=convert on the PNGs of a -option=text run, through the converters in stubs/execRoot.</summary>
    public class ConvertTests
    {
        /// <summary>
        /// Shared with TextureJobTests; the fixed arguments come first and any extra ones are
        /// appended after them.
        /// </summary>
        internal static Run Convert(string dir, params string[] more)
        {
            return Tool.Exec(new[] { "-option=convert", "-dataDir=" + dir + "/data", "-outDir=" + dir + "/out/Assets/Textures", "-execRoot=" + Tool.ExecRoot }.Concat(more).ToArray());
        }

        /// <summary>
        /// Converted outputs sit in a folder named after the texture width and carry a .txt
        /// extension whatever the format.
        /// </summary>
        static string Out(string dir, string kind, int width, string name) => Path.Combine(dir, "out", "Assets", "Textures", kind, width.ToString(), name + ".txt");

        [Fact]
        public void ConvertWritesAstcDdsAndEtc2ForEachTexture()
        {
            string dir = Tool.NewDir();
            Tool.Export(dir);
            // The size is taken before converting so the later check can show that the png was
            // rewritten in place (pngmin).
            long pngSize = new FileInfo(dir + "/out/Assets/Textures/png/8/sky.37f96e51.png").Length;
            Run run = Convert(dir);
            Assert.Equal("All Asset Textures have been converted! (Failed count: 0)", run.Done);
            byte[] astc = File.ReadAllBytes(Out(dir, "astc", 8, "sky.37f96e51"));
            // The first four bytes, read as a little-endian uint, must equal this header value.
            Assert.Equal(0x5CA1AB13u, BitConverter.ToUInt32(astc, 0));
            byte[] dds = File.ReadAllBytes(Out(dir, "dds", 8, "sky.37f96e51"));
            Assert.Equal("DDS ", System.Text.Encoding.ASCII.GetString(dds, 0, 4));
            // In the DDS header, bytes 12 and 16 hold height then width, so the 8x4 sky texture
            // reads 4, 8; byte 84 starts the FourCC.
            Assert.Equal(new[] { 4, 8 }, new[] { BitConverter.ToInt32(dds, 12), BitConverter.ToInt32(dds, 16) });
            Assert.Equal("DXT5", System.Text.Encoding.ASCII.GetString(dds, 84, 4));
            // one 16-byte ETC2_RGBA block a 4x4 pixels, the PVR header stripped
            Assert.Equal(32, new FileInfo(Out(dir, "etc2", 8, "sky.37f96e51")).Length);
            // hero is 4x4, so one block of 16 bytes; sky, 8x4, gives the 32 bytes checked above.
            Assert.Equal(16, new FileInfo(Out(dir, "etc2", 4, "hero.99c4ec3e")).Length);
            Assert.NotEqual(pngSize, new FileInfo(dir + "/out/Assets/Textures/png/8/sky.37f96e51.png").Length);
            string record = File.ReadAllText(dir + "/data/JSDEALSFILERECORD.json");
            // A gamma run sets the four made flags and leaves the two linear flags false.
            Assert.Contains("\"astc\":true,\"dxt\":true,\"etc\":true,\"pngmin\":true,\"lpng\":false,\"lpngmin\":false,\"name\":\"hero.99c4ec3e\"", record);
        }

        [Fact]
        public void ARecordedTextureIsConvertedAgainOnlyWhenForcedOrInAnotherColourSpace()
        {
            string dir = Tool.NewDir();
            Tool.Export(dir);
            Convert(dir);
            string astc = Out(dir, "astc", 4, "hero.99c4ec3e");
            // Marker text: it survives only if the next run skips this texture.
            File.WriteAllText(astc, "kept");
            Convert(dir);
            Assert.Equal("kept", File.ReadAllText(astc));
            // A different colour space from the recorded one forces reconversion, and the record
            // then stores Linear.
            Convert(dir, "-colorSpace=Linear");
            Assert.NotEqual("kept", File.ReadAllText(astc));
            Assert.Contains("\"colorSpace\":\"Linear\"", File.ReadAllText(dir + "/data/JSDEALSFILERECORD.json"));
            File.WriteAllText(astc, "kept");
            Convert(dir, "-colorSpace=Linear");
            Assert.Equal("kept", File.ReadAllText(astc));
            // With the record matching again, only -force=true makes the texture convert once
            // more.
            Convert(dir, "-colorSpace=Linear", "-force=true");
            Assert.NotEqual("kept", File.ReadAllText(astc));
        }

        [Fact]
        public void TypeAstcMakesOnlyAstc()
        {
            string dir = Tool.NewDir();
            Tool.Export(dir);
            Convert(dir, "-type=ASTC");
            Assert.True(File.Exists(Out(dir, "astc", 4, "hero.99c4ec3e")));
            // With -type=ASTC no dds or etc2 width folder is even created.
            Assert.False(Directory.Exists(dir + "/out/Assets/Textures/dds/4"));
            Assert.False(Directory.Exists(dir + "/out/Assets/Textures/etc2/4"));
            // DXT5 left behind by an ASTC-only run in another colour space is made again by the next full run
            Convert(dir);
            string dds = Out(dir, "dds", 4, "hero.99c4ec3e");
            File.WriteAllText(dds, "gamma");
            Convert(dir, "-type=ASTC", "-colorSpace=Linear");
            // The earlier Linear ASTC-only run left the DDS made in gamma, so this full Linear run
            // must remake it and overwrite the "gamma" marker.
            Convert(dir, "-colorSpace=Linear");
            Assert.NotEqual("gamma", File.ReadAllText(dds));
        }

        // A copy of stubs/execRoot in dir/exec with the named converters replaced by a script.
        static string ExecRootWith(string dir, string script, params string[] names)
        {
            // Only top-level files are copied; the named ones are then overwritten with the
            // script.
            string execRoot = dir + "/exec";
            Directory.CreateDirectory(execRoot);
            foreach (string f in Directory.GetFiles(Tool.ExecRoot))
            {
                File.Copy(f, Path.Combine(execRoot, Path.GetFileName(f)));
            }
            foreach (string name in names)
            {
                File.WriteAllText(Path.Combine(execRoot, name), script);
            }
            // chmod -R +x makes both the script and the copied converters executable; this needs a
            // Unix chmod on the path.
            System.Diagnostics.Process.Start("chmod", "-R +x " + execRoot).WaitForExit();
            return execRoot;
        }

        [Fact]
        public void AFailingConverterIsCountedAndTheRunGoesOn()
        {
            string dir = Tool.NewDir();
            Tool.Export(dir);
            // Both names are replaced so that whichever one the platform picks fails.
            string execRoot = ExecRootWith(dir, "#!/bin/sh\nexit 1\n", "PVRTexToolCLI", "PVRTexToolCLI.exe");
            Run run = Tool.Exec("-option=convert", "-dataDir=" + dir + "/data", "-outDir=" + dir + "/out/Assets/Textures", "-execRoot=" + execRoot);
            // DXT5 and ETC2 fail for each of the three textures, ASTC and pngquant do not
            Assert.Equal("All Asset Textures have been converted! (Failed count: 6)", run.Done);
            // The failures are only counted: ASTC output is still written, so the run does not
            // stop at the first error.
            Assert.True(File.Exists(Out(dir, "astc", 4, "hero.99c4ec3e")));
        }

        [Fact]
        public void AConverterPastItsTimeoutIsEndedBeforeTheRetry()
        {
            string dir = Tool.NewDir();
            Tool.Export(dir);
            // the first astcenc outlasts the first timeout (30 s for small textures), then would write its output again
            string execRoot = ExecRootWith(dir, "#!/bin/sh\nif mkdir \"$0.slow\" 2>/dev/null; then echo $$ > \"$0.slow/pid\"; sleep 90; fi\nexec /usr/bin/astcenc \"$@\"\n", "astcenc-avx2", "astcenc-neon");
            Run run = Tool.Exec("-option=convert", "-type=ASTC", "-dataDir=" + dir + "/data", "-outDir=" + dir + "/out/Assets/Textures", "-execRoot=" + execRoot);
            Assert.Equal("All Asset Textures have been converted! (Failed count: 0)", run.Done);
            // Single holds because only one of the two script copies is ever invoked, and only its
            // first call makes the .slow folder.
            string slow = Directory.GetDirectories(execRoot, "*.slow").Single();
            string stat = "/proc/" + File.ReadAllText(slow + "/pid").Trim() + "/stat";
            // The sleeping script must either be gone or be a zombie, shown by state Z after the
            // ") " that ends the command name in /proc/<pid>/stat.
            Assert.False(File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z "), "the timed-out astcenc still runs");
        }

        [Theory]
        [InlineData("missing-file")]
        [InlineData("-colorSpace=Bad")]
        [InlineData("-outDir=/nonexistent/dir")]
        public void BadSettingsEndInAnErrorAnswer(string bad)
        {
            string dir = Tool.NewDir();
            Tool.Export(dir);
            string execRoot = Tool.ExecRoot;
            // An exec root holding only an empty pngquant leaves the converters missing; bad is
            // then replaced by a valid -force=false so the missing files are the only fault.
            if (bad == "missing-file")
            {
                execRoot = dir + "/exec";
                Directory.CreateDirectory(execRoot);
                File.WriteAllText(execRoot + "/pngquant", "");
                bad = "-force=false";
            }
            Run run = Tool.Exec("-option=convert", "-dataDir=" + dir + "/data", "-outDir=" + dir + "/out/Assets/Textures", "-execRoot=" + execRoot, bad);
            // A failing setting must give both a nonzero exit code and an error answer.
            Assert.NotEqual(0, run.Code);
            Assert.NotNull(run.Error);
        }
    }
}
