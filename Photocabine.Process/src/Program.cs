/*
 * Runs the camera service: it connects to a camera through CameraDeviceManager, answers one-line
 * commands on the named pipe called ServerName, and streams the latest live-view frame as MJPEG
 * over HTTP on localhost port 8083. Main starts the pipe listener and the HTTP loop on their own
 * tasks, then idles until _shouldExit is set. Live view is a 40 ms timer that copies each camera
 * frame into liveData under _lock, the same lock the HTTP loop holds while it writes a frame. A
 * Capture command stores a target file name, and the PhotoCaptured event later transfers the photo
 * there and restarts live view if it was on. StartRecord stamps _startTime, and a 1 s timer stops
 * recording and live view once _timeout seconds have passed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using log4net;
using Photocabine.Core;
using Timer = System.Timers.Timer;
using CameraControl.Devices;
using CameraControl.Devices.Classes;
using CameraControl.Devices.Canon;
using Canon.Eos.Framework;
namespace Photocabine.Process
{
    
    class Program
    {
        /// <summary>
        /// AppName is a constant, so this static initializer can use it although it is declared
        /// below; Log_LogDebug and Log_LogError forward the camera library's log events to this
        /// logger.
        /// </summary>
        static readonly ILog _log = LogManager.GetLogger(AppName);
        public const string AppName = "Photocabine";
        private const string ServerName = "Photocabine";
        /// <summary>
        /// File path for the next captured photo. Capture sets it and DeviceManager_PhotoCaptured
        /// uses and clears it; null or empty means the photo waits in _lastPhoto for a TransferLast
        /// command.
        /// </summary>
        private static string _transferFile = null;
        private static InputArguments _arguments;
        /// <summary>
        /// Latest captured photo not yet transferred; TransferFile clears it, so each photo can be
        /// transferred only once.
        /// </summary>
        private static CameraControl.Devices.Classes.PhotoCapturedEventArgs _lastPhoto = null;
        /// <summary>
        /// Taken by _livetimer_Elapsed and by the HTTP loop in StartServer, so a frame is never
        /// replaced while it is being written.
        /// </summary>
        private static Object _lock = new Object();
        /// <summary>
        /// Frame the HTTP loop sends; it starts as black.jpg when that file exists and is then
        /// replaced only by non-empty live-view frames.
        /// </summary>
        private static LiveViewData liveData;
        /// <summary>
        /// Main polls this; it is set by the JSON Exit command and when StartListenServer ends.
        /// </summary>
        private static bool _shouldExit = false;
        /// <summary>
        /// Seconds a recording may run before Timeout stops it.
        /// </summary>
        private static int _timeout = 300;
        /// <summary>
        /// Set by StartRecord and cleared by StopRecord and Timeout; while null, _timer_Elapsed
        /// does nothing.
        /// </summary>
        private static DateTime? _startTime = null;
        private static Timer _timer = new Timer(1000);
        /// <summary>
        /// 40 ms gives about 25 frame grabs a second; StartLiveView starts it, StopLiveView and
        /// CaptureLive stop it.
        /// </summary>
        private static Timer _livetimer = new Timer(40);
        /// <summary>
        /// True once live view has started. CaptureLive pauses the camera's live view without
        /// clearing this, so the photo handler knows to start it again.
        /// </summary>
        private static bool _liveViewRunning = false;
        /// <summary>
        /// 0 or 1; used with Interlocked as a skip flag, not as a lock.
        /// </summary>
        private static int _liveTickRunning = 0;

        public static CameraDeviceManager DeviceManager { get; set; }

        static void Main(string[] args)
        {
            try
            {
                Configure("Photocabine.log");
                DeviceManager = new CameraDeviceManager(null);
                DeviceManager.LoadWiaDevices = false;
                DeviceManager.ConnectToCamera();
                // Handlers are attached only after this 3 s wait, so device events raised during
                // it reach none of the handlers below.
                Thread.Sleep(3000);
                DeviceManager.CameraConnected += DeviceManager_CameraConnected;
                DeviceManager.CameraDisconnected += DeviceManager_CameraDisconnected;
                DeviceManager.CameraSelected += DeviceManager_CameraSelected;
                DeviceManager.PhotoCaptured += DeviceManager_PhotoCaptured;


                // The pipe listener runs on its own task; the polling loop at the end of Main
                // keeps the process alive.
                Task.Factory.StartNew(() => StartListenServer());
                _timer.Elapsed += _timer_Elapsed;
                _timer.AutoReset = true;
                _timer.Start();
                // black.jpg beside the executable gives a viewer a placeholder frame before live
                // view starts; without it liveData stays null and the HTTP loop sends no frames
                // until the first grab.
                string black = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "black.jpg");
                if (File.Exists(black))
                {
                    liveData = new LiveViewData();
                    liveData.ImageData = File.ReadAllBytes(black);
                }

                _server = new ImageStreamingServer();
                Task.Factory.StartNew(StartServer);
                _livetimer.AutoReset = true;
                // The timer is wired here but runs only after StartLiveView starts it.
                _livetimer.Elapsed += _livetimer_Elapsed;
                // Sleep(1) keeps this wait from spinning a core while all the work happens on
                // other threads.
                while (!_shouldExit)
                {
                    Thread.Sleep(1);
                }
            }
            catch (Exception exception)
            {
                // A startup failure is logged at debug level and Main returns.
                Log.Debug("Initialization error",exception);
            }
        }
        /// <summary>
        /// Every address that DNS resolves for this machine's host name.
        /// </summary>
        private static System.Net.IPAddress[] getLocalIPs()
        {
            return System.Net.Dns.GetHostAddresses(Dns.GetHostName());
        }
        /// <summary>
        /// Returns null for a string that is not an address, because TryParse leaves the out value
        /// null when it fails.
        /// </summary>
        private static System.Net.IPAddress parseIP(string IP)
        {
            IPAddress ipToBeParsed = null;
            IPAddress.TryParse(IP, out ipToBeParsed);
            return ipToBeParsed;
        }

        private static bool isLocalIP(string IP)
        {
            System.Net.IPAddress ipToBeChecked = parseIP(IP);
            System.Net.IPAddress loopBackAddress = parseIP("127.0.0.1");
            if (ipToBeChecked.Equals(loopBackAddress))
                return true;
            else
            {
                System.Net.IPAddress[] localIPs = getLocalIPs();
                for (int lv = 0; lv < localIPs.Length; lv++)
                {
                    if (localIPs[lv].Equals(ipToBeChecked))
                        return true;
                }
                return false;
            }
        }
        private static System.Net.HttpListener createHttpListener(String Ip, String portNum)
        {
            System.Net.HttpListener httpList = new System.Net.HttpListener();
            httpList.Prefixes.Add("http://" + Ip + ":" + portNum + "/");
            return httpList;
        }
        /// <summary>
        /// Blocks in GetContext until one HTTP request arrives and returns that response's stream;
        /// every later frame goes to this one client until a write to it fails.
        /// </summary>
        private static Stream getResponseStream(HttpListener httpList)
        {
            var context = httpList.GetContext();
            var response = context.Response;

            // The no-cache headers and the Expires value in the past keep browsers and proxies
            // from caching a frame.
            response.AppendHeader("Cache-Control", "no-cache");
            response.AppendHeader("Pragma", "no-cache");
            response.AppendHeader("Connection", "close");
            response.AppendHeader("Expires", "Thu, 01 Dec 1994 16:00:00 GMT");
            // multipart/x-mixed-replace makes a browser replace each JPEG part with the next one,
            // so the frames play as video.
            response.ContentType = "multipart/x-mixed-replace; boundary=--myboundary";
            return response.OutputStream;
        }


        /// <summary>
        /// Sets up log4net, hooks the camera library's Log events to it and writes a start banner
        /// with the entry assembly version.
        /// </summary>
        public static void Configure(string logFile)
        {
           
            Configure(AppName, logFile);
            Log.LogDebug += Log_LogDebug;
            Log.LogError += Log_LogError;
            Log.Debug("--------------------------------===========================Application starting===========================--------------------------------");
            // GetEntryAssembly can return null, so the version lookup is guarded and can never
            // stop startup.
            try
            {
                Log.Debug("Application version : " +System.Reflection.Assembly.GetEntryAssembly().GetName().Version);
            }
            catch (Exception)
            {
            }

           
        }

        private static void Log_LogError(LogEventArgs e)
        {
            _log.Error(e.Message, e.Exception);
        }

        private static void Log_LogDebug(LogEventArgs e)
        {
            _log.Debug(e.Message, e.Exception);
        }

        /// <summary>
        /// Appenders are added only while the repository is not yet configured, so a second call
        /// adds nothing and no line is written twice.
        /// </summary>
        public static void Configure(string appfolder, string logFile)
        {
            //Appender
            bool isConfigured = _log.Logger.Repository.Configured;
            if (!isConfigured)
            {
                // Rolls by size: at 9000 KB the file rolls over, keeping up to 5 backups.
                // MinimalLock opens the file only for each write, and ImmediateFlush writes every
                // line at once.
                var fileAppender = new log4net.Appender.RollingFileAppender
                {
                    Layout = new log4net.Layout.PatternLayout(@"%d [%t]%-5p %c [%x] - %m%n"),
                    MaximumFileSize = "9000KB",
                    MaxSizeRollBackups = 5,
                    RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size,
                    AppendToFile = true,
                    File = logFile,
                    ImmediateFlush = true,
                    LockingModel = new log4net.Appender.FileAppender.MinimalLock(),
                    Name = "XXXRollingFileAppender"
                };
                fileAppender.ActivateOptions();
                log4net.Config.BasicConfigurator.Configure(fileAppender);
                // The TraceAppender also sends every line to the System.Diagnostics trace
                // listeners, such as a debugger's output window.
                var debugAppender = new log4net.Appender.TraceAppender
                {
                    Layout = new log4net.Layout.PatternLayout(@"%d [%t]%-5p %c [%x] - %m%n"),
                };
                log4net.Config.BasicConfigurator.Configure(debugAppender);
            }
        }

        /// <summary>
        /// Grabs one live-view frame from the selected camera and stores it in liveData.
        /// </summary>
        private static void _livetimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on pool threads even while an earlier tick is
            // still running. The exchange returns the old flag, so a tick that finds 1 returns at
            // once instead of queuing on _lock; for example, a 60 ms grab drops the next 40 ms
            // tick.
            if (Interlocked.Exchange(ref _liveTickRunning, 1) == 1)
                return;
            // The HTTP loop reads liveData several times per frame (length, bytes, position);
            // holding the lock here keeps all those reads on the same frame.
            lock (_lock)
            {
                try
                {
                    LiveViewData data = DeviceManager.SelectedCameraDevice.GetLiveViewImage();
                    // A null or empty frame keeps the previous good one, so a viewer sees a still
                    // image rather than nothing.
                    if (data?.ImageData != null && data.ImageData.Length > 0)
                    {
                        liveData = data;                     
                    }
                }
                catch (Exception exception)
                {
                    Log.Error("Error get live view", exception);
                }
            }
            // Reached even after a failed grab, because the catch above handles every exception.
            Interlocked.Exchange(ref _liveTickRunning, 0);
        }

        /// <summary>
        /// Once a second, while a recording is timed, Timeout runs on a task so the timer thread
        /// does not wait on camera calls.
        /// </summary>
        private static void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!_startTime.HasValue)
                return;
            Task.Factory.StartNew(Timeout);
        }

        /// <summary>
        /// Stops recording, then live view, once more than _timeout seconds have passed since
        /// StartRecord. Example: a recording started at t is stopped by the first tick after t +
        /// 300 s.
        /// </summary>
        private static void Timeout()
        {
            // Subtracting a null DateTime? gives null, which the check below handles.
            var time = DateTime.Now - _startTime;
            if (time != null && time.Value.TotalSeconds > _timeout)
            {
                // Cleared before the slow stop sequence, so later ticks find no start time and do
                // not begin another stop.
                _startTime = null;
                try
                {
                    StopRecord();
                    Thread.Sleep(500);
                    StopLiveView();                  
                }
                catch (Exception exception)
                {
                    // Failures here go to the console, not to the log.
                    Console.WriteLine(exception);
                }
            }
        }
        /// <summary>
        /// Raised by the device manager after each capture. The photo is kept in _lastPhoto; when a
        /// Capture command left a file name it is transferred at once and the name is cleared, so a
        /// later photo waits for TransferLast.
        /// </summary>
        private static void DeviceManager_PhotoCaptured(object sender, CameraControl.Devices.Classes.PhotoCapturedEventArgs eventargs)
        {
            try
            {
                _lastPhoto = eventargs;
                if (!string.IsNullOrEmpty(_transferFile))
                {
                    TransferFile(_transferFile);
                    _transferFile = null;                   
                    // Resumes live view paused by CaptureLive, which leaves _liveViewRunning true
                    // for exactly this check.
                    if(_liveViewRunning)
                     StartLiveView();                 
                    
                }
            }
            catch (Exception exception)
            {
                // A failed transfer is only logged; _transferFile stays set and _lastPhoto keeps
                // the photo for a TransferLast retry.
                Log.Debug("DeviceManager_PhotoCaptured",exception);
            }
        }
       
        private static void DeviceManager_CameraSelected(ICameraDevice oldcameraDevice, ICameraDevice newcameraDevice)
        {
            
        }

        private static void DeviceManager_CameraDisconnected(ICameraDevice cameradevice)
        {

        }

        private static void DeviceManager_CameraConnected(ICameraDevice cameradevice)
        {

        }

    
        /// <summary>
        /// Serves clients one at a time: each connection sends one line, gets one line back, and is
        /// then disconnected while the loop waits for the next. Raw "EXIT" and "STATUS" lines are
        /// checked before JSON; any other line is parsed as Params. The reply is "OK" or a JSON
        /// Response with the exception text.
        /// </summary>
        public static int StartListenServer()
        {
            try
            {
                // Only this one instance is created, so connections are handled in turn although
                // up to 3 instances are allowed.
                NamedPipeServerStream pipeServer =   new NamedPipeServerStream(ServerName,PipeDirection.InOut, 3,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
                while (true)
                {
                    try
                    {

                        pipeServer.WaitForConnection();
                        if (pipeServer.IsConnected)
                        {
                            // Reader and writer are not disposed, since disposing them would close
                            // the pipe stream that the next client reuses.
                            StreamReader sr = new StreamReader(pipeServer);
                            StreamWriter sw = new StreamWriter(pipeServer);
                            string command = sr.ReadLine();
                            // EXIT stops live view, ignoring any error, replies OK and ends the
                            // process with Environment.Exit(0).
                            if (command == "EXIT")
                            {
                                try
                                {
                                    StopLiveView();
                                }
                                catch (Exception)
                                {
                                }

                                Log.Debug("EXIT signal");
                                sw.WriteLine("OK");
                                sw.Flush();
                                // WaitForPipeDrain waits until the client has read the reply, so
                                // Disconnect cannot drop it; it is supported only on Windows,
                                // hence the check.
                                if (OperatingSystem.IsWindows())
                                    pipeServer.WaitForPipeDrain();
                                pipeServer.Disconnect();
                                Environment.Exit(0);
                                _server.Stop();
                                _shouldExit = true;
                                break;
                            }
                            // STATUS only confirms the service is up; the client's SendData uses
                            // it to wait for a freshly started service.
                            if (command == "STATUS")
                            {
                                sw.WriteLine("OK");
                                sw.Flush();
                                if (OperatingSystem.IsWindows())
                                    pipeServer.WaitForPipeDrain();
                                pipeServer.Disconnect();
                            }
                            else
                            {
                                try
                                {
                                    // Command names match exactly and with case; a name with no
                                    // case below still gets "OK". "StoptLiveView" is the exact
                                    // name the client sends to stop live view.
                                    Params par = Params.FromJson(command);
                                    Log.Debug("Command received " + par.Command);
                                    switch (par.Command)
                                    {
                                        // Returning ends StartListenServer, so no further commands
                                        // are served, and _shouldExit lets Main finish.
                                        case "Exit":
                                            sw.WriteLine("OK");
                                            sw.Flush();
                                            if (OperatingSystem.IsWindows())
                                                pipeServer.WaitForPipeDrain();
                                            pipeServer.Disconnect();
                                            _shouldExit = true;
                                            return 0;
                                        case "StartLiveView":
                                            StartLiveView();
                                            break;
                                        case "StoptLiveView":
                                            StopLiveView();
                                            break;
                                        case "StartRecord":
                                            StartRecord();
                                            break;
                                        case "StopRecord":
                                            StopRecord();
                                            break;
                                        case "Autofocus":
                                            Autofocus();
                                            break;
                                        case "TransferLast":
                                            TransferFile(par.Param);
                                            break;
                                        // GetCamera runs here so a missing camera produces an
                                        // error reply. The capture itself runs on a new thread, so
                                        // "OK" means it has started and a capture error never
                                        // appears in the reply; with live view on, CaptureLive
                                        // pauses it first.
                                        case "Capture":
                                            GetCamera();
                                            _transferFile = par.Param;
                                            if(_liveViewRunning)
                                            {
                                                new Thread(CaptureLive).Start();
                                            }
                                            else
                                            {
                                                new Thread(Capture).Start();
                                            }
                                           
                                            break;
                                        // No file name is stored, so the photo stays in _lastPhoto
                                        // until a TransferLast command.
                                        case "CaptureNoAf":
                                            GetCamera();
                                            new Thread(CaptureNoAf).Start();
                                        break;
                                        // Init and Status do nothing beyond the "OK" reply.
                                        case "Init":
                                            
                                            break;
                                        case "Status":
                                            
                                            break;
                                    }
                                    sw.WriteLine("OK");
                                }
                                catch (Exception exception)
                                {
                                    // The full exception text, stack trace included, goes back as
                                    // a JSON Response, which the client prints.
                                    sw.WriteLine(new Response(exception.ToString()).ToString());
                                    Log.Error("Error execute command", exception);
                                }
                                sw.Flush();
                                if (OperatingSystem.IsWindows())
                                    pipeServer.WaitForPipeDrain();
                                pipeServer.Disconnect();
    
                            }
                        }

                    }
                    catch (Exception exception)
                    {
                        // A failure on one connection is logged, the pipe is disconnected if it
                        // can be, and after 1 s the loop waits for a new client.
                        Log.Error("Error starting listen server1", exception);
                        try
                        {
                            pipeServer.Disconnect();
                        }
                        catch (Exception)
                        {
                        }
                        Thread.Sleep(1000);
                    }
                }

                _shouldExit = true;

                pipeServer.Close();
                pipeServer = null;
            }
            catch (Exception exception)
            {
                // A failure outside the per-connection handling ends the listener; _shouldExit
                // below then lets Main return.
                Log.Error("Error starting listen server2", exception);
                Thread.Sleep(1000);
            }

            _shouldExit = true;
            return 0;
        }

        /// <summary>
        /// Same retry pattern as the other camera commands: either of the two listed device error
        /// codes causes a retry after 100 ms, up to 35 attempts, while any other DeviceException
        /// propagates. If all 35 attempts fail the loop simply ends, so the caller, and the pipe
        /// reply, see success; 35 failures take about 3.5 s of waiting.
        /// </summary>
        private static void Autofocus()
        {
            bool retry = false;
            int retries =0;
            var cameraDevice = GetCamera();
            do
            {
                try
                {
                    retry = false;
                    cameraDevice.AutoFocus();
                }
                catch (DeviceException exception)
                {
                    if (exception.ErrorCode == 0x800700AA || exception.ErrorCode == 0x2019)
                    {
                        Thread.Sleep(100);
                        Log.Debug("Retry live view :" + exception.ErrorCode.ToString("X"));
                        retry = true;
                        retries++;
                    }
                    else
                    {
                        throw;
                    }
                }
            } while (retry && retries<35);
        }

        /// <summary>
        /// Copies _lastPhoto to fileName, deletes it on the camera and releases its handle, then
        /// clears _lastPhoto so a second transfer without a new capture throws. If any camera call
        /// throws, _lastPhoto stays set and the transfer can be tried again.
        /// </summary>
        private static void TransferFile(string fileName)
        {
            if (_lastPhoto == null)
                throw new Exception("No last file or file already transferred!");
            _lastPhoto.CameraDevice.TransferFile(_lastPhoto.Handle, fileName);
            _lastPhoto.CameraDevice.DeleteObject(new DeviceObject() { Handle = _lastPhoto.Handle});
            _lastPhoto.CameraDevice.ReleaseResurce(_lastPhoto.Handle);
            _lastPhoto = null;
        }

        /// <summary>
        /// Retries use 500 ms waits, so 35 failed attempts take about 17.5 s; _startTime is cleared
        /// after the loop even if every attempt failed, which ends the timeout check.
        /// </summary>
        private static void StopRecord()
        {
            bool retry = false;
            int retries = 0;
            var cameraDevice = GetCamera();
            do
            {
                try
                {
                    retry = false;
                    cameraDevice.StopRecordMovie();
                 
                }
                catch (DeviceException exception)
                {
                    if (exception.ErrorCode == 0x800700AA || exception.ErrorCode == 0x2019)
                    {
                        Thread.Sleep(500);
                        Log.Debug("Retry live view stop:" + exception.ErrorCode.ToString("X"));
                        retry = true;
                        retries++;
                    }
                    else
                    {
                        throw;
                    }
                }
            } while (retry && retries < 35);

          
            _startTime = null;
        }

        /// <summary>
        /// Only starts the capture; the photo itself arrives through DeviceManager_PhotoCaptured,
        /// not as a return value.
        /// </summary>
        private static void Capture()
        {
            bool retry = false;
            int retries = 0;
            var cameraDevice = GetCamera();
            do
            {
                try
                {
                    retry = false;
                    cameraDevice.CaptureInSdRam = false;
                    cameraDevice.CapturePhoto();
                }
                catch (DeviceException exception)
                {
                    if (exception.ErrorCode == 0x800700AA || exception.ErrorCode == 0x2019)
                    {
                        Thread.Sleep(100);
                        Log.Debug("Retry capture :" + exception.ErrorCode.ToString("X"));
                        retry = true;
                        retries++;
                    }
                    else
                    {
                        throw;
                    }
                }
            } while (retry && retries < 35);
        }

        /// <summary>
        /// The timer stops first so no frame grab runs against a camera whose live view is being
        /// stopped, then there is a 250 ms pause before capturing. On a retry the stop is repeated.
        /// _liveViewRunning stays true so the photo handler restarts live view.
        /// </summary>
        private static void CaptureLive()
        {
            bool retry = false;
            int retries = 0;
            var cameraDevice = GetCamera();
            do
            {
                try
                {
                    retry = false;
                    _livetimer.Stop();
                    cameraDevice.StopLiveView();
                    Thread.Sleep(250);
                    cameraDevice.CaptureInSdRam = false;
                    cameraDevice.CapturePhoto();
                }
                catch (DeviceException exception)
                {
                    if (exception.ErrorCode == 0x800700AA || exception.ErrorCode == 0x2019)
                    {
                        Thread.Sleep(100);
                        Log.Debug("Retry capture :" + exception.ErrorCode.ToString("X"));
                        retry = true;
                        retries++;
                    }
                    else
                    {
                        throw;
                    }
                }
            } while (retry && retries < 35);
        }

        /// <summary>
        /// Retried like Capture; the photo again arrives through DeviceManager_PhotoCaptured.
        /// </summary>
        private static void CaptureNoAf()
        {
            bool retry = false;
            int retries = 0;
            var cameraDevice = GetCamera();
            do
            {
                try
                {
                    retry = false;
                    cameraDevice.CapturePhotoNoAf();
                }
                catch (DeviceException exception)
                {
                    if (exception.ErrorCode == 0x800700AA || exception.ErrorCode == 0x2019)
                    {
                        Thread.Sleep(100);
                        Log.Debug("Retry capture :" + exception.ErrorCode.ToString("X"));
                        retry = true;
                        retries++;
                    }
                    else
                    {
                        throw;
                    }
                }
            } while (retry && retries < 35);
        }


        /// <summary>
        /// _startTime is set after the loop even when all attempts failed, which starts the
        /// _timeout countdown checked by Timeout.
        /// </summary>
        private static void StartRecord()
        {
            bool retry = false;
            int retries = 0;
            var cameraDevice = GetCamera();
            do
            {
                try
                {
                    retry = false;
                    cameraDevice.StartRecordMovie();
                }
                catch (DeviceException exception)
                {
                    if (exception.ErrorCode == 0x800700AA || exception.ErrorCode == 0x2019)
                    {
                        Thread.Sleep(100);
                        Log.Debug("Retry live view :" + exception.ErrorCode.ToString("X"));
                        retry = true;
                        retries++;
                    }
                    else
                    {
                        throw;
                    }
                }
            } while (retry && retries<35);
           
            _startTime = DateTime.Now;

        }

        /// <summary>
        /// Waits 200 ms before the first attempt; each attempt stops the timer before the camera so
        /// no grab runs during the stop, and _liveViewRunning becomes false only after the camera
        /// call returns.
        /// </summary>
        private static void StopLiveView()
        {
            bool retry = false;
            int retries = 0;
            Log.Debug("LiveView: Liveview stopping");
            var cameraDevice = GetCamera();
            Thread.Sleep(200);
            do
            {
                try
                {
                    retry = false;
                    _livetimer.Stop();
                    cameraDevice.StopLiveView();
                    _liveViewRunning = false;
                    Thread.Sleep(200);
                }
                catch (DeviceException exception)
                {
                    if (exception.ErrorCode == 0x800700AA || exception.ErrorCode == 0x2019)
                    {
                        Thread.Sleep(500);
                        Log.Debug("Retry live view stop:" + exception.ErrorCode.ToString("X"));
                        retry = true;
                        retries++;
                    }
                    else
                    {
                        throw;
                    }
                }
            } while (retry && retries < 35);
        }

        /// <summary>
        /// Throws with the camera's prohibition text when it reports one; an empty text means live
        /// view is allowed. CanonSDKBase devices only start live view, other devices also
        /// autofocus. The frame timer starts only after the start call returned, and retries cover
        /// the two device error codes and one EOS error code.
        /// </summary>
        private static void StartLiveView()
        {
            Log.Debug("LiveView: Liveview starting");
            bool retry = false;
            int retries = 0;
            var cameraDevice = GetCamera();
            var prohibit =    cameraDevice.GetProhibitionCondition(OperationEnum.LiveView);
            if (string.IsNullOrEmpty(prohibit))
            {
                do
                {
                    try
                    {
                        retry = false;
                        cameraDevice.CaptureInSdRam = false;
                        var device = cameraDevice as CanonSDKBase;
                        if (device != null)
                        {
                            device.StartLiveView();
                        }
                        else
                        {
                            cameraDevice.StartLiveView();
                            cameraDevice.AutoFocus();
                        }
                        _liveViewRunning = true;
                        _livetimer.Start();
                    }
                    catch (DeviceException exception)
                    {
                        if (exception.ErrorCode == 0x800700AA || exception.ErrorCode == 0x2019)
                        {
                            Thread.Sleep(100);
                            Log.Debug("Retry live view :" + exception.ErrorCode.ToString("X"));
                            retry = true;
                            retries++;
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (EosException exception)
                    {
                        if (exception.EosErrorCode == 0x81)
                        {
                            Thread.Sleep(100);
                            Log.Debug("Retry live view :");
                            retry = true;
                            retries++;
                        }
                        else
                        {
                            throw;
                        }
                    }
                } while (retry && retries < 35);
            }
            else
            {
                throw new Exception("Error starting live view "+prohibit);
            }
        }
        /// <summary>
        /// Every camera command calls this first; it throws when no device is connected or the
        /// selected device is not connected, otherwise it returns the selected device.
        /// </summary>
        private static ICameraDevice GetCamera()
        {
            if (DeviceManager.ConnectedDevices.Count == 0 || !DeviceManager.SelectedCameraDevice.IsConnected)
                throw new Exception("No camera is connected !");
            return DeviceManager.SelectedCameraDevice;
        }

        /// <summary>
        /// Starts the listener, retrying every second while Start fails, then waits for one viewer
        /// and sends it liveData over and over; after a failed write it waits for the next viewer
        /// on the same listener.
        /// </summary>
        private static void StartServer()
        {
            while (true)
            {
                var http_listener = createHttpListener("localhost", "8083");
                Log.Debug("HttpListener start");
                try
                {
                    http_listener.Start();
                }
                catch (HttpListenerException ex)
                {
                    Log.Debug("HttpListener", ex);
                    Console.WriteLine(ex.Message);
                    Thread.Sleep(1000);
                    continue;
                }

                Stream output_stream = getResponseStream(http_listener);
                var enc = new System.Text.ASCIIEncoding();
                while (true)
                {
                    lock (_lock)
                    {
                        try
                        {                           
                            // Each part is a boundary line, a Content-Type, a Content-Length and a
                            // blank line, followed by the JPEG bytes; while liveData or its bytes
                            // are null, nothing is sent.
                            if(liveData?.ImageData != null)
                            {                          
                                byte[] head = enc.GetBytes("\r\n--myboundary\r\nContent-Type: image/jpeg\r\nContent-Length:" + liveData.ImageData.Length + "\r\n\r\n");
                                output_stream.Write(head, 0, head.Length);
                                // Writes the bytes from ImageDataPosition to the end of the
                                // buffer.
                                output_stream.Write(liveData.ImageData, liveData.ImageDataPosition,(liveData.ImageData.Length - liveData.ImageDataPosition));                           
                                output_stream.Flush();
                            }

                            // The sleep happens inside the lock, so frames go out at most about
                            // every 25 ms and a live-view tick can wait that long for _lock.
                            Thread.Sleep(25);
                           
                        }
                        catch (HttpListenerException)
                        {
                            // The viewer has gone; dropping the stream makes the loop wait for a
                            // new request.
                            output_stream = null;
                        }
                        catch (Exception exception)
                        {
                            // Other errors are logged and the loop keeps writing to the same
                            // stream.
                            Log.Debug("Webserver error",exception);
                        }
                    }                    
                    // The next viewer is awaited outside the lock, which the live view timer needs meanwhile.
                    if (output_stream == null)
                        output_stream = getResponseStream(http_listener);
                }

            }
        }

       
        
        static ImageStreamingServer _server = null;

    }
}
