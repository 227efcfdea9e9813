// Stand-in for the camera library CameraControl.Devices, which can't be had here.
// The only camera it finds is the stand-in camera (StandInCamera.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CameraControl.Devices.Classes;

namespace CameraControl.Devices
{
    public class CameraDeviceManager
    {
        public CameraDeviceManager(string datafolder)
        {
        }

        /// <summary>
        /// Stored but never read in this stub, so it changes nothing, unlike the library, where it
        /// decides whether WIA devices are looked for.
        /// </summary>
        public bool LoadWiaDevices { get; set; }
        public List<ICameraDevice> ConnectedDevices { get; } = new List<ICameraDevice>();
        public ICameraDevice SelectedCameraDevice { get; set; }

        public event Action<ICameraDevice> CameraConnected;
#pragma warning disable CS0067 // the stand-in camera is never unplugged
        public event Action<ICameraDevice> CameraDisconnected;
#pragma warning restore CS0067
        public event Action<ICameraDevice, ICameraDevice> CameraSelected;
        public event Action<object, PhotoCapturedEventArgs> PhotoCaptured;

        /// <summary>
        /// Connects the stand-in camera when STANDIN_CAMERA_DIR names a folder holding .jpg files.
        /// </summary>
        public bool ConnectToCamera()
        {
            string folder = Environment.GetEnvironmentVariable("STANDIN_CAMERA_DIR");
            string[] scene = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.jpg").OrderBy(f => f, StringComparer.Ordinal).ToArray()
                : new string[0];
            if (scene.Length == 0)
                return false;
            var camera = new StandInCamera(scene);
            camera.PhotoCaptured += e => PhotoCaptured?.Invoke(this, e);
            ConnectedDevices.Add(camera);
            if (SelectedCameraDevice == null)
            {
                SelectedCameraDevice = camera;
                CameraSelected?.Invoke(null, camera);
            }
            CameraConnected?.Invoke(camera);
            return true;
        }
    }
}
