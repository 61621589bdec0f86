using System;
using System.Drawing;
using AForge.Video;

namespace PaymentService
{
    /// <summary>
    /// Reads the camera's JPEG stream, turns each frame as the settings say and hands it to
    /// ProcessFrame together with the untouched original.
    /// </summary>
    abstract class VideoFeedAnalyzer
    {
        private readonly JPEGStream stream;

        private Rectangle? FocusArea { get; set; }

        /// <summary>
        /// A copy of the latest processed frame.
        /// </summary>
        public Bitmap LastFrame { get; set; }

        /// <summary>
        /// Writes the change level to the console on every frame.
        /// </summary>
        public bool ShowChange { get; set; }

        /// <summary>
        /// Degrees the frame is rotated by, after the upside-down turn.
        /// </summary>
        public int Angle { get; set; }

        /// <summary>
        /// Whether plates are read at all.
        /// </summary>
        public bool Analyze { get; set; } = true;

        public GoogleVision GoogleVision { get; set; } = new GoogleVision();

        public string SaveLocation { get; set; }

        public bool SaveImages { get; set; }

        public LogAction Write2Log { get; set; }

        public bool CameraUpsideDown { get; set; }

        /// <summary>
        /// When set, the next frame is handed to OnFrameSave once and the flag is cleared.
        /// </summary>
        public bool SaveNextFrame { get; set; }

        public FrameEvent OnFrameSave { get; set; }

        protected VideoFeedAnalyzer(string url, string username, string password, bool forcebasic)
        {
            stream = new JPEGStream(url) { Login = username, Password = password, ForceBasicAuthentication = forcebasic };
            stream.NewFrame += OnNewFrame;
        }

        public virtual void Start()
        {
            stream.Start();
        }

        public virtual void Stop()
        {
            stream.Stop();
        }

        public abstract void ProcessFrame(Bitmap frame, Bitmap originalFrame);

        /// <summary>
        /// Takes "x,y,width,height" in pixels; a string that can't be read is logged and ignored.
        /// </summary>
        public void SetFocusArea(string area)
        {
            string[] parts = area.Split(',');
            int[] values = new int[4];
            bool valid = parts.Length == 4;
            for (int i = 0; valid && i < 4; i++)
                valid = int.TryParse(parts[i], out values[i]);
            if (!valid)
            {
                Write2Log?.Invoke("Cannot read focus area: {0}", area);
                return;
            }
            FocusArea = new Rectangle(values[0], values[1], values[2], values[3]);
        }

        private void OnNewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            try
            {
                Bitmap original = new Bitmap(eventArgs.Frame);
                Bitmap frame = new Bitmap(eventArgs.Frame);
                if (CameraUpsideDown)
                    frame.RotateFlip(RotateFlipType.Rotate180FlipNone);
                if (Angle != 0)
                    frame = Rotate(frame, Angle);
                if (FocusArea.HasValue)
                    frame = frame.Clone(FocusArea.Value, frame.PixelFormat);
                LastFrame = new Bitmap(frame);
                if (SaveNextFrame)
                {
                    SaveNextFrame = false;
                    OnFrameSave?.Invoke(this, new FrameEventArgs { Frame = frame, OriginalFrame = original });
                }
                ProcessFrame(frame, original);
            }
            catch (Exception e)
            {
                Write2Log?.Invoke("Error while processing frame: {0}", e.Message);
            }
        }

        private static Bitmap Rotate(Bitmap frame, int angle)
        {
            var rotated = new Bitmap(frame.Width, frame.Height);
            using (var graphics = Graphics.FromImage(rotated))
            {
                graphics.TranslateTransform(frame.Width / 2f, frame.Height / 2f);
                graphics.RotateTransform(angle);
                graphics.TranslateTransform(-frame.Width / 2f, -frame.Height / 2f);
                graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
            }
            return rotated;
        }
    }
}
