// The phone's platform for Xamarin.Forms, as an Android head provides it: the one UI thread with
// its SynchronizationContext (a queue), Device.PlatformServices (main thread, timers, the
// animation ticker, named sizes, opening a URI), Device.Info (a phone screen) and the system
// resources Application asks DependencyService for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    /// <summary>The UI thread: runs what is posted to it in order; calls idle each time its queue runs dry.</summary>
    internal sealed class UiThread : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();
        private readonly Thread thread;
        private readonly Action idle;
        private readonly Action<Exception> error;
        private bool running = true, stopped;
        private int operations, turns;

        public UiThread(Action idle, Action<Exception> error)
        {
            this.idle = idle;
            this.error = error;
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        /// <summary>The async void methods started on this thread and not finished yet.</summary>
        public int Operations => Volatile.Read(ref operations);

        /// <summary>How many posted items the thread has run.</summary>
        public int Turns => Volatile.Read(ref turns);

        public bool Idle
        {
            get { lock (queue) { return queue.Count == 0 && !running; } }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (queue)
            {
                if (!stopped)
                {
                    queue.Enqueue((d, state));
                    Monitor.Pulse(queue);
                }
            }
        }

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });

        public override void OperationStarted() => Interlocked.Increment(ref operations);

        public override void OperationCompleted() => Interlocked.Decrement(ref operations);

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs f on the UI thread and waits for its result.</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (IsCurrent)
            {
                return f();
            }
            var done = new TaskCompletionSource<T>();
            Post(_ =>
            {
                try
                {
                    done.SetResult(f());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }, null);
            return done.Task.GetAwaiter().GetResult();
        }

        public void Stop()
        {
            lock (queue)
            {
                stopped = true;
                Monitor.Pulse(queue);
            }
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            var worked = false;
            while (true)
            {
                (SendOrPostCallback d, object state) item = default;
                lock (queue)
                {
                    if (queue.Count == 0 && !worked && !stopped)
                    {
                        running = false;
                        Monitor.Wait(queue);
                        continue;
                    }
                    if (stopped)
                    {
                        return;
                    }
                    running = true;
                    if (queue.Count > 0)
                    {
                        item = queue.Dequeue();
                    }
                }
                worked = item.d != null;
                try
                {
                    if (worked)
                    {
                        Interlocked.Increment(ref turns);
                        item.d(item.state);
                    }
                    else
                    {
                        idle();
                    }
                }
                catch (Exception e)
                {
                    // An exception thrown by a posted item goes to error and the loop keeps
                    // running. On Android, an unhandled exception on the main thread ends the app.
                    error(e);
                }
            }
        }
    }

    /// <summary>Device.PlatformServices: an Android phone whose main thread is the UI thread.</summary>
    internal sealed class PlatformServices : IPlatformServices
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly UiThread ui;
        private readonly Action<string> notice;
        private readonly HashSet<Timer> timers = new HashSet<Timer>();

        public PlatformServices(UiThread ui, Action<string> notice)
        {
            this.ui = ui;
            this.notice = notice;
        }

        public bool IsInvokeRequired => !ui.IsCurrent;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// This is always Light here. Android reports the theme from the system's night mode
        /// setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => ui.Post(_ => action(), null);

        public Ticker CreateTicker() => new Ticks(ui);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>Android's text sizes in device-independent units.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Header: return 96;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken);
            return await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// This throws here. On Android, Xamarin.Forms returns the application's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("This phone has no isolated storage.");

        /// <summary>The phone would open the browser: the screen says so.</summary>
        public void OpenUriAction(Uri uri) => notice("opened in the browser: " + uri);

        /// <summary>Calls callback on the UI thread every interval while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => ui.Post(__ =>
            {
                if (callback())
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    lock (timers)
                    {
                        timers.Remove(timer);
                    }
                    timer.Dispose();
                }
            }, null));
            lock (timers)
            {
                timers.Add(timer);
            }
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => notice("the app quit");

        /// <summary>Views are not measured on this phone: every one asks for the same small size.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));

        /// <summary>The animation ticker: a 60 Hz timer on the UI thread while animations run.</summary>
        private sealed class Ticks : Ticker
        {
            private readonly UiThread ui;
            private Timer timer;

            public Ticks(UiThread ui)
            {
                this.ui = ui;
            }

            protected override void EnableTimer()
            {
                // This stub uses a fixed 16 ms timer and passes 16 as every step. Android's ticker
                // follows the display's animation frames.
                timer = new Timer(_ => ui.Post(__ => SendSignals(16), null), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }

    /// <summary>Device.Info: a 1080 x 1920 phone held upright.</summary>
    internal sealed class PhoneInfo : DeviceInfo
    {
        public PhoneInfo()
        {
            CurrentOrientation = DeviceOrientation.Portrait;
        }

        /// <summary>
        /// The screen size is fixed here. On Android, the pixel size and the scaling factor come
        /// from the display's metrics.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(1080 / ScalingFactor, 1920 / ScalingFactor);

        public override double ScalingFactor => 2.625;
    }

    /// <summary>The system's resources: this phone defines none.</summary>
    internal sealed class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// The dictionary is empty here. Android's provider fills it with the Device.Styles text
        /// styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
