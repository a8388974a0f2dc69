using System.IO;
using System.Net;
using System.Threading.Tasks;
using SQLite;

namespace RenriTec
{
    /// <summary>Platform code: both connections open the one database file.</summary>
    public interface ISQLite
    {
        SQLiteConnection GetConnection();
        SQLiteAsyncConnection GetConnectionAsync();
    }

    /// <summary>Platform code: the device's proxy, null when there is none.</summary>
    public interface IProxyInfoProvider
    {
        WebProxy GetProxySettings();
    }

    /// <summary>Platform code: the folder files are exported to.</summary>
    public interface IFolderPaths
    {
        string DownloadsPath { get; }
    }

    /// <summary>Platform code: the installed app's version.</summary>
    public interface IVersion
    {
        string Version { get; }
        string BuildNumber { get; }
    }

    /// <summary>Platform code: a picture from the gallery, null when the user cancels.</summary>
    public interface IPicturePicker
    {
        Task<Stream> GetImageStreamAsync();
    }

    /// <summary>Sent to the API as the app_id header.</summary>
    public enum ERestfulApp
    {
        GTArk = App.AppKey
    }
}
