/*
 * Wraps a raw 32bpp B,G,R,A buffer with its size and saves it as a PNG, replacing any file already
 * at the target path. SRGBToLinear returns a new handler whose colour channels go through the
 * sRGB-to-linear curve while alpha is copied unchanged. The input handler is not modified.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace WXTextureTools.Application.PhotoOutput
{
    class PhotoOutHandler
    {
        public byte[] rawData;

        public int width;

        public int height;

        public PhotoOutHandler(byte[] rawData, int width, int height)
        {
            this.rawData = rawData;
            this.width = width;
            this.height = height;
        }

        public void writeDisk(string path)
        {
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            PhotoOutHandler.SaveBgra32ToPng(this.rawData, this.width, this.height, path);
        }

        public static PhotoOutHandler SRGBToLinear(PhotoOutHandler h)
        {
            byte[] srgbData = h.rawData;
            byte[] linearData = new byte[srgbData.Length];
            for (int i = 0; i < linearData.Length; i++)
            {
                //* BGRA 的第4字节为透明度，不做转换
                linearData[i] = i % 4 == 3 ? srgbData[i] : PhotoOutHandler.SRGBToLinearCal(srgbData[i]);
            }
            return new PhotoOutHandler(linearData, h.width, h.height);
        }

        private static byte SRGBToLinearCal(byte c0)
        {
            // Applies the piecewise sRGB decoding curve: linear below 0.04045 and a 2.4 power
            // above it. For example, 128 gives 0.502, then (0.502*0.9479+0.0521)^2.4 ≈ 0.216, and
            // times 255 that rounds to 55; 255 stays 255.
            double srgb = c0 / 255.0;
            // 参照Unity代码：Texture2D.SRGBToLinear
            if (srgb < 0.04045)
            {
                return Convert.ToByte(srgb * 0.0773993808 * 255.0);
            }
            return Convert.ToByte(Math.Pow(srgb * 0.9478672986 + 0.0521327014, 2.4) * 255.0);
        }

        private static void SaveBgra32ToPng(byte[] bgraData, int width, int height, string filePath)
        {
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                Rectangle rect = new Rectangle(0, 0, width, height);
                BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.WriteOnly, bitmap.PixelFormat);
                IntPtr scan = bitmapData.Scan0;
                // For 32bpp the stride is width*4, so bgraData must hold at least width*height*4
                // bytes in top-down row order.
                int length = System.Math.Abs(bitmapData.Stride) * height;
                Marshal.Copy(bgraData, 0, scan, length);
                bitmap.UnlockBits(bitmapData);
                bitmap.Save(filePath, ImageFormat.Png);
            }
        }
    }
}
