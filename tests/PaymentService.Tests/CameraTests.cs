using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PaymentService.Tests
{
    [Collection("stand-ins")]
    public class CameraTests
    {
        private readonly StandIns standIns;
        private static readonly Bitmap Empty = new Bitmap(Path.Combine(StandIns.Stubs, "camera", "empty.jpg"));
        private static readonly Bitmap Car = new Bitmap(Path.Combine(StandIns.Stubs, "camera", "car.jpg"));

        public CameraTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        private PlateRecognizer Recognizer(string url = StandIns.CameraUrl) =>
            new PlateRecognizer(url, "user", "secret") { SaveLocation = standIns.Dir, Write2Log = PollingService.Write2Log };

        private static void WaitUntil(System.Func<bool> condition)
        {
            // Tries every 100 ms, at most 150 times (about 15 s), and returns silently on timeout,
            // leaving the failure to the assertions that follow.
            for (int i = 0; i < 150 && !condition(); i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void GoogleVision_ReadsOnlyPlates()
        {
            // Of the two drawn lines AnalyzeImage should keep only XY987: lines are upper-cased
            // with spaces removed, and CARWASH is dropped because the pattern wants at least one
            // digit.
            var frame = new Bitmap(640, 240);
            using (var graphics = Graphics.FromImage(frame))
            using (var font = new Font("DejaVu Sans", 40, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                graphics.Clear(Color.White);
                graphics.DrawString("CAR WASH", font, Brushes.Black, 40, 30);
                graphics.DrawString("XY 987", font, Brushes.Black, 40, 130);
            }
            var vision = new GoogleVision();
            Assert.Equal(new[] { "XY987" }, vision.AnalyzeImage(frame));
            Assert.Empty(vision.AnalyzeImage(Empty));
        }

        [Fact]
        public void Motion_EndsWithThePlatePostedAtThirtyPercent()
        {
            // Start is never called in this test, so this url is never fetched; frames go straight
            // to ProcessFrame.
            var camera = Recognizer("http://127.0.0.1:1/none.jpg");
            camera.MinimumMotionTime = 0;
            // Saved images are named the same under a culture whose time separator is not a colon.
            camera.SaveImages = true;
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.DateTimeFormat.TimeSeparator = ".";
            var previous = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = culture;
            var events = new List<string>();
            camera.OnMotionStart += (s, e) => events.Add("start");
            camera.OnMotionEnd += (s, e) => events.Add("end");
            camera.OnPlateRecognized += (s, e) => events.Add(string.Join(",", e.NumberPlates));
            camera.OnPlateRecognized += PlateFunctions.OnPlateRecognized;
            int before = standIns.Records().Length;
            camera.ProcessFrame(Empty, Empty);
            camera.ProcessFrame(Car, Car);
            Thread.Sleep(10);
            camera.ProcessFrame(Car, Car);
            CultureInfo.CurrentCulture = previous;
            Assert.Equal(new[] { "start", "end", "AB12345" }, events);
            Assert.Single(Directory.GetFiles(standIns.Dir, "*-000-FRAME.jpg"));
            Assert.Single(Directory.GetFiles(standIns.Dir, "*-000 - AB12345.jpg"));
            string record = standIns.WaitFor(before, "LicensePlate=AB12345", "Frame=");
            // The text after the fourth '=' of the record is the posted frame's file name; that
            // image must be 192 by 108.
            using (var posted = new Bitmap(Path.Combine(standIns.Dir, record.Split('=')[4])))
                Assert.Equal(new Size(192, 108), posted.Size);

            // The original frame is read when the processed one shows no plate.
            camera.ProcessFrame(Empty, Car);
            Thread.Sleep(10);
            camera.ProcessFrame(Empty, Car);
            // Two motions have now ended with a plate, one per pass with Car, and only the second
            // needed the original frame, giving 2 and 1.
            Assert.Equal(2ul, camera.SucceededRecognitions);
            Assert.Equal(1ul, camera.SucceededRecognitionsUsingOriginal);
        }

        [Fact]
        public void Frames_AreTurnedAndSavedOncePerRequest()
        {
            var camera = Recognizer();
            camera.CameraUpsideDown = true;
            // The valid area is kept; the unreadable one after it is only logged, so the crop
            // stays 300 by 200.
            camera.SetFocusArea("10,20,300,200");
            camera.SetFocusArea("10,20,wide");
            var saved = new List<FrameEventArgs>();
            // Copies are kept so the assertions do not depend on what the camera does with the
            // bitmaps after the handler returns.
            camera.OnFrameSave += (s, e) => saved.Add(new FrameEventArgs { Frame = new Bitmap(e.Frame), OriginalFrame = new Bitmap(e.OriginalFrame) });
            camera.SaveNextFrame = true;
            camera.Start();
            try
            {
                WaitUntil(() => saved.Count > 0);
                // Waits another second after the first save so that a second one, if SaveNextFrame
                // were not cleared, would show up in saved.
                Thread.Sleep(1000);
            }
            finally
            {
                camera.Stop();
            }
            Assert.Single(saved);
            Bitmap frame = saved[0].Frame, original = saved[0].OriginalFrame;
            Assert.Equal(new Size(300, 200), frame.Size);
            Assert.Equal(Car.Size, original.Size);
            // The frame is turned 180 degrees and then cropped at (10,20), so its pixel (x,y) is
            // original pixel (W-1-(10+x), H-1-(20+y)); for example (0,0) maps to (W-11, H-21).
            foreach (var p in new[] { new Point(0, 0), new Point(150, 100), new Point(299, 199) })
                Assert.Equal(original.GetPixel(original.Width - 11 - p.X, original.Height - 21 - p.Y), frame.GetPixel(p.X, p.Y));
            Assert.Contains("Cannot read focus area: 10,20,wide", StandIns.ReadLog(Common.Shared.CurrentFolder));
        }

        [Fact]
        public async Task PlateCommands_SetLockBusyAndPostFrames()
        {
            var previous = PollingService.Camera;
            // Swaps this camera in as PollingService.Camera; the previous one is put back in
            // finally.
            var camera = PollingService.Camera = Recognizer();
            camera.OnFrameSave += PlateFunctions.OnFrameSave;
            camera.OnPlateRecognized += PlateFunctions.OnPlateRecognized;
            camera.Start();
            try
            {
                WaitUntil(() => camera.LastFrame != null);
                // PlateRequestItem reads this as LockStatus 1, Command BUSY, Param 0, after which
                // both busy and locked are expected.
                standIns.Queue("psLicensePlateRecognitionAdmin.php", "1;BUSY;0");
                await PlateFunctions.ProcessRequest();
                Assert.True(PlateFunctions.IsTerminalBusy);
                Assert.True(PlateFunctions.IsLocked);

                // One element only, so SetRequestData fails and the lock stays set.
                standIns.Queue("psLicensePlateRecognitionAdmin.php", "locked");
                await PlateFunctions.ProcessRequest();
                Assert.True(PlateFunctions.IsLocked);

                int before = standIns.Records().Length;
                // A snapshot while locked must post the plate with both the processed and the
                // original frame.
                standIns.Queue("psLicensePlateRecognitionAdmin.php", "1;SNAPSHOT;1");
                await PlateFunctions.ProcessRequest();
                standIns.WaitFor(before, "LicensePlate=AB12345", "Frame=", "OriginalFrame=");

                // A released lock ends the motion and reads the last frame.
                before = standIns.Records().Length;
                standIns.Queue("psLicensePlateRecognitionAdmin.php", "0;;0");
                await PlateFunctions.ProcessRequest();
                Assert.False(PlateFunctions.IsLocked);
                Assert.DoesNotContain("OriginalFrame", standIns.WaitFor(before, "LicensePlate=AB12345"));

                // A frame with no plate in it is posted with an empty plate.
                camera.SetFocusArea("0,0,40,40");
                before = standIns.Records().Length;
                standIns.Queue("psLicensePlateRecognitionAdmin.php", "1;SNAPSHOT;1");
                // Waited on, not awaited: a snapshot that posts nothing would go on on the
                // camera's thread, which the Stop below then waits for.
                PlateFunctions.ProcessRequest().Wait();
                // The empty plate shows as nothing between LicensePlate= and the space before
                // Frame=.
                standIns.WaitFor(before, "LicensePlate= Frame=", "OriginalFrame=");
            }
            finally
            {
                // Stopped in finally so the stream's thread ends even when an assertion fails.
                camera.Stop();
                PollingService.Camera = previous;
            }
        }
    }
}
