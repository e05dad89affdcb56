/*
 * These tests run the texture jobs of the tool over the sample WebGL build copied by Tool.NewDir,
 * or over a first data file that WriteDxtBuild writes by hand. Export (-option=text) writes each
 * texture as png/<width>/<name>.png, records the work in DEALSFILERECORD.json and rewrites the
 * first data file, and the readerFB option is then used to inspect each texture's format. The
 * remaining tests cover the fb slimming options, fbDecompress, the AB and FB readers, the ignore
 * list and mirror. Several tests chain runs in the same dir, so a later run sees the record left
 * by an earlier one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace WXTextureTools.Tests
{
    /// <summary>The texture jobs of WXTextureTools on the sample WebGL build (stubs/sample).</summary>
    public class TextureJobTests
    {
        /// <summary>
        /// The texture width is the folder name and the hashed texture name is the file name.
        /// </summary>
        static string Png(string dir, int width, string name) => Path.Combine(dir, "out", "Assets", "Textures", "png", width.ToString(), name + ".png");

        [Fact]
        public void TextExportsEachTextureAndRewritesTheBuild()
        {
            string dir = Tool.NewDir();
            // Tool.Export runs the text job on dir; a Done answer of "200" means it succeeded.
            Run run = Tool.Export(dir);
            Assert.Equal(0, run.Code);
            Assert.True(run.Has("[PROGRESS]"));
            Assert.Equal("200", run.Done);
            // the 6x4 texture and the readable one are left as they are
            Assert.Contains(run.Lines, l => l.StartsWith("[LOG]Error:") && l.Contains("[odd]"));
            Assert.Contains(run.Lines, l => l.StartsWith("[LOG]Warn:") && l.Contains("[icon]"));
            // ui.bundle holds the two textures that were left alone, and its output copy must
            // match the source byte for byte.
            Assert.Equal(File.ReadAllBytes(dir + "/webgl/StreamingAssets/ui.bundle"), File.ReadAllBytes(dir + "/out/StreamingAssets/ui.bundle"));
            // rows as Unity stores them: hero's bottom row (yellow) comes first
            using (var hero = new Bitmap(Png(dir, 4, "hero.99c4ec3e")))
            {
                // Top-left is yellow and bottom-right is red, so the rows are not flipped when
                // written.
                Assert.Equal(Color.FromArgb(255, 255, 255, 0), hero.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), hero.GetPixel(3, 3));
            }
            Assert.True(File.Exists(Png(dir, 8, "sky.37f96e51")));
            Assert.True(File.Exists(Png(dir, 4, "default_tex.077f9ddd")));
            string record = File.ReadAllText(dir + "/data/DEALSFILERECORD.json");
            Assert.Contains("\"name\":\"hero.99c4ec3e\"", record);
            Assert.Contains("ui.bundle", record);
            // the rewritten first data file holds name references, not pixels
            Run read = Tool.Exec("-option=readerFB", "-fbPath=" + Tool.FirstData(dir, "out"), "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data");
            // All three textures of the first data file (hero, sky, default_tex) now read as
            // ETC_RGB4 in place of their pixel data.
            Assert.Equal(3, read.Lines.Count(l => l == "format: ETC_RGB4"));
        }

        // A first data file whose bundle holds an 8x4 DXT1 texture (left block red, right block red and blue rows)
        // and a 4x4 DXT5 one (green and blue rows, opaque above, `lowerAlpha` below), blocks written by hand.
        static void WriteDxtBuild(string dir, byte lowerAlpha = 0)
        {
            byte[] dxt1 = { 0x00, 0xF8, 0x1F, 0x00, 0, 0, 0, 0, 0x00, 0xF8, 0x1F, 0x00, 0x00, 0x55, 0x00, 0x55 };
            byte[] dxt5 = { 255, lowerAlpha, 0, 0, 0, 0x49, 0x92, 0x24, 0xE0, 0x07, 0x1F, 0x00, 0x00, 0x55, 0x00, 0x55 };
            // classId 28 marks a Texture2D; format 10 is used for the DXT1 texture and 12 for the
            // DXT5 one, each given as one mip of height 4.
            string Tex(int id, string name, int width, int format, byte[] data) => "{\"pathId\":" + id + ",\"classId\":28,\"fields\":{\"m_Name\":\"" + name
                + "\",\"m_Width\":" + width + ",\"m_Height\":4,\"m_TextureFormat\":" + format + ",\"m_MipCount\":1,\"m_IsReadable\":false,\"image data\":\"" + Convert.ToBase64String(data) + "\"}}";
            byte[] body = Encoding.UTF8.GetBytes("{\"files\":[{\"name\":\"CAB-data0\",\"assets\":{\"unityVersion\":\"2019.4.40f1\",\"assets\":["
                + Tex(1, "Coin_DXT1", 8, 10, dxt1) + "," + Tex(2, "Coin_DXT5", 4, 12, dxt5) + "]}}]}");
            var bundle = new MemoryStream();
            // The bundle is the 9-byte "UnityFS\0\0" tag, then the body length as a 4-byte int,
            // then the JSON body.
            bundle.Write(Encoding.ASCII.GetBytes("UnityFS\0\0"), 0, 9);
            bundle.Write(BitConverter.GetBytes(body.Length), 0, 4);
            bundle.Write(body, 0, body.Length);
            var files = new[] { ("data.unity3d", bundle.ToArray()), ("Resources/unity_default_resources", Encoding.UTF8.GetBytes("{\"unityVersion\":\"2019.4.40f1\",\"assets\":[]}")) };
            // The test dirs here do not come from NewDir, so the parent folder of the first data
            // file has to be created.
            Directory.CreateDirectory(Path.GetDirectoryName(Tool.FirstData(dir)));
            using (var w = new BinaryWriter(File.Create(Tool.FirstData(dir))))
            {
                // The header is a 16-byte tag plus a 4-byte offset (20), and each entry adds three
                // ints plus its name: 20 + (12+12) + (12+33) = 89, where the first file's data
                // starts.
                int offset = 20 + files.Sum(f => 12 + f.Item1.Length);
                w.Write(Encoding.ASCII.GetBytes("UnityWebData1.0\0"));
                // The header's offset and the first entry's offset are both 89, the end of the
                // header.
                w.Write(offset);
                foreach (var f in files)
                {
                    // Each entry gives offset, size, name length and name; the offset then moves
                    // past this file's data, so the files lie back to back.
                    w.Write(offset); w.Write(f.Item2.Length); w.Write(f.Item1.Length); w.Write(Encoding.ASCII.GetBytes(f.Item1));
                    offset += f.Item2.Length;
                }
                // The data must be written in the same order as the entries, or their offsets
                // would not match.
                foreach (var f in files) w.Write(f.Item2);
            }
        }

        [Fact]
        public void DxtTexturesAreDecodedExportedAndConverted()
        {
            // There is no sample build here, only the hand-written first data file, so the names
            // and pixels checked below come from WriteDxtBuild.
            string dir = Path.Combine(Path.GetTempPath(), "wxtt-" + Guid.NewGuid().ToString("N"));
            WriteDxtBuild(dir);
            Assert.Equal("200", Tool.Export(dir).Done);
            using (var dxt1 = new Bitmap(Png(dir, 8, "Coin_DXT1.8795effc")))
            {
                // Columns 3 and 4 straddle the edge between the two 4-pixel-wide blocks, so the
                // same row reads red in one block and blue in the other.
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), dxt1.GetPixel(3, 1));
                Assert.Equal(Color.FromArgb(255, 0, 0, 255), dxt1.GetPixel(4, 1));
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), dxt1.GetPixel(7, 2));
            }
            using (var dxt5 = new Bitmap(Png(dir, 4, "Coin_DXT5.c5130551")))
            {
                Assert.Equal(Color.FromArgb(255, 0, 255, 0), dxt5.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(255, 0, 0, 255), dxt5.GetPixel(1, 1));
                // lowerAlpha defaults to 0, so a pixel in the lower rows is fully transparent.
                Assert.Equal(0, dxt5.GetPixel(2, 3).A);
            }
            Run read = Tool.Exec("-option=readerFB", "-fbPath=" + Tool.FirstData(dir, "out"), "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data");
            // Both DXT textures are replaced with ETC_RGB4 references, just as the sample's three
            // were.
            Assert.Equal(2, read.Lines.Count(l => l == "format: ETC_RGB4"));
            // The same dir then goes through convert, showing that PNGs decoded from DXT convert
            // without failures.
            Assert.Equal("All Asset Textures have been converted! (Failed count: 0)", ConvertTests.Convert(dir).Done);
            Assert.True(File.Exists(dir + "/out/Assets/Textures/astc/8/Coin_DXT1.8795effc.txt"));
            Tool.Exec("-option=fbDecompress", "-sourceDir=" + dir + "/webgl", "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/fb");
            // fbDecompress writes under its own -dataDir, here fb, in
            // firstBundleTextures/png/<width>.
            Assert.True(File.Exists(dir + "/fb/firstBundleTextures/png/4/Coin_DXT5.c5130551.png"));
        }

        [Fact]
        public void LinearColourSpaceAlsoWritesLinearPngs()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wxtt-" + Guid.NewGuid().ToString("N"));
            // lowerAlpha 128 makes the alpha visible, so the check can show the alpha bypasses the
            // curve.
            WriteDxtBuild(dir, 128);
            Tool.Export(dir, "-colorSpace=Linear");
            string lpng = Directory.GetFiles(dir + "/out/Assets/Textures/lpng/4", "Coin_DXT5.*").Single();
            // The linear PNG shares its name with the normal PNG written beside it.
            Assert.True(File.Exists(Png(dir, 4, Path.GetFileNameWithoutExtension(lpng))));
            // the colours go through the gamma curve, the alpha stays as it is
            using (var linear = new Bitmap(lpng))
            {
                // Channels of 0 and 255 map to themselves under the gamma curve, so blue stays 255
                // while alpha keeps 128.
                Assert.Equal(Color.FromArgb(128, 0, 0, 255), linear.GetPixel(2, 3));
            }
        }

        [Fact]
        public void ARecordedBundleIsLeftAloneUnlessForced()
        {
            string dir = Tool.NewDir();
            Tool.Export(dir);
            string outBundle = dir + "/out/StreamingAssets/ui.bundle";
            File.WriteAllText(outBundle, "edited");
            // The record says ui.bundle was already handled, so a second export leaves the edited
            // output alone.
            Tool.Export(dir);
            Assert.Equal("edited", File.ReadAllText(outBundle));
            // -force=true copies the source bundle again, replacing the edit.
            Tool.Export(dir, "-force=true");
            Assert.Equal(File.ReadAllBytes(dir + "/webgl/StreamingAssets/ui.bundle"), File.ReadAllBytes(outBundle));
        }

        [Fact]
        public void ConfFileForcesTheAstcBlockSizeIntoTheNames()
        {
            string dir = Tool.NewDir();
            Directory.CreateDirectory(dir + "/data");
            // a repeated key takes its last value
            File.WriteAllText(dir + "/data/wxAssetsTools.conf", "astcForceBlockSize = 8x8\nastcForceBlockSize = 6x6\ntextureNameLowercase = true\n");
            Tool.Export(dir);
            // the block size joins the texture's hash, so the name changes with it
            Assert.Contains("\"name\":\"hero.91e37363\",\"astc\":\"6x6\"", File.ReadAllText(dir + "/data/DEALSFILERECORD.json").Replace("\"width\":4,\"height\":4,", ""));
            Assert.True(File.Exists(Png(dir, 4, "hero.91e37363")));
        }

        [Fact]
        public void AssetListInfoListsTheBundles()
        {
            string dir = Tool.NewDir();
            Run run = Tool.Exec("-option=text", "-do=assetListInfo", "-sourceDir=" + dir + "/webgl");
            // BigMsg holds one bundle path per line, and the sample has only ui.bundle.
            Assert.Equal(new[] { dir + "/webgl/StreamingAssets/ui.bundle" }, run.BigMsg.Split('\n'));
        }

        [Fact]
        public void FbSlimsAndDropsTheMetadata()
        {
            string dir = Tool.NewDir();
            Directory.CreateDirectory(dir + "/fb");
            string source = Tool.FirstData(dir);
            // "slim&delmetadata" asks for both steps in one run; the input is given as a single
            // -sourcePath instead of a -sourceDir.
            Run run = Tool.Exec("-option=fb", "-do=slim&delmetadata", "-sourcePath=" + source, "-outDir=" + dir + "/fb",
                "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data", "-slimConfPath=" + Tool.Root + "/stubs/sample/slim.json");
            string[] msg = run.BigMsg.Split('\n');
            string slimmed = dir + "/fb/game.webgl.data.unityweb.bin.txt";
            // BigMsg lines are the output path, the source size and the slimmed size.
            Assert.Equal(new[] { slimmed, new FileInfo(source).Length.ToString(), new FileInfo(slimmed).Length.ToString() }, msg);
            Assert.True(new FileInfo(slimmed).Length < new FileInfo(source).Length);
            Run read = Tool.Exec("-option=readerFB", "-fbPath=" + slimmed, "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data");
            // sky and default_tex are named in slim.json, hero is not
            Assert.Equal(new[] { "format: ETC_RGB4", "format: RGBA32", "format: ETC_RGB4" }, read.Lines.Where(l => l.StartsWith("format:")));
        }

        [Fact]
        public void FbSlimFollowsTheDataFolderListFirst()
        {
            string dir = Tool.NewDir();
            Directory.CreateDirectory(dir + "/fb");
            Directory.CreateDirectory(dir + "/data");
            // The "!" line is a comment, so the list names only hero, and it takes precedence over
            // the slim.json that is also passed.
            File.WriteAllText(dir + "/data/fbslimConfig.txt", "!a comment\nhero.99c4ec3e\n");
            Tool.Exec("-option=fb", "-do=slim", "-sourceDir=" + dir + "/webgl", "-outDir=" + dir + "/fb",
                "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data", "-slimConfPath=" + Tool.Root + "/stubs/sample/slim.json");
            Run read = Tool.Exec("-option=readerFB", "-fbPath=" + dir + "/fb/game.webgl.data.unityweb.bin.txt", "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data");
            // The formats differ from the slim.json-only run above, showing the data folder list
            // was used.
            Assert.Equal(new[] { "format: RGB24", "format: ETC_RGB4", "format: RGBA32" }, read.Lines.Where(l => l.StartsWith("format:")));
        }

        [Theory]
        [InlineData("-do=bad")]
        [InlineData("-do=slim")]
        public void FbRefusesABadDoOrAMissingSlimConf(string doValue)
        {
            string dir = Tool.NewDir();
            // "-do=bad" is not a known step, and "-do=slim" comes without -slimConfPath; either
            // must end in an error answer.
            Run run = Tool.Exec("-option=fb", doValue, "-sourceDir=" + dir + "/webgl", "-outDir=" + dir, "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data");
            Assert.NotEqual(0, run.Code);
            Assert.NotNull(run.Error);
        }

        [Fact]
        public void FbDecompressExportsEveryTextureOfTheFirstDataFile()
        {
            string dir = Tool.NewDir();
            Run run = Tool.Exec("-option=fbDecompress", "-sourceDir=" + dir + "/webgl", "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data");
            // Done carries the path of the JSON index written to dataDir, which names the exported
            // textures.
            Assert.Equal(dir + "/data/FIRSTBUNDLETEXTURES.json", run.Done);
            Assert.Contains("sky.37f96e51", File.ReadAllText(run.Done));
            using (var sky = new Bitmap(dir + "/data/firstBundleTextures/png/8/sky.37f96e51.png"))
            {
                Assert.Equal(new Size(8, 4), sky.Size);
            }
            Assert.True(File.Exists(dir + "/data/firstBundleTextures/png/4/default_tex.077f9ddd.png"));
        }

        [Fact]
        public void ReadersPrintTextureInfoAndRefuseOtherFiles()
        {
            string dir = Tool.NewDir();
            string bundle = dir + "/webgl/StreamingAssets/ui.bundle";
            Run ab = Tool.Exec("-option=readerAB", "-abPath=" + bundle, "-classDataPath=" + Tool.ClassData);
            // The first line is skipped; the next three describe the 6x4 RGBA32 texture odd.
            Assert.Equal(new[] { "图片：odd", "w:6 h:4", "format: RGBA32" }, ab.Lines.Skip(1).Take(3));
            Assert.Contains("图片icon为readable", ab.Lines);
            // -infoPath also writes a JSON list with each texture's name, size and md5.
            Run fb = Tool.Exec("-option=readerFB", "-fbPath=" + Tool.FirstData(dir), "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data", "-infoPath=" + dir + "/info/list.json");
            Assert.Contains("w:8 h:4", fb.Lines);
            Assert.Contains("{\"name\":\"hero\",\"width\":4,\"height\":4,\"md5\":\"", File.ReadAllText(dir + "/info/list.json"));
            // Each reader must refuse the other kind of file: the AB reader a first data file, the
            // FB reader a bundle.
            Assert.NotNull(Tool.Exec("-option=readerAB", "-abPath=" + Tool.FirstData(dir), "-classDataPath=" + Tool.ClassData).Error);
            Assert.NotNull(Tool.Exec("-option=readerFB", "-fbPath=" + bundle, "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data").Error);
        }

        [Fact]
        public void IgnoreExportsTheHoldingFilesAgainWithThatTextureKept()
        {
            string dir = Tool.NewDir();
            Tool.Export(dir);
            // '!' lines name what is not ignored, '@' a texture, a plain line a bundle to copy unchanged
            File.WriteAllText(dir + "/data/bundlerIgnore.txt", "@hero.99c4ec3e\n@!sky.37f96e51\n" + dir + "/webgl/StreamingAssets/ui.bundle\n");
            // The edit lets the check below show that ignore copies the listed bundle from the
            // source again.
            File.WriteAllText(dir + "/out/StreamingAssets/ui.bundle", "edited");
            Run run = Tool.Exec("-option=ignore", "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data");
            Assert.Equal("200", run.Done);
            Run read = Tool.Exec("-option=readerFB", "-fbPath=" + Tool.FirstData(dir, "out"), "-classDataPath=" + Tool.ClassData, "-dataDir=" + dir + "/data");
            // The listed texture hero is kept, so the rewritten first data file no longer shows
            // all three as ETC_RGB4.
            Assert.Equal(new[] { "format: ETC_RGB4", "format: RGBA32", "format: ETC_RGB4" }, read.Lines.Where(l => l.StartsWith("format:")));
            Assert.Equal(File.ReadAllBytes(dir + "/webgl/StreamingAssets/ui.bundle"), File.ReadAllBytes(dir + "/out/StreamingAssets/ui.bundle"));
        }

        [Fact]
        public void MirrorFlipsThePngTopToBottom()
        {
            string dir = Tool.NewDir();
            Tool.Export(dir);
            string flipped = dir + "/flipped.png";
            Run run = Tool.Exec("-option=mirror", "-inPath=" + Png(dir, 4, "hero.99c4ec3e"), "-outPath=" + flipped, "-dataDir=" + dir + "/data");
            Assert.Equal(flipped, run.Done);
            using (var bmp = new Bitmap(flipped))
            {
                // After the flip, the yellow row is at the bottom and the red pixel is at the top.
                Assert.Equal(Color.FromArgb(255, 255, 255, 0), bmp.GetPixel(0, 3));
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), bmp.GetPixel(0, 0));
            }
            // Without -inPath, mirror must answer with an error.
            Assert.NotNull(Tool.Exec("-option=mirror", "-outPath=" + flipped, "-dataDir=" + dir + "/data").Error);
        }
    }
}
