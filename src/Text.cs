/*
 * Supplies fonts, text measurement and colors for drawing in pixels. Fonts.Get caches one Font per
 * weight and pixel size; it uses the Segoe UI Semibold and Black families when installed, and
 * otherwise bold Segoe UI, or generic sans-serif when Segoe UI itself is missing. TextCache
 * measures widths with a typographic no-wrap format on a private 1x1 surface and caches the
 * results. Palette parses hex colors and scales alpha. The caches keep their Font and Graphics
 * objects for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;

namespace BipFlowSetup
{
    internal enum Weight { Regular, Semibold, Bold, Black }

    // Segoe UI, com o Semibold e o Black nas famílias próprias quando instaladas; senão, Bold.
    static class Fonts
    {
        // Família de fato instalada: `new FontFamily(n).Name` decai sem erro para o default.
        static FontFamily Family(string name)
        {
            try
            {
                FontFamily f = new FontFamily(name);
                // A name that comes back different means the system substituted another family, so
                // null is returned to trigger the fallback.
                return f.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ? f : null;
            }
            catch (ArgumentException) { return null; }
        }

        static readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();
        static readonly FontFamily regular = Family("Segoe UI") ?? FontFamily.GenericSansSerif;
        static readonly FontFamily semibold = Family("Segoe UI Semibold");
        static readonly FontFamily black = Family("Segoe UI Black");

        public static Font Get(Weight w, float px)
        {
            // For example, Semibold at 14 px gives the key "1:14.000".
            string key = ((int)w).ToString(CultureInfo.InvariantCulture) + ":" + px.ToString("0.000", CultureInfo.InvariantCulture);
            Font f;
            if (cache.TryGetValue(key, out f)) return f;
            switch (w)
            {
                case Weight.Semibold:
                    // Without a separate Semibold family, Bold of the regular family stands in.
                    f = semibold != null ? new Font(semibold, px, FontStyle.Regular, GraphicsUnit.Pixel)
                                         : new Font(regular, px, FontStyle.Bold, GraphicsUnit.Pixel);
                    break;
                case Weight.Bold:
                    f = new Font(regular, px, FontStyle.Bold, GraphicsUnit.Pixel);
                    break;
                case Weight.Black:
                    f = black != null ? new Font(black, px, FontStyle.Regular, GraphicsUnit.Pixel)
                                      : new Font(regular, px, FontStyle.Bold, GraphicsUnit.Pixel);
                    break;
                default:
                    f = new Font(regular, px, FontStyle.Regular, GraphicsUnit.Pixel);
                    break;
            }
            cache[key] = f;
            return f;
        }

        // Métricas em fração do em, para posicionar com precisão o que foi desenhado em pixel inteiro.
        public static float Ascent(Font f)
        {
            FontFamily fam = f.FontFamily;
            // The font is sized in pixels, so this gives the ascent in pixels as a fraction. For
            // example, ascent 1800 of em 2048 at 16 px is 14.0625.
            return f.Size * fam.GetCellAscent(f.Style) / fam.GetEmHeight(f.Style);
        }

        public static float Cell(Font f)
        {
            FontFamily fam = f.FontFamily;
            // Ascent plus descent, scaled the same way: the line cell height without line gap.
            return f.Size * (fam.GetCellAscent(f.Style) + fam.GetCellDescent(f.Style)) / fam.GetEmHeight(f.Style);
        }
    }

    static class TextCache
    {
        // Formato tipográfico, sem quebra nem recorte, contando os espaços do fim.
        static StringFormat MakeTypo()
        {
            // Works on a clone so the shared GenericTypographic instance is not changed.
            StringFormat f = (StringFormat)StringFormat.GenericTypographic.Clone();
            // Trailing spaces add width, and text is never wrapped or clipped while measuring.
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
            return f;
        }

        // Larguras medidas ficam em cache; passando de 4000 entradas, o cache é limpo.
        static readonly Dictionary<string, float> widths = new Dictionary<string, float>();
        static readonly Bitmap measureBitmap = new Bitmap(1, 1, PixelFormat.Format32bppPArgb);
        /// <summary>
        /// A single static surface used only for measuring.
        /// </summary>
        static readonly Graphics measure = Graphics.FromImage(measureBitmap);
        public static readonly StringFormat Typo = MakeTypo();

        public static TextRenderingHint Hint(Font f)
        {
            // Returns AntiAlias for every font, so measurement uses the same hint that drawing
            // reads from here.
            return TextRenderingHint.AntiAlias;
        }

        public static float Width(string s, Font f)
        {
            // The key is the text plus the family, style and size, so one text in different fonts
            // is cached separately.
            string key = s + "|" + f.FontFamily.Name + "|" + ((int)f.Style).ToString(CultureInfo.InvariantCulture)
                       + "|" + f.Size.ToString("0.000", CultureInfo.InvariantCulture);
            float w;
            if (widths.TryGetValue(key, out w)) return w;
            measure.TextRenderingHint = Hint(f);
            w = measure.MeasureString(s, f, PointF.Empty, Typo).Width;
            // Past 4000 entries the whole cache is emptied before the new width is added.
            if (widths.Count > 4000) widths.Clear();
            widths[key] = w;
            return w;
        }
    }

    static class Palette
    {
        public static Color Hex(string hex)
        {
            // For example, "#1A2B3C" gives R 26, G 43, B 60 with alpha 255. Bits above the low 24
            // are ignored.
            int v = Int32.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255);
        }

        public static Color WithAlpha(Color c, double a)
        {
            // a is clamped to 0..1 and multiplies the existing alpha. For example, alpha 204 with
            // a = 0.5 gives 102.
            int alpha = (int)Math.Round(Math.Max(0, Math.Min(1, a)) * c.A);
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }

        public static readonly Color White = Color.White;
        public static readonly Color GreenTop = Color.FromArgb(25, 194, 90);
        public static readonly Color GreenBottom = Color.FromArgb(18, 154, 71);
        public static readonly Color GreenGlow = Color.FromArgb(204, 20, 209, 90);
        public static readonly Color FillFrom = Color.FromArgb(20, 209, 90);
        public static readonly Color FillTo = Color.FromArgb(11, 173, 209);
        public static readonly Color Panel = Color.FromArgb(12, 36, 68);
    }
}
