/*
 * Command-line client that turns slash-prefixed switches into commands and sends each one over a
 * local named pipe to a separate service process. Main checks the known switches in a fixed order
 * and sends one message for each switch present. SendData makes sure the service is running,
 * starting it and polling with STATUS if not, then passes the message to SendDataProc.
 * SendDataProc opens a new pipe connection for each message, writes one line and reads one line
 * back; "OK" means success, and any other reply is parsed as a JSON response whose error is
 * printed.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using Photocabine.Core;

namespace Photocabine
{
    class Program
    {
        #region private members

        /// <summary>
        /// Parsed command line, set once at the start of Main and read by every switch check after
        /// it.
        /// </summary>
        private static InputArguments _arguments;
        

        #endregion


        /// <summary>
        /// Pipe name that SendDataProc connects to on the local machine (".").
        /// </summary>
        private const string ServerName = "Photocabine";

        static void Main(string[] args)
        {
            _arguments = new InputArguments(args, "/", false);
            
            // With no arguments, help is shown and ReadLine keeps the console open until Enter;
            // nothing is sent.
            if (!args.Any() || _arguments.Contains("help"))
            {
                ShowHelp();
                Console.ReadLine();
                return;
            }
            // These are separate ifs, not else-ifs, so several switches in one call send several
            // messages in this order, and SendData's result is ignored each time.
            if(_arguments.Contains("startliveview"))
            {
                SendData(new Params("StartLiveView").ToString());
            }
            if (_arguments.Contains("stopliveview"))
            {
                SendData(new Params("StoptLiveView").ToString());
            }
            if (_arguments.Contains("startrecording"))
            {
                SendData(new Params("StartRecord").ToString());
            }
            if (_arguments.Contains("stoprecording"))
            {
                SendData(new Params("StopRecord").ToString());
            }
            if (_arguments.Contains("transfer"))
            {
                // The switch's value travels as Param; the help text lists a filename here.
                SendData(new Params("TransferLast") { Param =  _arguments["transfer"]}.ToString());
            }
            if (_arguments.Contains("autofocus"))
            {
                SendData(new Params("Autofocus").ToString());
            }
            if (_arguments.Contains("init"))
            {
                SendData(new Params("Init").ToString());
            }
            if (_arguments.Contains("c"))
            {
                SendData(new Params("Capture") { Param = _arguments["c"] }.ToString());
            }
            if (_arguments.Contains("capturenoaf"))
            {
                SendData(new Params("CaptureNoAf").ToString());
            }
            if (_arguments.Contains("exit"))
            {
                // EXIT is sent as a bare string instead of a serialized Params.
                SendData("EXIT");
            }
        }

        private static void ShowHelp()
        {
            Console.WriteLine("Help:");
            Console.WriteLine("Parameters :");
            Console.WriteLine("  /Init");
            Console.WriteLine("  /StartLiveView");
            Console.WriteLine("  /StopLiveView");
            Console.WriteLine("  /StartRecording");
            Console.WriteLine("  /StopRecording");
            Console.WriteLine("  /Autofocus");
            Console.WriteLine("  /C <filename>");
            Console.WriteLine("  /Transfer <filename>");
            Console.WriteLine("  /Exit ");
        }

        /// <summary>
        /// Returns true only when the final exchange answers "OK". Exceptions are printed and give
        /// false.
        /// </summary>
        public static bool SendData(string data)
        {
            try
            {
                var proc = Process.GetProcessesByName("Photocabine.Process");
                // A second process name is checked as a fallback before the service is treated as
                // absent.
                if (!proc.Any())
                    proc = Process.GetProcessesByName("Photocabine.Process.vshost");
                if (!proc.Any())
                {

                    // lancer le process pour une demande one shot
                    StartServer();
                    // This loop ends when STATUS gets "OK", or gives up after 3 attempts; each attempt
                    // may block up to 20 s in Connect.
                    int attempts = 0;
                    while (true)
                    {
                        // Each STATUS probe is a full connect-write-read exchange through
                        // SendDataProc.
                        if(SendDataProc("STATUS"))
                            break;
                        if (++attempts == 3)
                            return false;

                        // Short busy-wait between probes.
                        System.Threading.Thread.SpinWait(200);
                    }
                    
                }
                // A service that was already running gets the message directly, with no STATUS
                // probe first.
                return SendDataProc(data);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error to send process data " + exception.ToString());
            }
            return false;
        }


        /// <summary>
        /// Each call uses its own connection, which is disposed at the end. If Connect gets no
        /// server within 20000 ms it throws, and the catch below returns false.
        /// </summary>
        static bool SendDataProc(string data)
        {
            try
            {
                using var pipeClient = new NamedPipeClientStream(".", ServerName, PipeDirection.InOut);
                pipeClient.Connect(20000);
                StreamReader reader = new StreamReader(pipeClient);
                StreamWriter writer = new StreamWriter(pipeClient);
                writer.WriteLine(data);
                writer.Flush();
                var result = reader.ReadLine();
                // Any reply other than "OK" is assumed to be JSON carrying an Error.
                if (result != "OK")
                {
                    Console.WriteLine(Response.FromJson(result).Error);
                }
                else
                {
                    Console.WriteLine("OK");
                }
                return result == "OK";

            }
            catch (Exception exception)
            {
                Console.WriteLine("Error to send process data " + exception.ToString());

            }
            return false;
        }


        /// <summary>
        /// Launches the service executable from the directory that holds this program's assembly.
        /// </summary>
        public static void StartServer()
        {
            string path = Path.Combine(Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location), "Photocabine.Process.exe");
            // When no .exe exists, the same path without an extension is tried instead.
            if (!File.Exists(path))
                path = Path.ChangeExtension(path, null);

            ProcessStartInfo start = new ProcessStartInfo(path);
            start.WorkingDirectory = Path.GetDirectoryName(path);
            // Redirecting standard output and error requires UseShellExecute to be false.
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;

            // The process is not waited on; SendData detects readiness by polling with STATUS.
            Process processApp = Process.Start(start);
            // The service's output is read, and dropped, so that it never waits on a full pipe.
            processApp.BeginOutputReadLine();
            processApp.BeginErrorReadLine();

        }
    }
}
