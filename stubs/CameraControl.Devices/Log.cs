// Stand-in for the camera library CameraControl.Devices, which can't be had here.
using System;

namespace CameraControl.Devices
{
    public class LogEventArgs
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>The library's log: it writes nothing itself, and hands each line to whoever listens.</summary>
    public static class Log
    {
        public static event Action<LogEventArgs> LogDebug;
        public static event Action<LogEventArgs> LogError;

        public static void Debug(string message, Exception exception = null)
        {
            LogDebug?.Invoke(new LogEventArgs { Message = message, Exception = exception });
        }

        public static void Error(string message, Exception exception)
        {
            LogError?.Invoke(new LogEventArgs { Message = message, Exception = exception });
        }
    }
}
