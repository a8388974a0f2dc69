// Stands in for the NuGet package Xamarin.Plugin.FilePicker (namespaces Plugin.FilePicker and
// Plugin.FilePicker.Abstractions): the file picker. The file is the one the user names on the
// phone's screen (Phone.Screen.AskFile); no answer means the pick was cancelled.
using System.IO;
using System.Threading.Tasks;
using Phone;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker
{
    public static class CrossFilePicker
    {
        public static FilePickerImplementation Current { get; } = new FilePickerImplementation();
    }

    public sealed class FilePickerImplementation
    {
        /// <summary>The file picked, read whole, or null when the pick was cancelled.</summary>
        public async Task<FileData> PickFile()
        {
            var path = await Screen.AskFile("file");
            return path == null ? null : new FileData(Path.GetFileName(path), File.ReadAllBytes(path));
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        internal FileData(string fileName, byte[] dataArray)
        {
            FileName = fileName;
            DataArray = dataArray;
        }

        public string FileName { get; }

        public byte[] DataArray { get; }
    }
}
