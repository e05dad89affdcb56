// Etc2: the ETC2_RGBA8 encoder of the PVRTexToolCLI replacement (stands in for Imagination's encoder, written
// from the format facts in shared/formats.md). Each 4x4 block: EAC alpha, then an ETC1 block in individual mode
// (a valid ETC2 RGB block). Per block it tries both flips, a few 4-bit base colours near each half's average and
// all tables, and keeps the choice with the least squared error. Output: a PVR v3 file (52-byte header).
using System;
using System.IO;

namespace PVRTexToolCLI
{
    public static class Etc2
    {
        private static readonly int[,] etcTable = {
            { 2, 8 }, { 5, 17 }, { 9, 29 }, { 13, 42 }, { 18, 60 }, { 24, 80 }, { 33, 106 }, { 47, 183 } };

        private static readonly int[,] eacTable = {
            { -3, -6, -9, -15, 2, 5, 8, 14 }, { -3, -7, -10, -13, 2, 6, 9, 12 },
            { -2, -5, -8, -13, 1, 4, 7, 12 }, { -2, -4, -6, -13, 1, 3, 5, 12 },
            { -3, -6, -8, -12, 2, 5, 7, 11 }, { -3, -7, -9, -11, 2, 6, 8, 10 },
            { -4, -7, -8, -11, 3, 6, 7, 10 }, { -3, -5, -8, -11, 2, 4, 7, 10 },
            { -2, -6, -8, -10, 1, 5, 7, 9 }, { -2, -5, -8, -10, 1, 4, 7, 9 },
            { -2, -4, -8, -10, 1, 3, 7, 9 }, { -2, -5, -7, -10, 1, 4, 6, 9 },
            { -3, -4, -7, -10, 2, 3, 6, 9 }, { -1, -2, -3, -10, 0, 1, 2, 9 },
            { -4, -6, -8, -9, 3, 5, 7, 8 }, { -3, -5, -7, -9, 2, 4, 6, 8 } };

        // bgra: B, G, R, A bytes, top row first.
        public static byte[] encodePvr(byte[] bgra, int width, int height, bool srgb)
        {
            int bw = (width + 3) / 4, bh = (height + 3) / 4;
            MemoryStream ms = new MemoryStream(52 + bw * bh * 16);
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(0x03525650u);      // version
            w.Write(0u);               // flags
            w.Write(23ul);             // pixel format ETC2_RGBA
            w.Write(srgb ? 1u : 0u);   // colour space
            w.Write(0u);               // channel type: unsigned byte normalised
            w.Write((uint)height);
            w.Write((uint)width);
            w.Write(1u); w.Write(1u); w.Write(1u); w.Write(1u); // depth, surfaces, faces, mip count
            w.Write(0u);               // metadata size

            int[] r = new int[16], g = new int[16], b = new int[16], a = new int[16];
            for (int by = 0; by < bh; by++)
            {
                for (int bx = 0; bx < bw; bx++)
                {
                    // pixel index x*4+y; pixels past the edge repeat the last row/column
                    for (int x = 0; x < 4; x++)
                    {
                        for (int y = 0; y < 4; y++)
                        {
                            int px = Math.Min(bx * 4 + x, width - 1), py = Math.Min(by * 4 + y, height - 1);
                            int o = (py * width + px) * 4;
                            b[x * 4 + y] = bgra[o]; g[x * 4 + y] = bgra[o + 1];
                            r[x * 4 + y] = bgra[o + 2]; a[x * 4 + y] = bgra[o + 3];
                        }
                    }
                    writeBigEndian(w, encodeAlpha(a));
                    writeBigEndian(w, encodeColor(r, g, b));
                }
            }
            w.Flush();
            return ms.ToArray();
        }

        private static void writeBigEndian(BinaryWriter w, ulong v)
        {
            for (int i = 7; i >= 0; i--) w.Write((byte)(v >> (i * 8)));
        }

