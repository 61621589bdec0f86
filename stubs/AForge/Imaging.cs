// Stand-in for AForge.Imaging.Filters, which no registry here serves: only the members
// PaymentService calls, done with System.Drawing.
using System.Drawing;
using System.Drawing.Drawing2D;

namespace AForge.Imaging.Filters
{
    public class ResizeBicubic
    {
        private readonly int width, height;

        public ResizeBicubic(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
        }

        /// <summary>
        /// Returns a new bitmap of the new size.
        /// </summary>
        public Bitmap Apply(Bitmap image)
        {
            var result = new Bitmap(width, height, image.PixelFormat);
            using (var graphics = Graphics.FromImage(result))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, new Rectangle(0, 0, width, height));
            }
            return result;
        }
    }
}
