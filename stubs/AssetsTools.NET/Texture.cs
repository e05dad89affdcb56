// Plain stand-in for AssetsTools.NET.Texture (not served by any registry): a Texture2D's fields (see the
// format comment in AssetsTools.cs) and the decoding of the uncompressed formats and of DXT1 / DXT5 (handed on to
// BCnEncoder.Net's decoder) to BGRA32.
using System;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;
using AssetsTools.NET.Extra;

namespace AssetsTools.NET.Texture
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        DXT1 = 10,
        DXT5 = 12,
        BGRA32 = 14,
        ETC_RGB4 = 34,
        ASTC_RGB_4x4 = 48,
        ASTC_RGB_5x5 = 49,
        ASTC_RGB_6x6 = 50,
        ASTC_RGB_8x8 = 51
    }

    public class TextureFile
    {
        public int m_Width;
        public int m_Height;
        public int m_TextureFormat;
        public int m_MipCount;
        public bool m_MipMap;
        public bool m_IsReadable;
        public byte[] pictureData;

        public static TextureFile ReadTextureFile(AssetTypeValueField baseField)
        {
            var f = baseField.token;
            return new TextureFile
            {
                m_Width = (int)f["m_Width"],
                m_Height = (int)f["m_Height"],
                m_TextureFormat = (int)f["m_TextureFormat"],
                m_MipCount = (int)f["m_MipCount"],
                m_MipMap = f["m_MipMap"] != null && (bool)f["m_MipMap"],
                m_IsReadable = (bool)f["m_IsReadable"],
                pictureData = Convert.FromBase64String((string)f["image data"])
            };
        }

        // BGRA32 bytes, width*height*4, rows as stored; null for a format that is not decoded
        public byte[] GetTextureData(AssetsFileInstance inst)
        {
            // inst is not used and only the image data field is read, whereas AssetsTools.NET uses
            // inst to read image data kept in a separate resource stream. ETC and ASTC formats
            // return null here, though that library decodes them.
            int bpp = 4;
            int[] order; // source byte of B, G, R, A (-1: 255)
            switch ((TextureFormat)m_TextureFormat)
            {
                case TextureFormat.RGBA32: order = new[] { 2, 1, 0, 3 }; break;
                case TextureFormat.ARGB32: order = new[] { 3, 2, 1, 0 }; break;
                case TextureFormat.BGRA32: order = new[] { 0, 1, 2, 3 }; break;
                case TextureFormat.RGB24: order = new[] { 2, 1, 0, -1 }; bpp = 3; break;
                case TextureFormat.DXT1: return decodeBlocks(CompressionFormat.Bc1);
                case TextureFormat.DXT5: return decodeBlocks(CompressionFormat.Bc3);
                default: return null;
            }
            byte[] data = new byte[m_Width * m_Height * 4];
            for (int i = 0; i < m_Width * m_Height; i++)
            {
                for (int c = 0; c < 4; c++)
                {
                    data[i * 4 + c] = order[c] < 0 ? (byte)255 : pictureData[i * bpp + order[c]];
                }
            }
            return data;
        }

        // the first mip level's blocks, decoded rows as stored, as BGRA32
        private byte[] decodeBlocks(CompressionFormat format)
        {
            ColorRgba32[] pixels = new BcDecoder().DecodeRaw(pictureData, m_Width, m_Height, format);
            byte[] data = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                data[i * 4] = pixels[i].b;
                data[i * 4 + 1] = pixels[i].g;
                data[i * 4 + 2] = pixels[i].r;
                data[i * 4 + 3] = pixels[i].a;
            }
            return data;
        }

        public void SetTextureDataRaw(byte[] data, int width, int height)
        {
            pictureData = data;
            m_Width = width;
            m_Height = height;
        }

        public void WriteTo(AssetTypeValueField baseField)
        {
            var f = baseField.token;
            f["m_Width"] = m_Width;
            f["m_Height"] = m_Height;
            f["m_TextureFormat"] = m_TextureFormat;
            f["m_MipCount"] = m_MipCount;
            if (f["m_MipMap"] != null)
            {
                f["m_MipMap"] = m_MipMap;
            }
            f["m_IsReadable"] = m_IsReadable;
            f["image data"] = Convert.ToBase64String(pictureData);
        }
    }
}
