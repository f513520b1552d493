using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AForge.Video.DirectShow;
using PeltaTix.Helpers;
using PeltaTix.Models;

namespace PeltaTix.Views
{
    /// <summary>
    /// The floating webcam bubble that is recorded with the screen. With a device index it opens that
    /// DirectShow camera itself; its frames go through CameraSourceModel.RawFrameCaptured to the view
    /// model, which colour-corrects them and hands them back through SetLiveFrame. With -1 it opens
    /// nothing and shows the phone frames it is given. Its position is bound to WebcamX/WebcamY.
    /// </summary>
    public partial class WebcamWindow : Window
    {
        private readonly object _cameraLock = new object();
        private CameraSourceModel _camera;
        private bool _stopped;

        public WebcamWindow(int deviceIndex)
        {
            InitializeComponent();
            Closed += (s, e) => StopCamera();
            if (deviceIndex >= 0)
            {
                // Listing the devices runs ffmpeg, so it stays off the UI thread.
                Task.Run(() => OpenCamera(deviceIndex));
            }
        }

        private void OpenCamera(int deviceIndex)
        {
            var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if (deviceIndex >= devices.Count) return;
            lock (_cameraLock)
            {
                if (_stopped) return;
                _camera = new CameraSourceModel
                {
                    Id = devices[deviceIndex].MonikerString,
                    Name = devices[deviceIndex].Name,
                    SourceType = "Local Hardware",
                    Type = CameraSourceType.Local,
                    IsOnline = true
                };
                _camera.IsStreamEnabled = true;
            }
        }

        public void StopCamera()
        {
            lock (_cameraLock)
            {
                _stopped = true;
                if (_camera != null) _camera.IsStreamEnabled = false;
                _camera = null;
            }
        }

        public void SetLiveFrame(ImageSource frame)
        {
            LiveImage.Source = frame;
        }

        public void ApplyFrameStyle(WebcamFrameType type, string customPath, string borderColor, double borderThickness, double glowIntensity)
        {
            double w = FrameContainer.Width;
            double h = FrameContainer.Height;
            WebcamFrameHelper.ApplyFrameStyle(type, FrameBorder, VectorFramePath, CustomFrameOverlay, customPath, w, h, borderColor, borderThickness, glowIntensity);
            VideoGrid.Clip = WebcamFrameHelper.CreateGeometry(type, w, h);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
