using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xunit;

// The service keeps static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaymentService.Tests
{
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }

    /// <summary>
    /// Starts the server and camera stand-ins and builds the one PollingService of the test run
    /// from a test config (the log file can be opened only once per process).
    /// </summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Ports 5180 and 5181 must match the arguments passed to the python scripts.
        /// </summary>
        public const string Server = "http://127.0.0.1:5180";
        public const string CameraUrl = "http://127.0.0.1:5181/snapshot.jpg";
        public static readonly string Stubs = FindStubs();
        /// <summary>
        /// This unique temp folder goes to the server as its --dir, and tests put scratch folders
        /// under it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "PaymentServiceTests-" + Guid.NewGuid());
        private readonly Process server, camera;
        private static readonly HttpClient client = new HttpClient();
        internal readonly PollingService Service;

        public StandIns()
        {
            server = Python("server/server.py", $"--port 5180 --dir \"{Dir}\"");
            camera = Python("camera/camera.py", $"--port 5181 \"{Path.Combine(Stubs, "camera", "car.jpg")}\"");
            for (int i = 0; i < 100 && !Answers(Server + "/records") | !Answers(CameraUrl); i++)
                Thread.Sleep(100);
            // The real config must exist, since ReadAllText throws otherwise. The finally block
            // restores it even if the constructor throws.
            string config = Path.Combine(Common.Shared.CurrentFolder, "PaymentService.config.json");
            string original = File.ReadAllText(config);
            File.WriteAllText(config, @"{ ""PaymentService"": { ""TerminalID"": 7, ""BaseUrl"": """ + Server + @""", ""EnableCamera"": true,
                ""CameraSettings"": { ""URL"": """ + CameraUrl + @""", ""CameraUpsideDown"": true, ""MinimumMotionTime"": 0, ""Angle"": 90, ""SaveImages"": true, ""FocusArea"": ""0,0,320,200"" } } }");
            try { Service = new PollingService(); }
            finally { File.WriteAllText(config, original); }
        }

        /// <summary>
        /// Walks up from the output folder and returns the nearest ancestor that holds a "stubs"
        /// folder.
        /// </summary>
        private static string FindStubs()
        {
            string dir = Common.Shared.CurrentFolder;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs");
        }

        private static Process Python(string script, string args) =>
            Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs, script)}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true });

        private static bool Answers(string url)
        {
            // With .Result, a refused connection arrives as an AggregateException and counts as
            // not answering.
            try { return client.GetAsync(url).Result.IsSuccessStatusCode; }
            catch (AggregateException) { return false; }
        }

        /// <summary>
        /// Posts the raw line to the server's queue for that endpoint, ready for the next poll. It
        /// throws on a non-success status.
        /// </summary>
        public void Queue(string endpoint, string line) =>
            client.PostAsync($"{Server}/queue/{endpoint}", new StringContent(line)).Result.EnsureSuccessStatusCode();

        /// <summary>
        /// Stops or resumes the server stand-in, so that it answers nothing meanwhile.
        /// </summary>
        public void PauseServer(bool pause) =>
            Process.Start("kill", $"-{(pause ? "STOP" : "CONT")} {server.Id}").WaitForExit();

        /// <summary>
        /// Each non-empty line of /records is one request that the server received.
        /// </summary>
        public string[] Records() =>
            client.GetStringAsync(Server + "/records").Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Waits up to 15 s for a record after the first <paramref name="skip"/> that holds every fragment.
        /// </summary>
        public string WaitFor(int skip, params string[] fragments)
        {
            // Gives up after 150 tries 100 ms apart and throws a TimeoutException that names the
            // fragments.
            for (int i = 0; i < 150; i++, Thread.Sleep(100))
            {
                string line = Records().Skip(skip).FirstOrDefault(l => fragments.All(l.Contains));
                if (line != null)
                    return line;
            }
            throw new TimeoutException("No record with " + string.Join(", ", fragments));
        }

        public static string ReadLog(string folder)
        {
            // FileShare.ReadWrite lets the file be read while the service still holds it open for
            // writing.
            using (var stream = new FileStream(Path.Combine(folder, "Logs", "PaymentService.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        public void Dispose()
        {
            // Kills both python processes.
            server.Kill();
            camera.Kill();
        }
    }
}
