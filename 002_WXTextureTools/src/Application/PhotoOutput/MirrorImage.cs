/*
 * Flips a PNG upside down. convert loads the image through System.Drawing, copies the locked 32bpp
 * ARGB bytes out, and turns them into a width-by-height grid of Pixel objects. It then writes the
 * rows back in reverse order and saves the result through PhotoOutHandler. Columns keep their
 * order, so only the vertical axis is mirrored. The source bitmap is unlocked and disposed before
 * the output is built.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace WXTextureTools.Application.PhotoOutput
{
    class MirrorImage
    {
        // Buffer转换成Pixle
        private static Pixel[,] Bgra32ToPixel2D(byte[] bgraData, int width, int height)
        {
            // The grid is indexed [column, row]. The flat buffer is read row by row at 4 bytes per
            // pixel, which matches the 32bpp layout where each row is width*4 bytes.
            Pixel[,] image2D = new Pixel[width, height];
            int count = 0;
            for (int k = 0; k < height; k++)
            {
                for (int m = 0; m < width; m++)
                {
                    // Format32bppArgb stores each pixel in memory as B, G, R, A, which is why the
                    // bytes are read in this order.
                    byte B = bgraData[count];    // 蓝色值B  
                    byte G = bgraData[count + 1]; // 绿色值G  
                    byte R = bgraData[count + 2];  // 红色值R  
                    byte A = bgraData[count + 3];  // 透明度A
                    image2D[m, k] = new Pixel(B, G, R, A);
                    count += 4;
                }
            }
            return image2D;
        }

        public static void convert(string inPath, string outPath)
        {
            Bitmap oriBitmap = new Bitmap(inPath);
            int width = oriBitmap.Width;
            int height = oriBitmap.Height;
            // 参数一为bitmap的区域
            Rectangle rect = new Rectangle(0, 0, width, height);

            // Requesting Format32bppArgb gives 4 bytes per pixel whatever the source format, and
            // the index arithmetic in Bgra32ToPixel2D and the flip loop depends on that.
            BitmapData bitmapData = oriBitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            // 将BitmapData里的图像数据，1D数组实现
            IntPtr bgraDataSourcePtr = bitmapData.Scan0;
            // The copy spans every row; for example, a 100x50 image has a stride of 400, giving
            // 400*50 = 20000 bytes.
            int dataLen = System.Math.Abs(bitmapData.Stride) * oriBitmap.Height;
            byte[] bgraData = new byte[dataLen];
            System.Runtime.InteropServices.Marshal.Copy(bgraDataSourcePtr, bgraData, 0, dataLen);

            // 解锁这块分配
            oriBitmap.UnlockBits(bitmapData);
            oriBitmap.Dispose();

            Pixel[,] pixel2DData = MirrorImage.Bgra32ToPixel2D(bgraData, width, height);
            byte[] mirroredBgra = new byte[width * height * 4];
            int c = 0;
            for (int r = 0; r < height; r++)
            {
                for (int l = 0; l < width; l++)
                {
                    // Output row r takes source row height-r-1. With height 4, row 0 copies row 3
                    // and row 3 copies row 0, while column l stays the same.
                    var mirrorRow = height - r - 1;
                    mirroredBgra[c++] = pixel2DData[l, mirrorRow].B;
                    mirroredBgra[c++] = pixel2DData[l, mirrorRow].G;
                    mirroredBgra[c++] = pixel2DData[l, mirrorRow].R;
                    mirroredBgra[c++] = pixel2DData[l, mirrorRow].A;
                }
            }

            var photoHandler = new PhotoOutHandler(mirroredBgra, width, height);
            photoHandler.writeDisk(outPath);

        }

        // 读取PNG文件数据转换为RAWDATA数组
        private static byte[] ReadPngToBgra32(string filePath)
        {
            // Uses the same lock-and-copy steps as convert and returns the raw B,G,R,A bytes,
            // stride*height long.
            Bitmap bitmap = new Bitmap(filePath);
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            IntPtr pNative = bitmapData.Scan0;
            int dataLen = System.Math.Abs(bitmapData.Stride) * bitmap.Height;
            byte[] bgraData = new byte[dataLen];
            System.Runtime.InteropServices.Marshal.Copy(pNative, bgraData, 0, dataLen);
            bitmap.UnlockBits(bitmapData);
            bitmap.Dispose();
            return bgraData;
        }

        /// <summary>
        /// Holds one pixel's four channels so the flip can address pixels by [column, row].
        /// </summary>
        class Pixel
        {
            public byte B { get; set; }
            public byte G { get; set; }
            public byte R { get; set; }
            public byte A { get; set; }

            public Pixel(byte b, byte g, byte r, byte a)
            {
                this.B = b;
                this.G = g;
                this.R = r;
                this.A = a;
            }
        }
    }
}
