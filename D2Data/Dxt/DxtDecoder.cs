namespace Dxt
{
    // Распаковка DXT5 (BC3) в R,G,B,A
    public static class DxtDecoder
    {
        public static void DecompressDXT5(byte[] input, int width, int height, byte[] output)
        {
            int pos = 0;
            byte[] a = new byte[8];
            int[] c = new int[12];
            for (int by = 0; by < height; by += 4)
                for (int bx = 0; bx < width; bx += 4, pos += 16)
                {
                    a[0] = input[pos];
                    a[1] = input[pos + 1];
                    for (int i = 2; i < 8; i++)
                        a[i] = a[0] > a[1] ? (byte)(((8 - i) * a[0] + (i - 1) * a[1]) / 7)
                            : i < 6 ? (byte)(((6 - i) * a[0] + (i - 1) * a[1]) / 5) : (byte)(i == 6 ? 0 : 255);
                    ulong abits = 0;
                    for (int i = 0; i < 6; i++)
                        abits |= (ulong)input[pos + 2 + i] << (8 * i);
                    for (int k = 0; k < 2; k++)
                    {
                        int v = input[pos + 8 + 2 * k] | input[pos + 9 + 2 * k] << 8;
                        c[k * 3] = (v >> 11) * 255 / 31;
                        c[k * 3 + 1] = ((v >> 5) & 63) * 255 / 63;
                        c[k * 3 + 2] = (v & 31) * 255 / 31;
                    }
                    for (int j = 0; j < 3; j++)
                    {
                        c[6 + j] = (2 * c[j] + c[3 + j]) / 3;
                        c[9 + j] = (c[j] + 2 * c[3 + j]) / 3;
                    }
                    uint cbits = (uint)(input[pos + 12] | input[pos + 13] << 8 | input[pos + 14] << 16 | input[pos + 15] << 24);
                    for (int p = 0; p < 16; p++)
                    {
                        int x = bx + p % 4, y = by + p / 4;
                        if (x >= width || y >= height) continue;
                        int o = (y * width + x) * 4, ci = (int)(cbits >> (2 * p) & 3) * 3;
                        output[o] = (byte)c[ci];
                        output[o + 1] = (byte)c[ci + 1];
                        output[o + 2] = (byte)c[ci + 2];
                        output[o + 3] = a[(int)(abits >> (3 * p) & 7)];
                    }
                }
        }
    }
}
