/*
 * Links the camera's plate recognizer to the server. ProcessRequest polls the admin endpoint with
 * the terminal ID, updates the shared lock and busy flags, and calls GetFrame on a SNAPSHOT
 * command. GetFrame tells the camera to save its next frame and waits on FrameSaveTask, which the
 * OnFrameSave handler completes with copies of both bitmaps. The frames are then JPEG-encoded,
 * optionally read for a plate, and posted by PostResponse. OnPlateRecognized posts a plate found
 * by motion detection without waiting for the result, and the recognizer reads IsTerminalBusy to
 * skip plate checks while it is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace PaymentService
{
    public static class PlateFunctions
    {
        public static string platerequest = "/psLicensePlateRecognition.php";
        /// <summary>
        /// Polled by ProcessRequest; both paths are appended to BaseUrl.
        /// </summary>
        public static string plateadminrequest = "/psLicensePlateRecognitionAdmin.php";
        public static bool SendCapturedImage { get; set; }
        public static HttpClient client { get; set; }
        /// <summary>
        /// Set from each poll's command and true only after BUSY; while it is true, GetFrame waits
        /// for no frame and the recognizer skips its plate check at motion end.
        /// </summary>
        public static bool IsTerminalBusy = false;
        public static bool IsLocked { get; set; }
        public static bool LockChanged { get; set; }
        public static string BaseUrl { get; set; }

        /// <summary>
        /// Runs once before this class is first used and takes PaymentRequest's client as it is at
        /// that moment.
        /// </summary>
        static PlateFunctions()
        {
            SendCapturedImage = false;
            client = PaymentRequest.client;
        }
        /// <summary>
        /// A network error or timeout logs and returns before the Analyze and StopMotion steps at
        /// the end. A non-success status skips parsing but still reaches those steps.
        /// </summary>
        public static async Task ProcessRequest()
        {
            string url = $"{BaseUrl}{plateadminrequest}";
            var values = new Dictionary<string, string>
            {
                { "terminal_id", PaymentRequest.TerminalID.ToString() }
            };
            var content = new FormUrlEncodedContent(values);
            HttpResponseMessage response;
            try
            {
                response = await client.PostAsync(url, content);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                PollingService.Write2Log($"Failed to get response from server. Message: {e.Message}");
                return;
            }
            if (response != null && response.IsSuccessStatusCode)
            {
                string res = await response.Content.ReadAsStringAsync();
                PlateRequestItem req = new PlateRequestItem(PaymentRequest.TerminalID.Value);
                var (success, msg) = req.SetRequestData(res);
                if (success)
                {
                    var was = IsLocked;
                    IsLocked = req.LockStatus == 1;
                    // For example, if the terminal was locked and LockStatus is now 0, IsLocked
                    // becomes false and LockChanged true, which triggers StopMotion below.
                    LockChanged = (was != IsLocked);
                }
                if (req.Command == "SNAPSHOT")
                {
                    // Cleared first because GetFrame waits for a frame only when the terminal is
                    // not busy.
                    IsTerminalBusy = false;
                    await GetFrame(req.Param == 1);
                }
                else if (req.Command == "BUSY")
                {
                    IsTerminalBusy = true;
                }
                else
                {
                    IsTerminalBusy = false;
                }
            }
            PollingService.Camera.Analyze = true;
            // On unlock, StopMotion ends the motion with the last frame and no original, and the
            // plate check then runs unless the terminal is busy.
            if (!IsLocked && LockChanged) PollingService.Camera.StopMotion();
        }

        /// <summary>
        /// Sends a fresh RequestID GUID, the terminal ID and the plate, plus each image stream that
        /// is not null and not empty. EnsureSuccessStatusCode throws on a non-success status;
        /// GetFrame catches that exception and OnPlateRecognized logs it.
        /// </summary>
        private static async Task PostResponse(string Plate, Stream Frame = null, Stream OriginalFrame = null)
        {
            PollingService.Write2Log("Posting Reponse started.");
            string url = $"{BaseUrl}{platerequest}";
            using (var form = new MultipartFormDataContent())
            {
                form.Add(new StringContent(Guid.NewGuid().ToString()), "RequestID");
                form.Add(new StringContent(PaymentRequest.TerminalID.ToString()), "terminal_id");
                form.Add(new StringContent(Plate), "LicensePlate");
                if (Frame != null && Frame.Length > 0)
                    form.Add(CreateFileContent(Frame, "Frame", "image/jpeg"));
                if (OriginalFrame != null && OriginalFrame.Length > 0)
                    form.Add(CreateFileContent(OriginalFrame, "OriginalFrame", "image/jpeg"));
                HttpResponseMessage response = await client.PostAsync(url, form);
                response.EnsureSuccessStatusCode();
            }
            PollingService.Write2Log("Posting Reponse completed.");
        }

        /// <summary>
        /// Rewinds because Bitmap.Save leaves the position at the end, and from there no bytes
        /// would be sent. Each part gets a random GUID file name ending in .jpg.
        /// </summary>
        private static StreamContent CreateFileContent(Stream stream, string fileName, string contentType)
        {
            stream.Seek(0, SeekOrigin.Begin);
            var fileContent = new StreamContent(stream);
            fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"" + fileName + "\"",
                FileName = "\"" + Guid.NewGuid().ToString() + ".jpg\""
            };
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            return fileContent;
        }

        public static TaskCompletionSource<FrameSaveData> FrameSaveTask { get; set; }

        /// <summary>
        /// The task is replaced before SaveNextFrame is set, so the frame event completes this
        /// request's task. The await has no timeout. When the terminal is busy the flag is still
        /// set, but nothing waits for the frame.
        /// </summary>
        public static async Task GetFrame(bool analyze)
        {
            PollingService.Write2Log("Requesting Frame started.");
            FrameSaveTask = new TaskCompletionSource<FrameSaveData>();
            PollingService.Camera.SaveNextFrame = true;
            PollingService.Write2Log("Waiting for Frame.");
            if (!IsTerminalBusy)
            {
                try
                {
                    FrameSaveData FrameData = await FrameSaveTask.Task;
                    PollingService.Write2Log("Frame Received.");
                    string plate = "";
                    if (analyze)
                    {
                        // Takes the first plate found, or an empty string when there is none.
                        plate = PollingService.Camera.GoogleVision.AnalyzeImage(FrameData.Frame).FirstOrDefault() ?? "";
                    }
                    using (MemoryStream s = new MemoryStream())
                    {
                        FrameData.Frame.Save(s, ImageFormat.Jpeg);
                        using (MemoryStream origin = new MemoryStream())
                        {
                            FrameData.OriginalFrame.Save(origin, ImageFormat.Jpeg);
                            PollingService.Write2Log("Sending to Postresponse.");
                            // Posted inside both using blocks so the streams stay open for the
                            // upload.
                            await PostResponse(plate, s, origin);
                        }
                    }
                    FrameData.Frame.Dispose();
                    FrameData.OriginalFrame.Dispose();
                }
                catch (Exception e)
                {
                    // Also logs PostResponse failures and any exception that OnFrameSave set on
                    // the task.
                    PollingService.Write2Log("Exception during frame retrival: {0} {1}", e.Message, e.StackTrace);
                }
            }
        }

        public static void OnMotionStart(object sender, MotionEventArgs args)
        {
        }

        public static void OnMotionEnd(object sender, MotionEventArgs args)
        {
        }

        /// <summary>
        /// Scales the frame to 30% per side before JPEG encoding; for example, 1920×1080 becomes
        /// 576×324.
        /// </summary>
        public static void OnPlateRecognized(object sender, MotionEventArgs args)
        {
            string plate = args.NumberPlates.FirstOrDefault();
            PollingService.Write2Log("Plate recognized. Posting Reponse. Plate = " + plate);
            // Stays empty when there is no frame, and PostResponse then omits the Frame part.
            MemoryStream stream = new MemoryStream();

            if (args.Frame != null)
                using (Bitmap small = args.Frame.Resize((int)Math.Round(args.Frame.Width * 0.3), (int)Math.Round(args.Frame.Height * 0.3)))
                    small.Save(stream, ImageFormat.Jpeg);
            // The task is not awaited; a failed post is logged when it ends.
            PostResponse(plate, stream).ContinueWith(t => PollingService.Write2Log("Posting plate {0} failed: {1}", plate, t.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Copies both bitmaps, which GetFrame disposes after posting. A failure while copying
        /// reaches the waiting GetFrame through SetException.
        /// </summary>
        public static void OnFrameSave(object sender, FrameEventArgs args)
        {
            PollingService.Write2Log("OnFrameSave Event triggered.");
            try
            {
                FrameSaveData data = new FrameSaveData() 
                { 
                    OriginalFrame = new Bitmap(args.OriginalFrame), 
                    Frame = new Bitmap(args.Frame) 
                };
                FrameSaveTask.SetResult(data);
            }
            catch(Exception e)
            {
                FrameSaveTask.SetException(e);
            }
        }
    }
}
