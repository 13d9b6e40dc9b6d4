/*
 * Loads PNG images embedded as manifest resources, converts them to premultiplied 32-bit bitmaps
 * and caches them, both at their own size and as high-quality bicubic copies keyed by name and
 * target size. Shadows builds soft shadows for rounded rectangles: it draws the anti-aliased
 * shape, lifts its alpha into a float mask, blurs that mask with three horizontal-then-vertical
 * box passes, and tints it with the requested color. Every bitmap handed out stays owned by these
 * static caches. ClearScaled disposes the scaled and shadow entries together and leaves the
 * originals in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace BipFlowSetup
{
    // As imagens ficam como recurso embutido no EXE ("art.<nome>.png").
    static class Art
    {
        /// <summary>
        /// Keyed by resource name. A missing resource is stored as null, so its lookup is not
        /// repeated.
        /// </summary>
        static readonly Dictionary<string, Bitmap> originals = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Keyed as "name@WxH", so each requested size of an image gets its own bitmap.
        /// </summary>
        static readonly Dictionary<string, Bitmap> scaled = new Dictionary<string, Bitmap>();

        // O PNG é redesenhado em Format32bppPArgb.
        public static Bitmap Original(string name)
        {
            Bitmap cached;
            // A cached null is returned here too, so a missing resource is probed only once.
            if (originals.TryGetValue(name, out cached)) return cached;
            Assembly asm = Assembly.GetExecutingAssembly();
            // For example, name "logo" reads the resource "art.logo.png".
            using (Stream s = asm.GetManifestResourceStream("art." + name + ".png"))
            {
                if (s == null) { originals[name] = null; return null; }
                // The pixels are copied into a new bitmap, so both the stream and this bitmap can
                // be disposed here. A Bitmap made from a stream otherwise needs that stream to
                // stay open.
                using (Bitmap raw = new Bitmap(s))
                {
                    Bitmap argb = new Bitmap(raw.Width, raw.Height, PixelFormat.Format32bppPArgb);
                    using (Graphics g = Graphics.FromImage(argb))
                    {
                        // SourceCopy writes every pixel, alpha included, straight into the blank
                        // target instead of blending it.
                        g.CompositingMode = CompositingMode.SourceCopy;
                        // Drawing into an explicit pixel rectangle keeps the source size and
                        // ignores any DPI stored in the PNG.
                        g.DrawImage(raw, new Rectangle(0, 0, argb.Width, argb.Height));
                    }
                    originals[name] = argb;
                    return argb;
                }
            }
        }

        // Escala bicúbica em cache por tamanho; TileFlipXY evita borda escura nos cantos.
        public static Bitmap Scaled(string name, int w, int h)
        {
            // For example, ("logo", 120, 40) gives the key "logo@120x40".
            string key = name + "@" + w.ToString() + "x" + h.ToString();
            Bitmap cached;
            if (scaled.TryGetValue(key, out cached)) return cached;
            Bitmap src = Original(name);
            // Null results are not cached here. A later call tries again, although the original
            // lookup is cached.
            if (src == null || w <= 0 || h <= 0) return null;
            Bitmap dst = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(dst))
            using (ImageAttributes attrs = new ImageAttributes())
            {
                // The filter's edge samples read a mirrored copy of the source instead of the
                // empty area outside it.
                attrs.SetWrapMode(WrapMode.TileFlipXY);
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // HighQuality pixel offset samples at pixel centers, so the resized image is not
                // shifted by half a pixel.
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The whole source, in pixels, is stretched onto the full destination.
                g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attrs);
            }
            scaled[key] = dst;
            return dst;
        }

        // Descarta as imagens escaladas e as sombras em cache.
        public static void ClearScaled()
        {
            // Any bitmap a caller still holds from Scaled or Shadows.Get becomes unusable, so
            // callers must fetch it again after this.
            foreach (Bitmap b in scaled.Values) b.Dispose();
            scaled.Clear();
            // Shadows depend on the same sizes, so they are dropped at the same time.
            Shadows.Clear();
        }
    }

    /// <summary>
    /// Caches each shadow bitmap by rectangle size, corner radius, box radius and color.
    /// </summary>
    static class Shadows
    {
        static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();

        public static void Clear()
        {
            foreach (Bitmap b in cache.Values) b.Dispose();
            cache.Clear();
        }

        // Sombra de um retângulo arredondado: a máscara passa três vezes por um box blur
        // horizontal e vertical. margin é a folga em volta do retângulo no bitmap.
        public static Bitmap Get(int w, int h, float radius, float blur, Color color, out int margin)
        {
            // The blur becomes a box radius of half its value, at least 1. Blur 12 gives 6. Blur 1
            // rounds to 0 (Math.Round rounds halves to even) and is raised to 1.
            int radiusPx = Math.Max(1, (int)Math.Round(blur / 2f));
            // Each of the three passes spreads the mask by radiusPx, plus 2 px of slack. For
            // example, radius 6 gives margin 20, so a 100x40 rectangle needs a 140x80 bitmap.
            margin = radiusPx * 3 + 2;
            // The key uses radiusPx rather than blur, so blurs that round to the same radius share
            // one bitmap. The invariant culture keeps the decimal point stable.
            string key = w.ToString() + "x" + h.ToString() + ":" + radius.ToString("0.0", CultureInfo.InvariantCulture)
                       + ":" + radiusPx.ToString() + ":" + color.ToArgb().ToString();
            Bitmap cached;
            if (cache.TryGetValue(key, out cached)) return cached;

            int bw = w + margin * 2, bh = h + margin * 2;
            float[] mask = new float[bw * bh];
            // Non-premultiplied ARGB lets the alpha byte be read directly as coverage.
            using (Bitmap src = new Bitmap(bw, bh, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(src))
                using (GraphicsPath path = Painter.RoundRect(new RectangleF(margin, margin, w, h), radius))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    // Only the alpha of this white fill is used; the tint is applied later.
                    g.FillPath(Brushes.White, path);
                }
                BitmapData data = src.LockBits(new Rectangle(0, 0, bw, bh), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] raw = new byte[data.Stride * bh];
                // Rows may be padded, so the buffer spans Stride times the height and pixels are
                // addressed through Stride below.
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, raw, 0, raw.Length);
                src.UnlockBits(data);
                for (int y = 0; y < bh; y++)
                    for (int x = 0; x < bw; x++)
                        mask[y * bw + x] = raw[y * data.Stride + x * 4 + 3] / 255f;
            }

            // Scratch buffer. Each pass blurs mask into tmp horizontally, then tmp back into mask
            // vertically, so the result ends in mask.
            float[] tmp = new float[mask.Length];
            // Three box passes in a row approximate a Gaussian falloff.
            for (int pass = 0; pass < 3; pass++)
            {
                BoxBlur(mask, tmp, bw, bh, radiusPx, true);
                BoxBlur(tmp, mask, bw, bh, radiusPx, false);
            }

            Bitmap result = new Bitmap(bw, bh, PixelFormat.Format32bppPArgb);
            BitmapData outData = result.LockBits(new Rectangle(0, 0, bw, bh), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            byte[] outRaw = new byte[outData.Stride * bh];
            for (int y = 0; y < bh; y++)
                for (int x = 0; x < bw; x++)
                {
                    // The mask is capped at 1 because float sums can slightly exceed it. Coverage
                    // is then scaled by the color's own alpha.
                    float a = Math.Min(1f, mask[y * bw + x]) * color.A / 255f;
                    int onde = y * outData.Stride + x * 4;
                    // The pixels are premultiplied, so each channel is multiplied by a and written
                    // in BGRA order. For example, color alpha 128 with full coverage gives a≈0.502
                    // and alpha byte 128.
                    outRaw[onde] = (byte)Math.Round(color.B * a);
                    outRaw[onde + 1] = (byte)Math.Round(color.G * a);
                    outRaw[onde + 2] = (byte)Math.Round(color.R * a);
                    outRaw[onde + 3] = (byte)Math.Round(255 * a);
                }
            // Padding bytes at row ends stay zero.
            System.Runtime.InteropServices.Marshal.Copy(outRaw, 0, outData.Scan0, outRaw.Length);
            result.UnlockBits(outData);
            // The cache owns the bitmap; Clear disposes it.
            cache[key] = result;
            return result;
        }

        // Média móvel numa direção; fora do bitmap conta zero.
        static void BoxBlur(float[] src, float[] dst, int w, int h, int r, bool horizontal)
        {
            // len is the length of one line in the blur direction, and planes is the number of
            // such lines.
            int len = horizontal ? w : h, planes = horizontal ? h : w;
            // For example, r = 2 averages a 5-sample window, so inv is 1/5.
            float inv = 1f / (r * 2 + 1);
            for (int line = 0; line < planes; line++)
            {
                float sum = 0;
                // Seeds the window for position 0, covering -r..r. The negative positions add
                // zero.
                for (int k = -r; k <= r; k++)
                    sum += At(src, w, horizontal, line, IndexOrNone(k, len));
                for (int i = 0; i < len; i++)
                {
                    int at = horizontal ? line * w + i : i * w + line;
                    // Stores the current average, then slides the window one step: it adds the
                    // sample entering at i+r+1 and removes the one leaving at i-r. With r = 1 and
                    // i = 0, it adds index 2 and removes index -1, which counts as zero.
                    dst[at] = sum * inv;
                    sum += At(src, w, horizontal, line, IndexOrNone(i + r + 1, len)) - At(src, w, horizontal, line, IndexOrNone(i - r, len));
                }
            }
        }

        /// <summary>
        /// Any out-of-range position becomes -1, which At reads as zero. The blur therefore fades
        /// toward transparency at the bitmap edges, and the margin keeps the shape away from them.
        /// </summary>
        static int IndexOrNone(int i, int len)
        {
            return i < 0 ? -1 : (i >= len ? -1 : i);
        }

        /// <summary>
        /// A horizontal pass walks row `line`; a vertical pass walks column `line`.
        /// </summary>
        static float At(float[] a, int w, bool horizontal, int line, int i)
        {
            if (i < 0) return 0;
            return horizontal ? a[line * w + i] : a[i * w + line];
        }
    }
}
