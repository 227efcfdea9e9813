using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Photocabine.Core;
using Xunit;

namespace Photocabine.Tests
{
    /// <summary>
    /// Each command run as a user runs it: the built client in its own process, against the service that it starts,
    /// whose camera is the stand-in looking at stubs/scene. The service holds one pipe name and port 8083:
    /// xunit runs the tests of one class one at a time, and each test ends the service with /Exit.
    /// </summary>
    public sealed class CommandTests : IDisposable
    {
        /// <summary>
        /// Test output folder: it holds the client, black.jpg and the log, and it is each client's
        /// working directory. WaitForPhoto looks here for the relative names given to /C and
        /// /Transfer.
        /// </summary>
        private static readonly string Bin = AppContext.BaseDirectory;
        /// <summary>
        /// stubs/scene, one level above the output folder; it is handed to clients as
        /// STANDIN_CAMERA_DIR.
        /// </summary>
        private static readonly string Scene = Path.GetFullPath(Path.Combine(Bin, "..", "stubs", "scene"));
        private static readonly string LogFile = Path.Combine(Bin, "Photocabine.log");
        /// <summary>
        /// A saved photo or stream frame counts as the camera's only when its bytes equal one of
        /// these; their order does not matter.
        /// </summary>
        private static readonly byte[][] ScenePictures = Directory.GetFiles(Scene, "*.jpg").Select(File.ReadAllBytes).ToArray();

        public void Dispose()
        {
            // Exit is sent only while the service runs; if it doesn't, the wait below returns at
            // once.
            if (ServiceRuns())
                Client("/Exit");
            WaitFor(() => !ServiceRuns(), "the service to end");
        }

        [Fact]
        public void NoSwitchOrHelp_PrintsTheSwitchList()
        {
            Assert.Contains("/Transfer <filename>", Client(""));
            Assert.Contains("/Transfer <filename>", Client("/help"));
        }

        [Fact]
        public void Init_StartsTheService()
        {
            // EndsWith tolerates any lines the client prints before the final OK.
            Assert.EndsWith("OK\n", Client("/Init"));
            Assert.True(ServiceRuns());
        }

        [Fact]
        public void Capture_SavesThePhoto_AlsoFromLiveView()
        {
            Assert.EndsWith("OK\n", Client("/C test-shot.jpg"));
            WaitForPhoto("test-shot.jpg");

            Client("/StartLiveView");
            // The offset is taken after live view is on, so the search below sees only a restart
            // logged after the second capture.
            long start = LogLength();
            Assert.EndsWith("OK\n", Client("/C test-live-shot.jpg"));
            WaitForPhoto("test-live-shot.jpg");
            WaitFor(() => LogSince(start).Contains("Stand-in camera: live view started"), "live view to come back");
        }

        [Fact]
        public void CaptureNoAf_ThenTransfer_SavesTheLastPhotoOnce()
        {
            Assert.EndsWith("OK\n", Client("/CaptureNoAf"));
            Assert.EndsWith("OK\n", Client("/Transfer test-transfer.jpg"));
            WaitForPhoto("test-transfer.jpg");
            // The photo from /CaptureNoAf can be transferred once; the second /Transfer is
            // refused.
            Assert.Contains("No last file or file already transferred!", Client("/Transfer test-transfer.jpg"));
        }

        [Fact]
        public void LiveView_ReplacesBlackWithTheCameraFrames_UntilStopped()
        {
            Client("/Init");
            TcpClient viewer = null;
            // Polls because the streaming server may not listen yet right after /Init; Connect
            // gives null until it does.
            WaitFor(() => (viewer = Connect()) != null, "the live view server");
            using (viewer)
            {
                // A read that waits more than 20 s throws instead of hanging the test.
                viewer.ReceiveTimeout = 20000;
                var stream = new BufferedStream(viewer.GetStream());
                Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\nHost: localhost\r\n\r\n").ToList().ForEach(stream.WriteByte);
                stream.Flush();
                Assert.Equal(File.ReadAllBytes(Path.Combine(Bin, "black.jpg")), NextFrame(stream));

                Assert.EndsWith("OK\n", Client("/StartLiveView"));
                // Non-scene frames are skipped until the camera's frames arrive: the assertion
                // fails on the 401st such frame, so up to 400 are allowed.
                for (int frames = 0; !IsScenePicture(NextFrame(stream)); frames++)
                    Assert.True(frames < 400, "no camera frame on the stream");
            }
            long start = LogLength();
            Assert.EndsWith("OK\n", Client("/StopLiveView"));
            // Checked with no wait, so the stop line must already be in the log when the client
            // prints OK.
            Assert.Contains("Stand-in camera: live view stopped", LogSince(start));
        }

        [Fact]
        public void Recording_StartsAndStops()
        {
            Client("/Init");
            long start = LogLength();
            Assert.EndsWith("OK\n", Client("/StartRecording"));
            Assert.EndsWith("OK\n", Client("/StopRecording"));
            Assert.Contains("Stand-in camera: recording started", LogSince(start));
            Assert.Contains("Stand-in camera: recording stopped", LogSince(start));
        }

        [Fact]
        public void Autofocus_Focuses()
        {
            Client("/Init");
            long start = LogLength();
            Assert.EndsWith("OK\n", Client("/Autofocus"));
            Assert.Contains("Stand-in camera: focused", LogSince(start));
        }

