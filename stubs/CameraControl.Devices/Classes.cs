// Stand-in for the camera library CameraControl.Devices, which can't be had here.
using System;

namespace CameraControl.Devices.Classes
{
    public class PhotoCapturedEventArgs
    {
        public ICameraDevice CameraDevice { get; set; }
        public object Handle { get; set; }
    }

    public class DeviceObject
    {
        public object Handle { get; set; }
    }

    public class LiveViewData
    {
        public byte[] ImageData { get; set; }
        public int ImageDataPosition { get; set; }
    }

    public class DeviceException : Exception
    {
        public uint ErrorCode { get; set; }
    }

    /// <summary>
    /// Only LiveView is defined here; the library's enum lists more operations.
    /// </summary>
    public enum OperationEnum
    {
        LiveView
    }
}
