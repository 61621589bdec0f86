using System.Drawing;

namespace PaymentService
{
    /// <summary>
    /// Copies of the processed and the original frame of a requested snapshot.
    /// </summary>
    public class FrameSaveData
    {
        public Bitmap Frame { get; set; }

        public Bitmap OriginalFrame { get; set; }
    }
}
