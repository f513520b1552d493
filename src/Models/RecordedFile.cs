using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PeltaTix.Helpers;

namespace PeltaTix.Models
{
    /// <summary>
    /// One video or screenshot in the library. Details and thumbnail may arrive after the entry is
    /// shown, so every property raises change notifications.
    /// </summary>
    public partial class RecordedFile : ObservableObject
    {
        [ObservableProperty] private string _filePath = string.Empty;
        [ObservableProperty] private string _fileName = string.Empty;
        [ObservableProperty] private DateTime _creationTime;
        [ObservableProperty] private string _fileSize = string.Empty;
        [ObservableProperty] private string _duration = string.Empty;
        [ObservableProperty] private string _resolution = string.Empty;
        [ObservableProperty] private string _frameRate = string.Empty;
        [ObservableProperty] private string _codec = string.Empty;
        [ObservableProperty] private string _bitrate = string.Empty;
        [ObservableProperty] private ImageSource? _thumbnail;

        public bool IsVideo => SupportedVideoFormats.IsVideoFile(FilePath);
    }
}
