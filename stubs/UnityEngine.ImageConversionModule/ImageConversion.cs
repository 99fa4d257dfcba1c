// A stand-in for the engine's PNG module: textures to PNG and back, the PNG work handed to BigGustave.
using System;
using BigGustave;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>The texture as a PNG, its top row first.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            Color32[] pixels = tex.GetPixels32();
            PngBuilder png = PngBuilder.Create(tex.width, tex.height, true);
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = pixels[y * tex.width + x];
                    png.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, tex.height - 1 - y);
                }
            return png.Save();
        }

        /// <summary>Gives the texture the picture's size and pixels; false when the bytes aren't a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            Png png;
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            var colors = new Color[png.Width * png.Height];
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    Pixel p = png.GetPixel(x, png.Height - 1 - y);
                    colors[y * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            tex.Load(png.Width, png.Height, colors);
            return true;
        }
    }
}
