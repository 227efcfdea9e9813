// Stand-in for a real camera, which this machine doesn't have: what its sensor sees is the .jpg files
// it is given, in name order, round and round. Each thing it does, but for handing out live view frames,
// is written to the log.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using CameraControl.Devices.Classes;

namespace CameraControl.Devices
{
    public class StandInCamera : ICameraDevice
    {
        private readonly byte[][] _scene;
        private readonly ConcurrentDictionary<object, byte[]> _photos = new ConcurrentDictionary<object, byte[]>();
        private int _seen = -1;
        private int _lastHandle;
        private bool _liveView;

        public StandInCamera(string[] scene)
        {
            _scene = Array.ConvertAll(scene, File.ReadAllBytes);
        }

        public event Action<PhotoCapturedEventArgs> PhotoCaptured;

        /// <summary>
        /// Always true in this stub, whereas a real camera reports false once it is unplugged.
        /// </summary>
        public bool IsConnected => true;
        public bool CaptureInSdRam { get; set; }

        public void AutoFocus()
        {
            Log.Debug("Stand-in camera: focused");
        }

        public void CapturePhoto()
        {
            Capture("photo taken");
        }

        public void CapturePhotoNoAf()
        {
            Capture("photo taken without autofocus");
        }

        public void StartLiveView()
        {
            _liveView = true;
            Log.Debug("Stand-in camera: live view started");
        }

        public void StopLiveView()
        {
            _liveView = false;
            Log.Debug("Stand-in camera: live view stopped");
        }

        public LiveViewData GetLiveViewImage()
        {
            return _liveView ? new LiveViewData { ImageData = NextPicture() } : null;
        }

        public void StartRecordMovie()
        {
            Log.Debug("Stand-in camera: recording started");
        }

        public void StopRecordMovie()
        {
            Log.Debug("Stand-in camera: recording stopped");
        }

        public string GetProhibitionCondition(OperationEnum operationEnum)
        {
            return "";
        }

        public void TransferFile(object handle, string fileName)
        {
            File.WriteAllBytes(fileName, _photos[handle]);
            Log.Debug("Stand-in camera: photo " + handle + " saved to " + fileName);
        }

        public void DeleteObject(DeviceObject deviceObject)
        {
            _photos.TryRemove(deviceObject.Handle, out _);
            Log.Debug("Stand-in camera: photo " + deviceObject.Handle + " deleted");
        }

        public void ReleaseResurce(object handle)
        {
            Log.Debug("Stand-in camera: photo " + handle + " released");
        }

        private void Capture(string what)
        {
            object handle = Interlocked.Increment(ref _lastHandle);
            _photos[handle] = NextPicture();
            Log.Debug("Stand-in camera: " + what + ", photo " + handle);
            PhotoCaptured?.Invoke(new PhotoCapturedEventArgs { CameraDevice = this, Handle = handle });
        }

        private byte[] NextPicture()
        {
            return _scene[(uint)Interlocked.Increment(ref _seen) % _scene.Length];
        }
    }
}
