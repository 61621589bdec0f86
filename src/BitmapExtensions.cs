using System.Drawing;

namespace PaymentService
{
    public static class BitmapExtensions
    {
        /// <summary>
        /// Redraws the image into a new 24-bit RGB bitmap. The caller owns the returned bitmap.
        /// </summary>
        public static Bitmap ConvertTo24Bpp(this Bitmap image)
        {
            var bmp = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var gr = Graphics.FromImage(bmp))
                gr.DrawImage(image, new Rectangle(0, 0, bmp.Width, bmp.Height));
            return bmp;
        }

        /// <summary>
        /// Converts to 24-bit RGB first when needed, because the bicubic filter is applied only to
        /// 24-bit RGB input here. The returned bitmap is new; the converted copy is disposed.
        /// </summary>
        public static Bitmap Resize(this Bitmap image, int Width, int Height)
        {
            AForge.Imaging.Filters.ResizeBicubic filter = new AForge.Imaging.Filters.ResizeBicubic(Width, Height);

            Bitmap temp = image.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb ? image : image.ConvertTo24Bpp();
            Bitmap resized = filter.Apply(temp);
            if (temp != image)
                temp.Dispose();
            return resized;
        }
    }
}
