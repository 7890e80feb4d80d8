using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace WordProcessing
{
    static class Util
    {
        public static void DelDir(string dir)
        {
            Directory.Delete(dir, true);
        }

        // draws the WMF/EMF file at its own size on white and saves it as PNG; false when it is not a metafile that can be read
        public static bool ConvertVectorToPng(string vectorFile, string pngFile)
        {
            try
            {
                using (Metafile metafile = new Metafile(vectorFile))
                using (Bitmap image = drawMetafile(metafile, metafile.Width, metafile.Height))
                {
                    image.Save(pngFile, ImageFormat.Png);
                }
            }
            catch (Exception e)
            {
                Log.warning("ConvertVectorToPng " + vectorFile + " is not a metafile, " + e.Message);
                return false;
            }
            return true;
        }

        // draws the metafile bytes into a new width x height bitmap on white; false when they are not a metafile
        public static bool ConvertVectorToPng(ref byte[] bytes, ref Bitmap image, int width, int height, string outputDir)
        {
            try
            {
                using (Metafile metafile = new Metafile(new MemoryStream(bytes)))
                {
                    image = drawMetafile(metafile, width, height);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private static Bitmap drawMetafile(Metafile metafile, int width, int height)
        {
            Bitmap image = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.White);
                graphics.DrawImage(metafile, 0, 0, width, height);
            }
            return image;
        }

        // cuts away the white (or transparent) border, keeping margin pixels of white around the drawing;
        // false when the image holds nothing but white
        public static bool ImageTrim(Bitmap source, ref Bitmap trimmed, ref int width, ref int height, int margin)
        {
            Rectangle all = new Rectangle(0, 0, source.Width, source.Height);
            BitmapData data = source.LockBits(all, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] pixels = new int[source.Width * source.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            source.UnlockBits(data);

            int left = source.Width, top = source.Height, right = -1, bottom = -1;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color pixel = Color.FromArgb(pixels[i]);
                if (0 == pixel.A || (255 == pixel.R && 255 == pixel.G && 255 == pixel.B))
                {
                    continue;
                }
                left = Math.Min(left, i % source.Width);
                right = Math.Max(right, i % source.Width);
                top = Math.Min(top, i / source.Width);
                bottom = Math.Max(bottom, i / source.Width);
            }
            if (0 > right)
            {
                return false;
            }

            Rectangle drawing = new Rectangle(left, top, right - left + 1, bottom - top + 1);
            width = drawing.Width + 2 * margin;
            height = drawing.Height + 2 * margin;
            trimmed = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(trimmed))
            {
                graphics.Clear(Color.White);
                graphics.DrawImage(source, new Rectangle(margin, margin, drawing.Width, drawing.Height), drawing, GraphicsUnit.Pixel);
            }
            return true;
        }

        // writes the GIF again with a graphic control extension that makes its white (its lightest colour) transparent
        public static void ConvertTransparancyGif(string gifIn, string gifOut)
        {
            byte[] gif = File.ReadAllBytes(gifIn);
            int colors = 0 != (gif[10] & 0x80) ? 2 << (gif[10] & 7) : 0;
            int white = 0;
            for (int i = 1; i < colors; i++)
            {
                if (gif[13 + 3 * i] + gif[14 + 3 * i] + gif[15 + 3 * i] > gif[13 + 3 * white] + gif[14 + 3 * white] + gif[15 + 3 * white])
                {
                    white = i;
                }
            }

            // pass the extensions before the image, up to a graphic control extension
            int pos = 13 + 3 * colors;
            while (0x21 == gif[pos] && 0xF9 != gif[pos + 1])
            {
                pos += 2;
                while (0 != gif[pos])
                {
                    pos += gif[pos] + 1;
                }
                pos++;
            }
            if (0x21 == gif[pos])
            {
                gif[pos + 3] |= 1;
                gif[pos + 6] = (byte)white;
            }
            else
            {
                gif = gif.Take(pos).Concat(new byte[] { 0x21, 0xF9, 4, 1, 0, 0, (byte)white, 0 }).Concat(gif.Skip(pos)).ToArray();
            }
            File.WriteAllBytes(gifOut, gif);
        }
    }
}
