using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Phone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenriTec.Tests
{
    /// <summary>
    /// One run of the program as the README starts it: stubs/Api on 127.0.0.1 with a free port and
    /// its seed, and the app started through the head's registration on the phone stand-in.
    /// </summary>
    public sealed class AppRun : IDisposable
    {
        public PhoneHost Phone { get; private set; }
        public string Api { get; }
        public string Data { get; } = Directory.CreateTempSubdirectory("renritec-test").FullName;
        readonly string[] apiArgs;
        Process server;

        public AppRun(params string[] apiArgs)
        {
            this.apiArgs = apiArgs;
            Api = $"http://127.0.0.1:{FreePort()}";
            StartApi();
            Environment.SetEnvironmentVariable("RENRITEC_API", Api);
            Environment.SetEnvironmentVariable("RENRITEC_DATA", Data);
            Start();
        }

        /// <summary>Starts stubs/Api on the run's address, as at the start or back after StopApi.</summary>
        public void StartApi()
        {
            var port = new Uri(Api).Port;
            var bin = AppContext.BaseDirectory.Replace(Path.Combine("tests", "RenriTec.Tests"), Path.Combine("stubs", "Api"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { Path.Combine(bin, "Api.dll"), "--urls", Api, "--seed", Path.Combine(AppContext.BaseDirectory, "seed.json") })
                start.ArgumentList.Add(a);
            foreach (var a in apiArgs) start.ArgumentList.Add(a);
            server = Process.Start(start);
            server.OutputDataReceived += (s, e) => { };
            server.ErrorDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            for (var i = 0; !Reachable(port); i++)
            {
                if (i > 200 || server.HasExited) throw new InvalidOperationException("stubs/Api did not start");
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>Starts the app afresh on the same data folder, as a new process would.</summary>
        public void Start()
        {
            Phone?.Stop();
            foreach (var f in typeof(App).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (!f.IsLiteral && !f.FieldType.IsValueType) f.SetValue(null, null);
            Phone = PhoneHost.Start(Head.Program.Register, () => new App());
        }

        /// <summary>Stops stubs/Api, as a server that goes away while the app runs.</summary>
        public void StopApi()
        {
            server.Kill(true);
            server.WaitForExit();
        }

        public string Send(string command) => Phone.Send(command);
        public string WaitFor(string text) => Phone.WaitFor(text);

        /// <summary>Opens the side menu and taps one of its entries.</summary>
        public string OpenMenu(string entry)
        {
            Send("menu");
            return Send("select " + entry);
        }

        /// <summary>Signs in through the login page and waits for the first page after it.</summary>
        public string SignIn(string user, string password, string expect)
        {
            Send($"type txtUserName {user}");
            Send($"type txtUserPass {password}");
            Send("tap Login");
            return WaitFor(expect);
        }

        /// <summary>The --seed arguments of stubs/Api's seed with a change of the test's own; the run deletes the file.</summary>
        public static string[] Seed(Action<JObject> change)
        {
            var seed = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
            change(seed);
            var path = Path.GetTempFileName();
            File.WriteAllText(path, seed.ToString());
            return new[] { "--seed", path };
        }

        /// <summary>A small picture in the data folder, for the camera, file picker or gallery.</summary>
        public string Picture(string name)
        {
            var path = Path.Combine(Data, name);
            File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
            return path;
        }

        public void Dispose()
        {
            Phone?.Stop();
            try { server.Kill(true); } catch (InvalidOperationException) { }
            try { Directory.Delete(Data, true); } catch (IOException) { }
            for (var i = 0; i + 1 < apiArgs.Length; i++)
                if (apiArgs[i] == "--seed") File.Delete(apiArgs[i + 1]);
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static bool Reachable(int port)
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return true; }
            catch (SocketException) { return false; }
        }
    }
}
