// Stand-in for AForge.Vision.Motion, which no registry here serves: only the members
// PaymentService calls. Motion is the share of pixels whose grey level changed since the
// previous frame.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Vision.Motion
{
    public class TwoFramesDifferenceDetector
    {
        /// <summary>
        /// A grey level difference above this counts as a changed pixel.
        /// </summary>
        private const int DifferenceThreshold = 15;

        private byte[] previous;

        /// <summary>
        /// Returns the share of changed pixels, 0 to 1; the first frame and a frame of another
        /// size give 0.
        /// </summary>
        public float ProcessFrame(Bitmap frame)
        {
            byte[] grey = Grey(frame);
            int changed = 0;
            if (previous != null && previous.Length == grey.Length)
                for (int i = 0; i < grey.Length; i++)
                    if (Math.Abs(grey[i] - previous[i]) > DifferenceThreshold)
                        changed++;
            previous = grey;
            return grey.Length == 0 ? 0 : (float)changed / grey.Length;
        }

        public void Reset()
        {
            previous = null;
        }

        private static byte[] Grey(Bitmap frame)
        {
            var data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                byte[] row = new byte[data.Stride];
                byte[] grey = new byte[frame.Width * frame.Height];
                for (int y = 0; y < frame.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                    for (int x = 0; x < frame.Width; x++)
                        grey[y * frame.Width + x] = (byte)((row[3 * x] * 114 + row[3 * x + 1] * 587 + row[3 * x + 2] * 299) / 1000);
                }
                return grey;
            }
            finally
            {
                frame.UnlockBits(data);
            }
        }
    }

    /// <summary>
    /// Marks motion areas on the frame in the real library; nothing here reads them.
    /// </summary>
    public class MotionAreaHighlighting
    {
    }

    public class MotionDetector
    {
        private readonly TwoFramesDifferenceDetector detector;

        public MotionDetector(TwoFramesDifferenceDetector detector, MotionAreaHighlighting processing)
        {
            this.detector = detector;
        }

        public float ProcessFrame(Bitmap frame) => detector.ProcessFrame(frame);

        public void Reset() => detector.Reset();
    }
}
