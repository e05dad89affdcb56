// PVRTexToolCLI: a small replacement for Imagination's PVRTexToolCLI (which can't be had), written from its
// callers 002_WXTextureTools/src/Application/TextureConvert/DXT.cs and ETC2.cs. It knows only what they ask:
//   PVRTexToolCLI -i <in.png> -o <out.dds> -f BC3,UBN,sRGB|lRGB        a DDS holding DXT5 data (BCnEncoder.Net)
//   PVRTexToolCLI -i <in.png> -o <out.pvr> -f ETC2_RGBA,UBN,sRGB|lRGB  a PVR v3 file holding ETC2_RGBA8 blocks
// The image is encoded as it stands (no flipping, no mipmaps). Errors: a message on stderr, exit 1, no output file.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using BCnEncoder.Encoder;
using BCnEncoder.Shared;

namespace PVRTexToolCLI
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string input = null, output = null, format = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "-i") input = args[i + 1];
                else if (args[i] == "-o") output = args[i + 1];
                else if (args[i] == "-f") format = args[i + 1];
                else return fail("unknown option " + args[i]);
            }
            if (input == null || output == null || format == null)
            {
                return fail("usage: PVRTexToolCLI -i <in.png> -o <out> -f BC3|ETC2_RGBA,UBN,sRGB|lRGB");
            }
            string[] parts = format.Split(',');
            if (parts.Length != 3 || (parts[0] != "BC3" && parts[0] != "ETC2_RGBA") || parts[1] != "UBN"
                || (parts[2] != "sRGB" && parts[2] != "lRGB"))
            {
                return fail("unsupported format " + format);
            }
            if (!File.Exists(input))
            {
                return fail("input file " + input + " does not exist");
            }

            byte[] bgra;
            int width, height;
            try
            {
                bgra = readImage(input, out width, out height);
            }
            catch (Exception e)
            {
                return fail("cannot read " + input + ": " + e.Message);
            }

            byte[] result = parts[0] == "BC3"
                ? encodeDds(bgra, width, height)
                : Etc2.encodePvr(bgra, width, height, parts[2] == "sRGB");
            File.WriteAllBytes(output, result);
            return 0;
        }

        private static int fail(string message)
        {
            Console.Error.WriteLine("PVRTexToolCLI: " + message);
            return 1;
        }

        // Pixels as B, G, R, A bytes, top row first, as the file stores them.
        private static byte[] readImage(string path, out int width, out int height)
        {
            using (Bitmap bmp = new Bitmap(path))
            {
                width = bmp.Width;
                height = bmp.Height;
                byte[] bgra = new byte[width * height * 4];
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * width * 4, width * 4);
                }
                bmp.UnlockBits(data);
                return bgra;
            }
        }

        private static byte[] encodeDds(byte[] bgra, int width, int height)
        {
            BcEncoder encoder = new BcEncoder(CompressionFormat.Bc3);
            encoder.OutputOptions.GenerateMipMaps = false;
            encoder.OutputOptions.Quality = CompressionQuality.Fast; // Balanced takes ~20 s a megapixel on mono
            encoder.OutputOptions.FileFormat = OutputFileFormat.Dds;
            encoder.OutputOptions.DdsPreferDxt10Header = false;
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.EncodeToStream(bgra, width, height, BCnEncoder.Encoder.PixelFormat.Bgra32, stream);
                return stream.ToArray();
            }
        }
    }
}
