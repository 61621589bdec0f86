/*
 * Checks the PollingService that the fixture builds: its static settings, its start, poll, ping
 * and stop cycle, and its log. A further test runs a config-less copy of the service as its own
 * mono process. All checks go through the log file or the server's records.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PaymentService.Tests
{
    [Collection("stand-ins")]
    public class ServiceTests
    {
        private readonly StandIns standIns;

        public ServiceTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void Constructor_ReadsTheConfig()
        {
            // These values come from the test config that StandIns writes just before it
            // constructs the service.
            Assert.Equal(7, PaymentRequest.TerminalID);
            Assert.Equal(StandIns.Server, PlateFunctions.BaseUrl);
            var camera = PollingService.Camera;
            Assert.True(camera.CameraUpsideDown);
            Assert.Equal(0, camera.MinimumMotionTime);
            Assert.Equal(90, camera.Angle);
            Assert.True(camera.SaveImages);
            Assert.True(Directory.Exists(camera.SaveLocation));
        }

        [Fact]
        public void MissingConfig_RunsPaymentsOnly()
        {
            // Only the assemblies and the exe are copied, so this copy starts with no
            // PaymentService.config.json next to it.
            string folder = Path.Combine(standIns.Dir, "noconfig");
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Common.Shared.CurrentFolder))
                if (file.EndsWith(".dll") || file.EndsWith("PaymentService.exe"))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var exe = Process.Start(new ProcessStartInfo("mono", Path.Combine(folder, "PaymentService.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
            string log = "";
            // Polls for up to 15 s (150 × 100 ms), reading the log only once the file exists. The
            // process is killed afterwards whether or not the line appeared.
            for (int i = 0; i < 150 && !log.Contains("Service started."); i++, Thread.Sleep(100))
                if (File.Exists(Path.Combine(folder, "Logs", "PaymentService.log")))
                    log = StandIns.ReadLog(folder);
            exe.Kill();
            Assert.Contains("Configuration file not found!", log);
            Assert.Contains("Payment Service started.", log);
            Assert.Contains("Service started.", log);
            Assert.DoesNotContain("Plate recognition started.", log);
        }

        [Fact]
        public void StartedService_PollsPingsAndStops()
        {
            // Starts the service that the fixture shares, so the finally block must stop it before
            // later tests run.
            standIns.Service.ManualStart();
            try
            {
                standIns.Queue("bankrequest.php", "PURCHASE;301;700;");
                // A skip of 0 searches every record, so an answer posted by an earlier test with
                // the same fragments would also match.
                standIns.WaitFor(0, "TransactionID=301 Status=1");
                // Calls the ping handler directly with null sender and args rather than waiting
                // for the timer.
                standIns.Service.OnPingTimerAsync(null, null);
                standIns.WaitFor(0, "bankpingrequest.php type=PING terminal_id=7 status=1");
                // A ping that the server does not answer in time is logged, and the service goes on.
                standIns.PauseServer(true);
                standIns.Service.OnPingTimerAsync(null, null);
                // Cancels every pending request on the shared HttpClient, so the ping to the
                // paused server fails now instead of waiting for a timeout.
                PaymentRequest.client.CancelPendingRequests();
                standIns.PauseServer(false);
                // Lets the running tick end, so the stop finds the main timer idle.
                Thread.Sleep(500);
            }
            finally
            {
                standIns.Service.Stop();
            }
            // The maintenance handler runs after the stop and is expected to log that no terminal
            // is connected.
            standIns.Service.OnMaintenanceTimer(null, null);
            string log = StandIns.ReadLog(Common.Shared.CurrentFolder);
            Assert.Contains("Failed to get ping response from server.", log);
            Assert.Contains("Service stopped.", log);
            Assert.Contains("No terminal connected, cannot process payments.", log);
        }
    }
}