        [Fact]
        public void WithoutCamera_CameraCommandsAnswerNoCamera()
        {
            // Without STANDIN_CAMERA_DIR, ConnectToCamera gets Directory.Exists(null) false, an
            // empty scene, and connects no camera.
            Assert.Contains("No camera is connected !", Client("/Autofocus", camera: false));
            Assert.Contains("No camera is connected !", Client("/C test-none.jpg", camera: false));
            Assert.Contains("No camera is connected !", Client("/CaptureNoAf", camera: false));
        }

        [Fact]
        public void Exit_EndsTheService()
        {
            Client("/Init");
            Assert.EndsWith("OK\n", Client("/Exit"));
            WaitFor(() => !ServiceRuns(), "the service to end");

            Client("/Init");
            // The raw line here is {"Command":"Exit","Param":null}, since Json.NET writes null
            // properties by default, and the reply line must be exactly OK.
            Assert.Equal("OK", Send(new Params("Exit").ToString()));
            WaitFor(() => !ServiceRuns(), "the service to end on the Exit command");
        }

        [Fact]
        public void AClientGoneBeforeItsReply_LeavesThePipeAnswering()
        {
            Client("/StartLiveView");
            // The pipe is closed without reading the reply; the next client call must still be
            // answered with OK.
            Send(new Params("StoptLiveView").ToString(), readReply: false);
            Assert.EndsWith("OK\n", Client("/Autofocus"));
        }

        /// <summary>
        /// Stdin is closed so any read of input sees its end. Stdout is read asynchronously before
        /// waiting, so a full output pipe can't keep the client from exiting. After 60 s the client
        /// is killed and the test fails.
        /// </summary>
        private static string Client(string arguments, bool camera = true)
        {
            var start = new ProcessStartInfo(Path.Combine(Bin, "Photocabine"), arguments)
            {
                WorkingDirectory = Bin,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Removed rather than left alone, because ProcessStartInfo.Environment starts as a
            // copy of the test runner's own environment.
            if (camera)
                start.Environment["STANDIN_CAMERA_DIR"] = Scene;
            else
                start.Environment.Remove("STANDIN_CAMERA_DIR");
            using (var client = Process.Start(start))
            {
                client.StandardInput.Close();
                var output = client.StandardOutput.ReadToEndAsync();
                if (!client.WaitForExit(60000))
                {
                    client.Kill();
                    throw new TimeoutException("Photocabine " + arguments + " did not end");
                }
                return output.Result;
            }
        }

        private static string Send(string command, bool readReply = true)
        {
            using (var pipe = new NamedPipeClientStream(".", "Photocabine", PipeDirection.InOut))
            {
                pipe.Connect(20000);
                var writer = new StreamWriter(pipe);
                writer.WriteLine(command);
                writer.Flush();
                if (!readReply)
                    return null;
                // ReadLine runs on a task, so a silent service fails the assertion after 20 s
                // instead of blocking forever.
                var reply = Task.Run(() => new StreamReader(pipe).ReadLine());
                Assert.True(reply.Wait(20000), "No reply to " + command);
                return reply.Result;
            }
        }

        private static bool ServiceRuns()
        {
            return Process.GetProcessesByName("Photocabine.Process").Any();
        }

        private static void WaitFor(Func<bool> done, string what)
        {
            // Polls every 100 ms for up to 30 s, then fails with the awaited thing named.
            var deadline = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        private static void WaitForPhoto(string fileName)
        {
            string path = Path.Combine(Bin, fileName);
            // A file still being written fails the byte comparison, so the wait retries until the
            // whole picture is there. The file is then deleted so a later check starts without it.
            WaitFor(() => File.Exists(path) && IsScenePicture(File.ReadAllBytes(path)), fileName + " to hold the camera's photo");
            File.Delete(path);
        }

        private static bool IsScenePicture(byte[] picture)
        {
            return ScenePictures.Any(scenePicture => scenePicture.SequenceEqual(picture));
        }

        private static TcpClient Connect()
        {
            try
            {
                return new TcpClient("localhost", 8083);
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads bytes until the text so far ends in a blank line and holds a Content-Length
        /// header. This passes over an HTTP response head that lacks that header. The body is then
        /// that many bytes.
        /// </summary>
        private static byte[] NextFrame(Stream stream)
        {
            var head = new StringBuilder();
            while (!(head.ToString().EndsWith("\r\n\r\n") && head.ToString().Contains("Content-Length:")))
            {
                int next = stream.ReadByte();
                if (next < 0)
                    throw new EndOfStreamException("The live view stream ended");
                head.Append((char)next);
            }
            string text = head.ToString();
            // LastIndexOf picks the newest header, and 15 is the length of Content-Length:. For a
            // head ending in Content-Length: 1234 and the blank line, the remainder trims to 1234.
            var frame = new byte[int.Parse(text.Substring(text.LastIndexOf("Content-Length:") + 15).Trim())];
            // ReadExactly throws EndOfStreamException if the stream ends before the frame is
            // complete.
            stream.ReadExactly(frame);
            return frame;
        }

        private static long LogLength()
        {
            return File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        private static string LogSince(long start)
        {
            // FileShare.ReadWrite lets the file open while the service still holds it open for
            // writing.
            using (var log = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Position = start;
                return new StreamReader(log).ReadToEnd();
            }
        }
    }
}
