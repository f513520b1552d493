/*
 * Builds a display record for one media file path. It classifies the file as Video, Audio, Image
 * or Other through SupportedVideoFormats, picks an icon glyph and brush, and derives an uppercase
 * extension label and a size text. The constructor starts a thumbnail load for images and videos
 * without awaiting it. When that load finishes, the bitmap is published through ImagePreviewSource
 * on the WPF dispatcher, and ObservableObject's change notification lets bound views update. Video
 * thumbnails are cached as JPEG files under the user's application-data folder, and FFmpegHelper
 * generates one only when the cached file is absent.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

using PeltaTix.Helpers;
using System.Threading.Tasks;

namespace PeltaTix.Views
{
    public class MediaItem : ObservableObject
    {
        private ImageSource? _imagePreviewSource;
        
        public string FilePath { get; }
        public string FileName { get; }
        public string MediaType { get; }
        public string TypeIcon { get; }
        public string DurationText { get; }
        public SolidColorBrush IconColor { get; }
        public string FileExtension { get; }

        /// <summary>
        /// Stays null until a thumbnail load succeeds. The private setter means only the loaders
        /// below assign it, and SetProperty raises PropertyChanged only when the value actually
        /// changes.
        /// </summary>
        public ImageSource? ImagePreviewSource
        {
            get => _imagePreviewSource;
            private set => SetProperty(ref _imagePreviewSource, value);
        }
        
        public MediaItem(string filePath)
        {
            FilePath = filePath;
            FileName = Path.GetFileName(filePath);
            // Includes the leading dot, for example ".mp4", and is empty when the path has no
            // extension.
            var ext = Path.GetExtension(filePath).ToLower();

            // The checks run in order, so a path accepted by more than one helper takes the first
            // matching category.
            if (SupportedVideoFormats.IsVideoFile(filePath))
            {
                MediaType = "Video";
                TypeIcon = "\uE714"; // Film icon
                IconColor = new SolidColorBrush(Color.FromRgb(0x2A, 0x4A, 0x7A));
            }
            else if (SupportedVideoFormats.IsAudioFile(filePath))
            {
                MediaType = "Audio";
                TypeIcon = "\uE8D6"; // Music icon
                IconColor = new SolidColorBrush(Color.FromRgb(0x2A, 0x5A, 0x3A));
            }
            else if (SupportedVideoFormats.IsImageFile(filePath))
            {
                MediaType = "Image";
                TypeIcon = "\uEB9F"; // Photo icon
                IconColor = new SolidColorBrush(Color.FromRgb(0x5A, 0x3A, 0x2A));
            }
            else
            {
                MediaType = "Other";
                TypeIcon = "\uE8A5"; // File icon
                IconColor = new SolidColorBrush(Color.FromRgb(0x3A, 0x2A, 0x5A));
            }

            // Strips the dot and uppercases, so ".mp4" becomes "MP4"; a path without an extension
            // shows "FILE".
            FileExtension = ext.Length > 1 ? ext.Substring(1).ToUpper() : "FILE";

            if (MediaType == "Image")
            {
                // The task is discarded because a constructor cannot await it; both loaders catch
                // their own exceptions, so a failure leaves the preview null.
                _ = LoadImageThumbnailAsync(filePath);
            }
            else if (MediaType == "Video")
            {
                _ = LoadVideoThumbnailAsync(filePath);
            }

            // Despite its name, this property ends up holding the file size text. A missing file
            // gives "--", and "--:--" remains only if FileInfo throws.
            DurationText = "--:--";
            try
            {
                var info = new FileInfo(filePath);
                DurationText = info.Exists ? FormatSize(info.Length) : "--";
            }
            catch { }
        }

        /// <summary>
        /// Decodes on the thread pool and assigns the result on the UI thread; any decode failure
        /// returns null and leaves the preview unset.
        /// </summary>
        private async Task LoadImageThumbnailAsync(string filePath)
        {
            try
            {
                // Decode the bitmap on a background thread
                var bitmap = await Task.Run(() =>
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(filePath);
                        bmp.DecodePixelWidth = 80; // Scale down to save memory
                        // OnLoad reads the whole file during EndInit, so the image file is not
                        // held open afterwards.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze(); // Allow cross-thread use
                        return bmp;
                    }
                    catch
                    {
                        return null;
                    }
                });

                // With no running WPF Application there is no dispatcher, and the decoded bitmap
                // is dropped.
                if (bitmap != null && System.Windows.Application.Current?.Dispatcher != null)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        ImagePreviewSource = bitmap;
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks up or creates a cached JPEG for the video, then decodes it on the UI thread and
        /// assigns it as the preview.
        /// </summary>
        private async Task LoadVideoThumbnailAsync(string filePath)
        {
            try
            {
                string thumbFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PX Recoder", "Thumbnails");
                if (!Directory.Exists(thumbFolder))
                {
                    Directory.CreateDirectory(thumbFolder);
                }

                // Hex-encodes the first 4 bytes of the SHA-256 of the lowercased path, giving 8
                // hex characters. Same-named videos in different folders get different cache
                // files, while paths that differ only in case share one.
                string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(filePath.ToLowerInvariant())), 0, 4);
                // For example, "clip.mp4" maps to "clip_" plus the 8 hex characters plus ".jpg"
                // inside the thumbnail folder.
                string thumbExt = System.IO.Path.Combine(thumbFolder, System.IO.Path.GetFileNameWithoutExtension(filePath) + "_" + hash + ".jpg");

                if (!File.Exists(thumbExt))
                {
                    // Generate the thumbnail using FFmpegHelper
                    await FFmpegHelper.GenerateThumbnailAsync(filePath, thumbExt);
                }

                // Checked again because generation may finish without producing the file, in which
                // case no preview is set.
                if (File.Exists(thumbExt))
                {
                    if (System.Windows.Application.Current?.Dispatcher != null)
                    {
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                var bmp = new BitmapImage();
                                bmp.BeginInit();
                                bmp.UriSource = new Uri(thumbExt);
                                bmp.CacheOption = BitmapCacheOption.OnLoad;
                                bmp.DecodePixelWidth = 90;
                                bmp.EndInit();
                                bmp.Freeze();
                                ImagePreviewSource = bmp;
                            }
                            catch { }
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses 1024-based units. For example, 1536 gives "1.5 KB" and 5,000,000 gives "4.8 MB";
        /// larger sizes stay in MB, and the decimal separator follows the current culture.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }
    }
}
