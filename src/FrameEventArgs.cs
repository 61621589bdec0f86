/*
 * Carries a processed frame and its original bitmap to frame-save handlers.
 */
using System;
using System.Drawing;

namespace PaymentService
{
    public class FrameEventArgs : EventArgs
    {
        public Bitmap OriginalFrame { get; set; }

        public Bitmap Frame { get; set; }

        public FrameEventArgs() { }
    }
}