        private static ulong encodeAlpha(int[] a)
        {
            int min = 255, max = 0;
            for (int i = 0; i < 16; i++) { min = Math.Min(min, a[i]); max = Math.Max(max, a[i]); }
            ulong bestBits = 0;
            long bestErr = long.MaxValue;
            for (int t = 0; t < 16 && bestErr > 0; t++)
            {
                int lo = eacTable[t, 3], hi = eacTable[t, 7];
                int m0 = (max - min + (hi - lo) - 1) / (hi - lo);
                for (int m = Math.Max(1, m0 - 1); m <= Math.Min(15, m0 + 1); m++)
                {
                    int bas = clamp((int)Math.Round((min + max) / 2.0 - m * (lo + hi) / 2.0));
                    long err = 0;
                    ulong idxBits = 0;
                    for (int i = 0; i < 16; i++)
                    {
                        int bestIdx = 0, bestD = int.MaxValue;
                        for (int k = 0; k < 8; k++)
                        {
                            int d = clamp(bas + eacTable[t, k] * m) - a[i];
                            if (d * d < bestD) { bestD = d * d; bestIdx = k; }
                        }
                        err += bestD;
                        idxBits = (idxBits << 3) | (uint)bestIdx;
                    }
                    if (err < bestErr)
                    {
                        bestErr = err;
                        bestBits = ((ulong)bas << 56) | ((ulong)(m << 4 | t) << 48) | idxBits;
                    }
                }
            }
            return bestBits;
        }

        private static ulong encodeColor(int[] r, int[] g, int[] b)
        {
            ulong bestBits = 0;
            long bestErr = long.MaxValue;
            for (int flip = 0; flip < 2; flip++)
            {
                ulong bits = (ulong)flip << 32;
                long err = 0;
                for (int half = 0; half < 2; half++)
                {
                    int[] pix = new int[8];
                    int n = 0;
                    for (int i = 0; i < 16; i++)
                    {
                        int x = i / 4, y = i % 4;
                        if (((flip == 0 ? x : y) >> 1) == half) pix[n++] = i;
                    }
                    int c4r, c4g, c4b, table, msb, lsb;
                    err += encodeHalf(pix, r, g, b, out c4r, out c4g, out c4b, out table, out msb, out lsb);
                    int shift = half == 0 ? 4 : 0;
                    bits |= (ulong)c4r << (60 - 4 + shift) | (ulong)c4g << (52 - 4 + shift) | (ulong)c4b << (44 - 4 + shift);
                    bits |= (ulong)table << (half == 0 ? 37 : 34);
                    bits |= (uint)(msb << 16 | lsb);
                }
                if (err < bestErr) { bestErr = err; bestBits = bits; }
            }
            return bestBits;
        }

        // One 2x4 / 4x2 half: returns its squared error, its 4-bit base colour, table and index bits.
        private static long encodeHalf(int[] pix, int[] r, int[] g, int[] b,
            out int c4r, out int c4g, out int c4b, out int table, out int msb, out int lsb)
        {
            double sr = 0, sg = 0, sb = 0;
            foreach (int i in pix) { sr += r[i]; sg += g[i]; sb += b[i]; }
            double fr = sr / 8 * 15 / 255, fg = sg / 8 * 15 / 255, fb = sb / 8 * 15 / 255;
            long bestErr = long.MaxValue;
            int[] cr = new int[4], cg = new int[4], cb = new int[4];
            c4r = c4g = c4b = table = msb = lsb = 0;
            // base colours: every floor/ceil combination of the average's channels
            for (int combo = 0; combo < 8; combo++)
            {
                int qr = Math.Min(15, (int)Math.Floor(fr) + (combo & 1));
                int qg = Math.Min(15, (int)Math.Floor(fg) + (combo >> 1 & 1));
                int qb = Math.Min(15, (int)Math.Floor(fb) + (combo >> 2 & 1));
                int br = qr << 4 | qr, bg = qg << 4 | qg, bb = qb << 4 | qb;
                for (int t = 0; t < 8; t++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        int mod = k == 0 ? etcTable[t, 0] : k == 1 ? etcTable[t, 1] : k == 2 ? -etcTable[t, 0] : -etcTable[t, 1];
                        cr[k] = clamp(br + mod); cg[k] = clamp(bg + mod); cb[k] = clamp(bb + mod);
                    }
                    long err = 0;
                    int m = 0, l = 0;
                    foreach (int i in pix)
                    {
                        int bestK = 0, bestD = int.MaxValue;
                        for (int k = 0; k < 4; k++)
                        {
                            int dr = cr[k] - r[i], dg = cg[k] - g[i], db = cb[k] - b[i];
                            int d = dr * dr + dg * dg + db * db;
                            if (d < bestD) { bestD = d; bestK = k; }
                        }
                        err += bestD;
                        m |= (bestK >> 1) << i;
                        l |= (bestK & 1) << i;
                    }
                    if (err < bestErr)
                    {
                        bestErr = err;
                        c4r = qr; c4g = qg; c4b = qb; table = t; msb = m; lsb = l;
                    }
                }
            }
            return bestErr;
        }

        private static int clamp(int v)
        {
            return v < 0 ? 0 : (v > 255 ? 255 : v);
        }
    }
}
