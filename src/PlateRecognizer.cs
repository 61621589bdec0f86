using Google.Cloud.Vision.V1;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Image = Google.Cloud.Vision.V1.Image;
using AForge.Imaging.Filters;
using System.Diagnostics.Eventing.Reader;
using AForge.Vision.Motion;
using AForge.Video;

namespace PaymentService
{
    /// <summary>
    /// Detects motion in the camera feed and runs plate recognition once a motion period has ended.
    /// </summary>
    class PlateRecognizer : VideoFeedAnalyzer
    {
        //MotionDetector
        protected MotionDetector detector { get; set; }


        /// <summary>
        /// Motion threshold in units of 1/10000 of the changed frame area. The default of 300 means
        /// 3%.
        /// </summary>
        public int Tolerance { get; set; }

        private bool InMotion { get; set; }
        private DateTime MotionStarted { get; set; }
        /// <summary>
        /// Minimum motion duration in seconds before a drop below Tolerance counts as the end of
        /// the motion.
        /// </summary>
        public int MinimumMotionTime { get; set; }

        /// <summary>
        /// An event that occurs when motion first detected
        /// </summary>
        public MotionEvent OnMotionStart { get; set; }

        /// <summary>
        /// An event that occurs after a period of being in a motion, and then tolerance falls bellow the threshold again
        /// </summary>
        public MotionEvent OnMotionEnd { get; set; }

        /// <summary>
        /// An event that occurs when license plates are read from a frame, passing the frame and the plates
        /// </summary>
        public MotionEvent OnPlateRecognized { get; set; }

        private DateTime Timestamp { get; set; }

        MotionAreaHighlighting AreaMotionProcessing { get; set;  }

        /// <summary>
        /// Tests how many times the plate recognizer was called with an image
        /// </summary>
        public ulong AttemptedRecognitions { get; set; }

        /// <summary>
        /// Tests how succesfull the plate recognizer was at reading plated in the frame
        /// </summary>
        public ulong SucceededRecognitions { get; set; }

        /// <summary>
        /// Testst how many times the succeeded recognition used the original frame instead
        /// </summary>
        public ulong SucceededRecognitionsUsingOriginal { get; set; }


        /// <summary>
        /// Tests how many times the plate recognizer failed to read any plates
        /// </summary>
        public ulong FailedRecognitions { get; set; }

        public PlateRecognizer(string url, string username, string password, bool forcebasic = false) : base(url, username, password, forcebasic)
        {
            AreaMotionProcessing = new MotionAreaHighlighting();
            detector = new MotionDetector(new TwoFramesDifferenceDetector(), AreaMotionProcessing);
            Tolerance = 300;
            MinimumMotionTime = 5;
            // SucceededRecognitionsUsingOriginal is not reset here and starts at the ulong default
            // of 0.
            FailedRecognitions = SucceededRecognitions = AttemptedRecognitions = 0;
        }

        public override void Start()
        {
            base.Start();
            Timestamp = DateTime.Now;
        }

