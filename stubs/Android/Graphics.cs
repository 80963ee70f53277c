// Stand-in for Android's graphics (not Android): bitmaps, canvas, paints, text layout and
// drawables handed on to SkiaSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(byte r, byte g, byte b, byte a = 255) { R = r; G = g; B = b; A = a; }
        public byte R, G, B, A;

        public static Color White => new Color(255, 255, 255);
        public static Color Black => new Color(0, 0, 0);
        public static Color Gray => new Color(0x88, 0x88, 0x88);
        public static Color Red => new Color(255, 0, 0);

        public static Color ParseColor(string text)
        {
            var c = SKColor.Parse(text);
            return new Color(c.Red, c.Green, c.Blue, c.Alpha);
        }

        internal SKColor Sk => new SKColor(R, G, B, A);
        public override string ToString() { return Sk.ToString(); }
    }

    public class ColorFilter : Java.Lang.Object { }

    public class Shader : Java.Lang.Object
    {
        public enum TileMode { Clamp, Repeat, Mirror }
    }

    public class Bitmap : Java.Lang.Object
    {
        public enum Config { Argb8888 }
        public enum CompressFormat { Jpeg, Png, Webp }

        internal SKBitmap Sk;
        internal Bitmap(SKBitmap sk) { Sk = sk; }

        public int Width => Sk.Width;
        public int Height => Sk.Height;
        public int Density { get; set; } = 160;

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            return new Bitmap(new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        }

        /// <summary>
        /// Ignores filter and always samples linearly, whereas Android uses nearest-neighbour
        /// sampling when filter is false.
        /// </summary>
        public static Bitmap CreateScaledBitmap(Bitmap src, int width, int height, bool filter)
        {
            return new Bitmap(src.Sk.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear)));
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var f = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
            using (var data = Sk.Encode(f, quality))
            {
                if (data == null) return false;
                data.SaveTo(stream);
                return true;
            }
        }

        /// <summary>
        /// Empty here, so the pixels stay usable, whereas Android's Recycle frees them and any
        /// later drawing of the bitmap fails.
        /// </summary>
        public void Recycle() { }
        public override void Dispose() { Sk?.Dispose(); Sk = null; }
    }

    public static class BitmapFactory
    {
        /// <summary>Null when the file is missing or not an image.</summary>
        public static Bitmap DecodeFile(string path)
        {
            if (!File.Exists(path)) return null;
            var sk = SKBitmap.Decode(path);
            return sk == null ? null : new Bitmap(sk);
        }

        public static Task<Bitmap> DecodeFileAsync(string path) { return Task.Run(() => DecodeFile(path)); }
    }

    public class Paint : Java.Lang.Object
    {
        public enum Align { Left, Center, Right }

        public Color Color { get; set; } = Color.Black;
        public float TextSize { get; set; } = 12;
        public Align TextAlign { get; set; }
        public bool AntiAlias { get; set; }
        /// <summary>
        /// Kept apart from Color and multiplied with Color.A when drawing, whereas in Android
        /// setting Alpha changes the paint's color and reading Color gives that alpha back.
        /// </summary>
        public int Alpha { get; set; } = 255;

        internal SKPaint Sk(int alpha) { return new SKPaint { Color = Color.Sk.WithAlpha((byte)(Color.A * alpha / 255)), IsAntialias = AntiAlias }; }
    }

    public class Canvas : Java.Lang.Object
    {
        internal readonly SKCanvas Sk;
        public Canvas(Bitmap bitmap) { Sk = new SKCanvas(bitmap.Sk); }
        public int Density { get; set; }
        public void DrawColor(Color color) { Sk.Clear(color.Sk); }
        public void Translate(float dx, float dy) { Sk.Translate(dx, dy); }

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            using (var p = paint?.Sk(paint.Alpha) ?? new SKPaint()) Sk.DrawBitmap(bitmap.Sk, left, top, p);
        }

        public override void Dispose() { Sk.Flush(); Sk.Dispose(); }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
        protected SKRect Bounds;
        public void SetBounds(int left, int top, int right, int bottom) { Bounds = new SKRect(left, top, right, bottom); }
        public abstract void Draw(Canvas canvas);
    }

    public class BitmapDrawable : Drawable
    {
        protected Shader.TileMode? tile;
        public BitmapDrawable(Bitmap bitmap) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; }
        /// <summary>
        /// The y mode is dropped and only Repeat tiles; Clamp and Mirror draw the bitmap stretched
        /// over its bounds, unlike Android, which applies each mode on its own axis.
        /// </summary>
        public void SetTileModeXY(Shader.TileMode x, Shader.TileMode y) { tile = x; }

        public override void Draw(Canvas canvas)
        {
            if (Bitmap == null) return;
            if (tile == Shader.TileMode.Repeat)
            {
                using (var shader = SKShader.CreateBitmap(Bitmap.Sk, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat))
                using (var paint = new SKPaint { Shader = shader }) canvas.Sk.DrawRect(Bounds, paint);
            }
            else
            {
                canvas.Sk.DrawBitmap(Bitmap.Sk, Bounds);
            }
        }
    }

    /// <summary>Stretched over its bounds; with no art it is a blank placeholder. (Here it shares BitmapDrawable's drawing.)</summary>
    public class NinePatchDrawable : BitmapDrawable
    {
        public NinePatchDrawable(Bitmap bitmap) : base(bitmap) { }
    }
}

namespace Android.Text
{
    using Android.Graphics;

    public class TextPaint : Paint { }

    public abstract class Layout : Java.Lang.Object
    {
        public enum Alignment { AlignNormal, AlignOpposite, AlignCenter }
    }

    /// <summary>Breaks the text at "\n" and wraps it at the given width, one line a row.</summary>
    public class StaticLayout : Layout
    {
        readonly List<string> lines = new List<string>();
        readonly SKFont font;
        readonly TextPaint paint;
        readonly int width;
        readonly Alignment alignment;
        readonly float lineHeight;

        /// <summary>
        /// includepad is ignored here, so Height carries no extra font padding as Android's may.
        /// </summary>
        public StaticLayout(string source, TextPaint paint, int width, Alignment align, float spacingmult, float spacingadd, bool includepad)
        {
            this.paint = paint;
            this.width = width;
            alignment = align;
            font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans") ?? SKTypeface.Default, paint.TextSize);
            lineHeight = font.Spacing * spacingmult + spacingadd;
            foreach (var paragraph in source.Replace("\r\n", "\n").Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    var next = line.Length == 0 ? word : line + " " + word;
                    // A single word wider than width stays whole on its own row, whereas Android
                    // breaks it across rows.
                    if (line.Length > 0 && font.MeasureText(next) > width)
                    {
                        lines.Add(line);
                        next = word;
                    }
                    line = next;
                }
                lines.Add(line);
            }
        }

        public int Height => (int)Math.Ceiling(lines.Count * lineHeight);

        public void Draw(Canvas canvas)
        {
            using (var p = paint.Sk(paint.Alpha))
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    var x = alignment == Alignment.AlignCenter ? width / 2f : alignment == Alignment.AlignOpposite ? width : 0;
                    var align = alignment == Alignment.AlignCenter ? SKTextAlign.Center : alignment == Alignment.AlignOpposite ? SKTextAlign.Right : SKTextAlign.Left;
                    canvas.Sk.DrawText(lines[i], x, i * lineHeight - font.Metrics.Ascent, align, font, p);
                }
            }
        }

        public override void Dispose() { font.Dispose(); }
    }
}
