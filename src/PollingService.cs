/*
 * Hosts the terminal as a Windows service. The constructor opens the append-only log, reads the
 * optional JSON config for base URL, terminal ID, payment switch and camera settings, and builds
 * the plate-recognizer camera when it is enabled. OnStart creates the payment processor, wires the
 * camera's events to PlateFunctions and starts three timers. These are a 2-second poll that runs
 * the payment, admin and plate requests in turn, a ping that reports the processor's status, and a
 * 60-second maintenance check. Write2Log is the shared logger for the whole program and needs the
 * constructor to have opened the log file first.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Extensions.Configuration;

namespace PaymentService
{
    public class PollingService : ServiceBase
    {
        //URL base to the terminal webiste
        static string baseurl = "https://terminal.carwash.example";
        //URl ment for payment requests
        static string request = "/bankrequest.php";
        //URL ment for pinging data and status to the website
        static string pingrequest = "/bankpingrequest.php";
        /// <summary>
        /// Admin endpoint, polled after the payment request on each main tick.
        /// </summary>
        static string adminrequest = "/bankadminrequest.php";

        /// <summary>
        /// Serializes log writes from timer threads, camera callbacks and async continuations.
        /// </summary>
        static object LogLock = new object();

        //Logfile stuff
        private static string LogFileName { get; set; }
        /// <summary>
        /// Opened by the constructor; Write2Log needs it, so nothing may log before then.
        /// </summary>
        private static StreamWriter Log { get; set; }

        /// <summary>
        /// Ticks of the last hourly event
        /// </summary>
        private static long LastHourlyTimestamp { get; set; }

        /// <summary>
        /// Ticks of the last Daily event
        /// </summary>
        private static long LastDailyTimestamp { get; set; }

        /// <summary>
        /// Timer that runs every X milliseconds to process payment requests
        /// </summary>
        private System.Timers.Timer mainTimer;

        /// <summary>
        /// timer that triggers maintenance every hour
        /// </summary>
        private System.Timers.Timer maintenanceTimer;

        /// <summary>
        /// Timer that runs every X milliseconds to ping server
        /// </summary>
        private System.Timers.Timer pingTimer;

        /// <summary>
        /// Object that contains all the functionality for processing payments
        /// </summary>
        private PaymentProcessing Processing;

        /// <summary>
        /// Object that contains all functionality for reading a camera and doing motion detection stuff
        /// </summary>
        internal static PlateRecognizer Camera { get; set; }

        /// <summary>
        /// Bool that says if service is supposed to connect to a camera
        /// </summary>
        private static bool EnableCamera { get; set; }

        /// <summary>
        /// Defaults to true in the constructor; only the config can turn it off.
        /// </summary>
        private static bool EnablePaymentService { get; set; }


        /// <summary>
        /// Stays null when the config file is missing.
        /// </summary>
        public static IConfiguration Configuration { get; set; }



        /// <summary>
        /// Sets everything up before OnStart: the log file comes first so later steps can log, then
        /// the timers, then the config. A missing config keeps the coded defaults: the base URL,
        /// the terminal ID set before construction, payments on and the camera off.
        /// </summary>
        public PollingService()
        {
            PlateFunctions.BaseUrl = baseurl;
            // For example, an assembly named PaymentService.exe gives PaymentService.config.json,
            // which is looked up in Common.Shared.CurrentFolder.
            string configfile = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location) + ".config.json";
            configfile = Path.Combine(Common.Shared.CurrentFolder, configfile);
            string logfolder = Path.Combine(Common.Shared.CurrentFolder, "Logs");
            if (!Directory.Exists(logfolder))
                Directory.CreateDirectory(logfolder);
            LogFileName = Path.Combine(logfolder, "PaymentService.log");
            // Append creates the file when it is missing and keeps old entries; FileShare.Read
            // lets other processes read the log while it is open.
            FileStream fs = new FileStream(LogFileName, FileMode.Append, FileAccess.Write, FileShare.Read);
            Log = new StreamWriter(fs);
            InitializeComponent();
            mainTimer = new System.Timers.Timer();
            maintenanceTimer = new System.Timers.Timer();
            pingTimer = new System.Timers.Timer();
            // Both marks start at construction, so the first hourly report comes an hour later and
            // the first daily one a day later.
            LastHourlyTimestamp = DateTime.Now.Ticks;
            LastDailyTimestamp = DateTime.Now.Ticks;
            EnablePaymentService = true;
            Write2Log($"Looking for configuration file: {configfile}");
            if (File.Exists(configfile))
            {
                Write2Log("Config file exists.");
                var builder = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
                  .SetBasePath(Common.Shared.CurrentFolder)
                  .AddJsonFile(configfile);
                Configuration = builder.Build();

                IConfigurationSection PaymentSection = Configuration.GetSection("PaymentService");
                // The server's base URL; when absent the coded default stays.
                if (!string.IsNullOrWhiteSpace(PaymentSection["BaseUrl"]))
                    PlateFunctions.BaseUrl = baseurl = PaymentSection["BaseUrl"];
                // A missing or non-numeric TerminalID keeps the value set before construction.
                if (int.TryParse(PaymentSection["TerminalID"], out int id))
                    PaymentRequest.TerminalID = id;
                if (bool.TryParse(PaymentSection["EnablePaymentService"], out bool paymentservice))
                    EnablePaymentService = paymentservice;
                Write2Log("Enable payment service.");
                // The camera is built only when EnableCamera parses as true; any other value
                // leaves Camera null and EnableCamera false.
                if (bool.TryParse(PaymentSection["EnableCamera"], out bool Enable))
                {
                    if (Enable)
                    {
                        Write2Log("Enable camera");
                        EnableCamera = true;
                        string snapshotfolder = Path.Combine(Common.Shared.CurrentFolder, "Snapshots");
                        if (!Directory.Exists(snapshotfolder))
                            Directory.CreateDirectory(snapshotfolder);
                        IConfigurationSection CameraSettings = PaymentSection.GetSection("CameraSettings");
                        Write2Log("Hit 1");
                        try
                        {
                            // If the constructor throws, Camera stays null and the settings
                            // below are skipped.
                            Camera = new PlateRecognizer(CameraSettings["URL"], CameraSettings["Username"], CameraSettings["Password"])
                            {
                                Write2Log = Write2Log,
                                SaveLocation = snapshotfolder
                            };
                        }
                        catch (Exception E)
                        {
                            Write2Log(E.Message);
                            // After a failure Camera stays null while EnableCamera is true, so
                            // OnStart skips the camera and each main tick logs that it died.
                            return;
                        }
                        Write2Log("Hit 2");
                        // Each setting is applied only when it is present and parses; otherwise
                        // the recognizer's own default stays, such as a MinimumMotionTime of 5.
                        if (bool.TryParse(CameraSettings["CameraUpsideDown"], out bool upsidedown))
                            Camera.CameraUpsideDown = upsidedown;
                        if (int.TryParse(CameraSettings["MinimumMotionTime"], out int minmotion))
                            Camera.MinimumMotionTime = minmotion;
                        if (int.TryParse(CameraSettings["Angle"], out int angle))
                            Camera.Angle = angle;
                        if (bool.TryParse(CameraSettings["SaveImages"], out bool saveimages))
                            Camera.SaveImages = saveimages;
                        string focusarea = CameraSettings["FocusArea"];
                        Write2Log("Hit 3");
                        if (!string.IsNullOrWhiteSpace(focusarea))
                            Camera.SetFocusArea(focusarea);
                        Write2Log("All settings registerred.");
                    }
                }
            }
            else
            {
                Write2Log("Configuration file not found!");
            }
        }

        /// <summary>
        /// Lets the console entry point run the protected OnStart with no arguments.
        /// </summary>
        public void ManualStart()
        {
            OnStart(new string[0]);
        }

        /// <summary>
        /// Logs an Information entry; pars fill the message's format placeholders.
        /// </summary>
        public static void Write2Log(string message, params object[] pars)
        {
            Write2Log(message, EventLogEntryType.Information, pars);
        }

        /// <summary>
        /// The message always goes through string.Format, so literal braces in it must be doubled
        /// even when there are no pars. Each entry is one line of local time, entry type and text,
        /// flushed at once so readers see it immediately.
        /// </summary>
        public static void Write2Log(string message, EventLogEntryType type = EventLogEntryType.Information, params object[] pars)
        {
            string datastring = "";
            lock (LogLock)
            {
                datastring = string.Format(message, pars);
                Log.WriteLine("{0} - {1} - {2}", DateTime.Now, type, datastring);
                Log.Flush();
            }
            Debug.WriteLine(datastring);
        }

        /// <summary>
        /// If the payment processor fails to construct, the service stops and returns before the
        /// camera and timers start. Camera handlers are attached before Camera.Start so they are in
        /// place from its first frame.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Write2Log("Service starting...");
            if (EnablePaymentService)
            {
                try
                {
                    Write2Log("Payment Service starting...");
                    Processing = new PaymentProcessing("");
                    Write2Log("Payment Service started.");
                }
                catch (Exception e)
                {
                    Write2Log("Error while starting payment processor with message: {0}",e.Message);
                    Write2Log("Call stack: {0}", e.StackTrace);
                    Stop();
                    return;
                }
            }
            if (Camera != null)
            {
                Camera.OnFrameSave += PlateFunctions.OnFrameSave;
                Camera.OnMotionStart += PlateFunctions.OnMotionStart;
                Camera.OnMotionEnd += PlateFunctions.OnMotionEnd;
                Camera.OnPlateRecognized += PlateFunctions.OnPlateRecognized;
                Camera.Start();
                Write2Log("Plate recognition started.");
            }

            // 500,000,000 ms is about 5.8 days, so the first ping comes that long after start.
            pingTimer.Interval = 500_000_000;
            pingTimer.Elapsed += OnPingTimerAsync;
            pingTimer.Start();
            // Fires every 2 s. OnTimerAsync stops and restarts this timer itself, so ticks do not
            // overlap.
            mainTimer.Interval = 2000;
            mainTimer.Elapsed += OnTimerAsync;
            mainTimer.Start();
            // Checks every 60 s; PerformHourly and PerformDaily decide what actually runs.
            maintenanceTimer.Interval = 60_000;
            maintenanceTimer.Elapsed += OnMaintenanceTimer;
            maintenanceTimer.Start();
            Write2Log("Service started.");
            Write2Log("Got terminal ID: {0}", PaymentRequest.TerminalID);
        }

        /// <summary>
        /// Because of the empty catch, a failing step skips the steps after it, and "Service
        /// stopped." is still logged.
        /// </summary>
        protected override void OnStop()
        {
            Write2Log("Service stopping.");
            try
            {
                mainTimer.Stop();
                maintenanceTimer.Stop();
                pingTimer.Stop();
                if (EnablePaymentService)
                    Processing.Stop();
                if (Camera != null)
                    Camera.Stop();
            }
            catch
            {
            }
            Write2Log("Service stopped.");
        }

        /// <summary>
        /// Returns true at most once per hour and moves the mark to now. It is checked on each 60 s
        /// tick, so it fires about 60 to 61 minutes after the last time.
        /// </summary>
        private bool PerformHourly()
        {
            TimeSpan TimePassed = new TimeSpan(DateTime.Now.Ticks - LastHourlyTimestamp);
            if (TimePassed.TotalHours >= 1)
            {
                LastHourlyTimestamp = DateTime.Now.Ticks;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same scheme with a 24-hour gap.
        /// </summary>
        private bool PerformDaily()
        {
            TimeSpan TimePassed = new TimeSpan(DateTime.Now.Ticks - LastDailyTimestamp);
            if (TimePassed.TotalHours >= 24)
            {
                LastDailyTimestamp = DateTime.Now.Ticks;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Logs a warning each minute while the processor cannot accept transactions, then the
        /// hourly recognition counters when a camera exists.
        /// </summary>
        public void OnMaintenanceTimer(object sender, ElapsedEventArgs args)
        {
            if (Processing != null && !Processing.CanAcceptTransactions)
            {
                Write2Log("No terminal connected, cannot process payments.");
            }
            if (PerformHourly())
            {
                Write2Log("Performing hourly maintenance.");
                if(Camera != null)
                    Write2Log("Attempted recognitions = {0}, Succeeded recognitions = {1}, Succeeded using original image = {2}",Camera.AttemptedRecognitions,Camera.SucceededRecognitions, Camera.SucceededRecognitionsUsingOriginal);
            }
            if (PerformDaily())
            {
                Write2Log("Performing daily maintenance.");
            }
        }

        /// <summary>
        /// Reports to the server whether the payment processor can accept transactions. A failed
        /// or timed-out request is logged.
        /// </summary>
        public async void OnPingTimerAsync(object sender, ElapsedEventArgs args)
        {
            string url = $"{baseurl}{pingrequest}";
            var values = new Dictionary<string, string>
            {
                { "type", "PING" },
                { "terminal_id", PaymentRequest.TerminalID.ToString() },
                { "status", Processing != null && Processing.CanAcceptTransactions ? "1" : "0" }
            };
            var content = new FormUrlEncodedContent(values);
            HttpResponseMessage response;
            try
            {
                response = await PaymentRequest.client.PostAsync(url, content);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                Write2Log("Failed to get ping response from server. Message: {0}", e.Message);
                return;
            }
            response.Dispose();

        }

        /// <summary>
        /// Stops its own timer first so a slow round of requests cannot overlap the next tick. The
        /// restart at the end runs only if every await before it returns normally. Each tick runs
        /// the payment request, then the admin request, then the plate poll.
        /// </summary>
        public async void OnTimerAsync(object sender, ElapsedEventArgs args)
        {
            (sender as System.Timers.Timer).Stop();
            string url = $"{baseurl}{request}";
            if (EnablePaymentService)
            {
                await PaymentRequest.ProcessRequest(Processing, url);
                url = $"{baseurl}{adminrequest}";
                await PaymentRequest.ProcessRequest(Processing, url);
            }
            if (Camera != null)
                await PlateFunctions.ProcessRequest();
            else if (EnableCamera)
                Write2Log("Camera died, cannot process requests.");
            (sender as System.Timers.Timer).Start();
        }


        #region Component Designer

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the service name the process reports, which differs from the ServiceName the
        /// installer registers.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // PollingService
            // 
            this.ServiceName = "PaymentService";
        }

        #endregion
    }
}
