/*
 * Carries the frame behind a motion or recognition event and, after a successful recognition, the
 * plates read from it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;


namespace PaymentService
{
    public class MotionEventArgs : EventArgs
    {
        public Bitmap Frame { get; set; }

        public IEnumerable<string> NumberPlates { get; set; }

        public MotionEventArgs(Bitmap frame)
        {
            this.Frame = frame;
        }
    }
}
