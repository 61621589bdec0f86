// Stand-in for AForge.Video, which no registry here serves: only the members PaymentService
// calls. JPEGStream fetches the camera's JPEG over HTTP again and again until stopped.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace AForge.Video
{
    public class NewFrameEventArgs : EventArgs
    {
        public Bitmap Frame { get; }

        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }
    }

    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class JPEGStream
    {
        private readonly string source;
        private Thread thread;
        private volatile bool stopping;

        public string Login { get; set; }

        public string Password { get; set; }

        public bool ForceBasicAuthentication { get; set; }

        /// <summary>
        /// Raised with each frame; the frame is disposed when the handlers return.
        /// </summary>
        public event NewFrameEventHandler NewFrame;

        public JPEGStream(string source)
        {
            this.source = source;
        }

        public void Start()
        {
            stopping = false;
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            stopping = true;
            thread?.Join();
        }

        private void Run()
        {
            var handler = new HttpClientHandler { Credentials = new NetworkCredential(Login, Password) };
            using (var client = new HttpClient(handler))
            {
                if (ForceBasicAuthentication)
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Login}:{Password}")));
                while (!stopping)
                {
                    try
                    {
                        byte[] bytes = client.GetByteArrayAsync(source).Result;
                        using (var stream = new MemoryStream(bytes))
                        using (var frame = new Bitmap(stream))
                            NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                        // This stub always waits 100 ms between fetches; AForge's JPEGStream sets
                        // that pause through its FrameInterval property, which defaults to 0.
                        Thread.Sleep(100);
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }
        }
    }
}
