// The app's platform head for this machine: reads the settings, registers the app's platform
// services, creates the app and hands it to the phone stand-in (stubs/Phone).
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Phone;
using SQLite;
using Xamarin.Forms;

namespace RenriTec.Head
{
    public static class Program
    {
        public static void Main()
        {
            // Register and a factory for the App are handed to the host, whose loop then reads
            // from standard input and writes to standard output.
            var host = PhoneHost.Start(Register, () => new App());
            host.RunLoop(Console.In, Console.Out);
        }

        /// <summary>RENRITEC_API: the API domain; RENRITEC_DATA: the folder for the database and downloads.</summary>
        public static void Register()
        {
            // An unset RENRITEC_API keeps the domain App already holds.
            App.RestfulApiDomain = Environment.GetEnvironmentVariable("RENRITEC_API") ?? App.RestfulApiDomain;
            // Without RENRITEC_DATA the folder is renritec under the temp path; CreateDirectory
            // leaves an existing folder as it is, so restarts reuse the same database.
            var data = Environment.GetEnvironmentVariable("RENRITEC_DATA") ?? Path.Combine(Path.GetTempPath(), "renritec");
            Directory.CreateDirectory(data);
            // Each service is one shared instance, so every caller gets the same Database and its
            // cached connections.
            DependencyService.RegisterSingleton<ISQLite>(new Database(Path.Combine(data, "every.db3")));
            DependencyService.RegisterSingleton<IFolderPaths>(new Folders(Path.Combine(data, "Downloads")));
            DependencyService.RegisterSingleton<IVersion>(new AppVersion());
            DependencyService.RegisterSingleton<IProxyInfoProvider>(new NoProxy());
            DependencyService.RegisterSingleton<IPicturePicker>(new Gallery());
        }

        class Database : ISQLite
        {
            readonly string path;
            SQLiteConnection connection;
            SQLiteAsyncConnection connectionAsync;
            public Database(string path) => this.path = path;
            /// <summary>
            /// Opened on first call and reused after; the sync and async connections are separate
            /// objects on the same file.
            /// </summary>
            public SQLiteConnection GetConnection() => connection ??= new SQLiteConnection(path);
            public SQLiteAsyncConnection GetConnectionAsync() => connectionAsync ??= new SQLiteAsyncConnection(path);
        }

        class Folders : IFolderPaths
        {
            public Folders(string path) { Directory.CreateDirectory(path); DownloadsPath = path; }
            public string DownloadsPath { get; }
        }

        class AppVersion : IVersion
        {
            static readonly System.Version version = typeof(Program).Assembly.GetName().Version;
            /// <summary>
            /// Three parts of the assembly version, e.g. 1.4.2 from 1.4.2.7.
            /// </summary>
            public string Version => $"{version.Major}.{version.Minor}.{version.Build}";
            /// <summary>
            /// The fourth dot-separated part of the file version, e.g. 7 from 1.4.2.7.
            /// </summary>
            public string BuildNumber => typeof(Program).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version.Split('.')[3];
        }

        class NoProxy : IProxyInfoProvider
        {
            public WebProxy GetProxySettings() => null;
        }

        class Gallery : IPicturePicker
        {
            /// <summary>
            /// The picture comes from the phone host rather than a device gallery.
            /// </summary>
            public Task<Stream> GetImageStreamAsync() => PhoneHost.PickPictureAsync();
        }
    }
}
