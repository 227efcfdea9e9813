// Stand-in for the camera library CameraControl.Devices, which can't be had here.
// There is no Canon camera here, so nothing makes a CanonSDKBase or raises an EosException.
using System;

namespace CameraControl.Devices.Canon
{
    public abstract class CanonSDKBase
    {
        public abstract void StartLiveView();
    }
}

namespace Canon.Eos.Framework
{
    public class EosException : Exception
    {
        public uint EosErrorCode { get; set; }
    }
}
