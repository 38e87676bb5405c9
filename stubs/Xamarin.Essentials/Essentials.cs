// Stand-in for the Xamarin.Essentials library: the phone's file system folders, share sheet and
// display, on a plain desktop. A share is printed as a line.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        /// <summary>A folder under the temp folder, created when asked for.</summary>
        public static string CacheDirectory
        {
            get
            {
                var path = Path.Combine(Path.GetTempPath(), "xamarin-essentials-cache");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
        public System.Drawing.Rectangle PresentationSourceBounds { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request)
        {
            Console.WriteLine($"share: {request.Title}: {request.File?.FullPath}");
            return Task.CompletedTask;
        }
    }

    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }
    }
}