        public override void ProcessFrame(Bitmap frame, Bitmap originalFrame)
        {
            // Time since the previous frame. It is used only to show fps on the console.
            TimeSpan TimePassed = new TimeSpan(DateTime.Now.Ticks - Timestamp.Ticks);
            TimeSpan? MotionDuration = null;
            if (InMotion)
                MotionDuration = new TimeSpan(DateTime.Now.Ticks - MotionStarted.Ticks);
            // The detector's change level is a fraction. It is scaled to 1/10000 units: 0.0312
            // becomes 312.
            int change = (int)Math.Round((detector.ProcessFrame(frame)) * 10000f, 0);
            if (ShowChange)
            {
                int top = Console.CursorTop;
                Console.SetCursorPosition(0, top);
                Console.Write("Tolerance is {0} and change is {1}, fps = {2}, angle = {3}                                     ", Tolerance, change, (1.0 / TimePassed.TotalSeconds), Angle);

                Console.SetCursorPosition(0, top);
            }
            // Motion shorter than MinimumMotionTime never ends here, even when the change drops.
            // It stays InMotion until the change rises and falls again after that time, or until
            // StopMotion is called.
            if (change >= Tolerance && !InMotion)
                onMotionStart(frame);
            else if ((change < Tolerance && InMotion && MotionDuration?.TotalSeconds > MinimumMotionTime))
                onMotionEnd(frame, originalFrame);
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// Forces the end of a motion from outside, using the last frame and no original frame.
        /// Recognition then works on that single image.
        /// </summary>
        public void StopMotion()
        {
            onMotionEnd(LastFrame, null);
        }

        public void Reset()
        {
            InMotion = false;
            detector.Reset();
        }

        private void onMotionStart(Bitmap frame)
        {
            InMotion = true;
            MotionStarted = DateTime.Now;

            Console.WriteLine();
            Console.WriteLine("Motion detected");
            OnMotionStart?.Invoke(this, new MotionEventArgs(frame));

        }

        private void onMotionEnd(Bitmap frame, Bitmap orgframe)
        {
            InMotion = false;

            Console.WriteLine();
            Console.WriteLine("Motion ended");
            OnMotionEnd?.Invoke(this, new MotionEventArgs(frame));
            // Recognition is skipped while the server reports the terminal as busy.
            if (!PlateFunctions.IsTerminalBusy)
            {
                CheckForLicenseplate(frame, orgframe);
            }
        }

        /// <summary>
        /// Reads plates from the processed image first and falls back to the original only when
        /// nothing was found. It updates the counters and raises OnPlateRecognized on success.
        /// </summary>
        public IEnumerable<string> CheckForLicenseplate(Bitmap image, Bitmap orgimage)
        {
            AttemptedRecognitions++;
            List<string> plates = new List<string>();
            // The file name keeps {0:D3}{1} as placeholders, quoted so that the culture's time
            // separator does not replace the colon, and fills them in later with string.Format.
            // For example, 20240101-120000-000-FRAME.jpg.
            string filename = Path.Combine(SaveLocation, string.Format("{0}.jpg", DateTime.Now.ToString("yyyyMMdd-HHmmss-'{0:D3}{1}'")));
            int key = 0;
            if (SaveImages)
            {
                image.Save(string.Format(filename, key, "-FRAME"), System.Drawing.Imaging.ImageFormat.Jpeg);
                orgimage?.Save(string.Format(filename, key, "-ORGFRAME"), System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            bool WasOriginal = false;
            if (Analyze)
            {
                if (plates.Count == 0)
                {
                    plates.AddRange(GoogleVision.AnalyzeImage(image));
                }
                if (plates.Count == 0 && orgimage != null)
                {
                    WasOriginal = true;
                    plates.AddRange(GoogleVision.AnalyzeImage(orgimage));
                }
            }
            // Joins the plates with "-", for example "AB12-CD34". A repeated plate equal to the
            // last one gets no dash after it.
            StringBuilder sb = new StringBuilder();
            // Writes all found plates to the console
            foreach (var plate in plates)
            {
                Console.WriteLine(plate);
                sb.Append(plate);
                if (plates.Last() != plate)
                    sb.Append("-");
            }
            if (SaveImages && plates.Count > 0)
            {
                if (WasOriginal)
                {
                    orgimage.Save(string.Format(filename, key, " - " + sb.ToString()), System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                else
                {
                    image.Save(string.Format(filename, key, " - " + sb.ToString()), System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            if (plates.Count > 0)
            {
                OnPlateRecognized?.Invoke(this, new MotionEventArgs(WasOriginal ? orgimage : image) { NumberPlates = plates });
                SucceededRecognitions++;
                if (WasOriginal)
                    SucceededRecognitionsUsingOriginal++;
            }
            else
            {
                FailedRecognitions++;
            }
            return plates;
        }

    }
}
