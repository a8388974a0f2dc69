// Stands in for the NuGet package Xam.Plugin.Media (namespaces Plugin.Media and
// Plugin.Media.Abstractions): the camera. A photo is the file the user names on the phone's
// screen (Phone.Screen.AskFile); no answer means the capture was cancelled. The photo is handed
// over as it is: size and quality options are not applied.
using System.IO;
using System.Threading.Tasks;
using Phone;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public sealed class MediaImplementation
    {
        public Task<bool> Initialize() => Task.FromResult(true);

        public bool IsCameraAvailable => true;

        public bool IsTakePhotoSupported => true;

        /// <summary>The photo taken, or null when the capture was cancelled.</summary>
        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            var path = await Screen.AskFile("camera");
            return path == null ? null : new MediaFile(path);
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Custom
    }

    public class StoreCameraMediaOptions
    {
        public string Name { get; set; }

        public PhotoSize PhotoSize { get; set; }

        public int CustomPhotoSize { get; set; }

        public int CompressionQuality { get; set; }
    }

    public class MediaFile
    {
        private readonly string path;

        internal MediaFile(string path)
        {
            this.path = path;
        }

        public Stream GetStream() => File.OpenRead(path);
    }
}
