
/*
 * Turns a game .tex texture into a packed BGRA pixel array. It strips the 12-byte header, patches
 * the DDS signature and lets the Pfim library decode the rest. Only the first image level is
 * copied out.
 */
namespace TQVaultData
{
    /// <summary>
    /// текстура .tex (заголовок TEX + DDS) -> пиксели BGRA, уровень 0; без System.Drawing
    /// </summary>
    public class TexImage
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public byte[] Bgra { get; private set; }

        public static TexImage Decode(byte[] tex)
        {
            // Returns null instead of throwing when the input is null, shorter than 16 bytes, or
            // lacks the "TEX" signature.
            if (tex == null || tex.Length < 16 || tex[0] != 'T' || tex[1] != 'E' || tex[2] != 'X') return null;
            // "TEX", версия, fps (int32), размер DDS (int32), DDS
            var dds = new byte[tex.Length - 12];
            // The DDS payload starts right after the 12-byte header, so a 100-byte file yields an
            // 88-byte DDS buffer.
            System.Buffer.BlockCopy(tex, 12, dds, 0, dds.Length);
            if (dds[3] == 'R') dds[3] = (byte)' '; // "DDSR" игры -> "DDS "

            using (var image = Pfim.Dds.Create(dds, new Pfim.PfimConfig()))
            {
                // Bytes per source pixel: 4 for 32-bit formats and 3 for 24-bit. The copy below
                // moves the first three bytes unchanged into the B, G and R slots.
                int bpp = image.BitsPerPixel / 8;
                var result = new TexImage { Width = image.Width, Height = image.Height, Bgra = new byte[image.Width * image.Height * 4] };
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0; x < image.Width; x++)
                    {
                        // Source offsets use the decoder's Stride, which may include row padding,
                        // while the destination is packed at 4 bytes per pixel. For x=2, y=1 in a
                        // 10-pixel-wide image, dst is (10+2)*4 = 48.
                        int src = y * image.Stride + x * bpp, dst = (y * image.Width + x) * 4;
                        result.Bgra[dst] = image.Data[src];
                        result.Bgra[dst + 1] = image.Data[src + 1];
                        result.Bgra[dst + 2] = image.Data[src + 2];
                        // Formats without an alpha byte become fully opaque.
                        result.Bgra[dst + 3] = bpp == 4 ? image.Data[src + 3] : (byte)255;
                    }
                return result;
            }
        }
    }
}
