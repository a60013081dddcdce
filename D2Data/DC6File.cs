using System;
using System.Collections.Generic;
using System.Drawing;

namespace D2Data
{
    // Картинки D2 в формате DC6 (кадры RLE с индексами палитры pal.dat: 256 x B,G,R)
    public class DC6File
    {
        private byte[] _dc6, _palette, _color;
        private int _shift;

        public DC6File(byte[] dc6, byte[] palette, byte[] color, int shift)
        {
            _dc6 = dc6;
            _palette = palette;
            _color = color;
            _shift = shift;
        }

        public List<Image> Transform()
        {
            List<Image> images = new List<Image>();
            int frames = BitConverter.ToInt32(_dc6, 16) * BitConverter.ToInt32(_dc6, 20);
            for (int f = 0; f < frames; f++)
            {
                int p = BitConverter.ToInt32(_dc6, 24 + f * 4);
                bool flip = BitConverter.ToInt32(_dc6, p) != 0;
                int w = BitConverter.ToInt32(_dc6, p + 4), h = BitConverter.ToInt32(_dc6, p + 8);
                int end = p + 32 + BitConverter.ToInt32(_dc6, p + 28);
                Bitmap b = new Bitmap(Math.Max(w, 1), Math.Max(h, 1));
                int x = 0, y = flip ? 0 : h - 1;
                for (int i = p + 32; i < end; i++)
                {
                    int c = _dc6[i];
                    if (c == 0x80)
                    {
                        x = 0;
                        y += flip ? 1 : -1;
                    }
                    else if ((c & 0x80) != 0)
                        x += c & 0x7F;
                    else
                        for (; c > 0; c--, x++)
                        {
                            int idx = _dc6[++i];
                            if (_color != null) idx = _color[_shift * 256 + idx];
                            if (x < w && y >= 0 && y < h)
                                b.SetPixel(x, y, Color.FromArgb(_palette[idx * 3 + 2], _palette[idx * 3 + 1], _palette[idx * 3]));
                        }
                }
                images.Add(b);
            }
            return images;
        }
    }
}
