// Stand-in for the camera library CameraControl.Devices, which can't be had here.
using CameraControl.Devices.Classes;

namespace CameraControl.Devices
{
    /// <summary>
    /// The library's ICameraDevice declares many more members than these.
    /// </summary>
    public interface ICameraDevice
    {
        bool IsConnected { get; }
        bool CaptureInSdRam { get; set; }
        void AutoFocus();
        void CapturePhoto();
        void CapturePhotoNoAf();
        void StartLiveView();
        void StopLiveView();
        LiveViewData GetLiveViewImage();
        void StartRecordMovie();
        void StopRecordMovie();
        string GetProhibitionCondition(OperationEnum operationEnum);
        void TransferFile(object handle, string fileName);
        void DeleteObject(DeviceObject deviceObject);
        void ReleaseResurce(object handle);
    }
}
