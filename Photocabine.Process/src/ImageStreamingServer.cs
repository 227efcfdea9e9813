namespace Photocabine.Process
{
    /// <summary>
    /// Held by the service beside its own MJPEG loop (Program.StartServer), which does the streaming;
    /// nothing is left for this one to stop.
    /// </summary>
    class ImageStreamingServer
    {
        public void Stop()
        {
        }
    }
}
