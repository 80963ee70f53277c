using System;
using System.IO;
using System.Threading.Tasks;
using Android.Graphics;

namespace AppLib
{
    public static class Imaging
    {
        /// <summary>
        /// Writes the bitmap to the path; false, without throwing, when it can't be written.
        /// </summary>
        public static bool CompressBitmapToFileEx(Bitmap bitmap, string path, Bitmap.CompressFormat format, int quality)
        {
            try
            {
                using (FileStream fs = File.Create(path))
                {
                    return bitmap.Compress(format, quality, fs);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Task<Bitmap> DecodeBitmapAsync(string path)
        {
            return BitmapFactory.DecodeFileAsync(path);
        }

        /// <summary>
        /// Scales a photo larger than 1280 px on its long side down to 1280 and recompresses it in
        /// place; PNG stays PNG, anything else becomes JPEG at quality 80.
        /// </summary>
        public static bool CompressImageEx(string path)
        {
            Bitmap bitmap = BitmapFactory.DecodeFile(path);
            if (bitmap == null)
            {
                return false;
            }
            using (bitmap)
            {
                Bitmap scaled = bitmap;
                int longSide = Math.Max(bitmap.Width, bitmap.Height);
                if (longSide > 1280)
                {
                    scaled = Bitmap.CreateScaledBitmap(bitmap, bitmap.Width * 1280 / longSide, bitmap.Height * 1280 / longSide, true);
                }
                bool png = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
                bool written = CompressBitmapToFileEx(scaled, path, png ? Bitmap.CompressFormat.Png : Bitmap.CompressFormat.Jpeg, 80);
                if (scaled != bitmap)
                {
                    scaled.Dispose();
                }
                return written;
            }
        }
    }
}
