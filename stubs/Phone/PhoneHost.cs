// The phone that runs a Xamarin.Forms app here: sets up Xamarin.Forms as an Android head does,
// runs the app on one UI thread, shows its pages as text and takes typed commands (touch, keys,
// camera, files). The screen is in PhoneHost.Screen.cs, the commands in PhoneHost.Commands.cs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Hooks = Phone.Screen;

namespace Phone
{
    public sealed partial class PhoneHost
    {
        private static PhoneHost current;
        private readonly object sync = new object();
        private readonly UiThread ui;
        private readonly List<object> dialogs = new List<object>();
        private readonly List<string> notices = new List<string>();
        private List<Page> shown = new List<Page>();
        private (string What, TaskCompletionSource<string> Answer)? fileRequest;
        private Task background = Task.CompletedTask;

        private PhoneHost()
        {
            ui = new UiThread(OnIdle, e =>
            {
                Console.Error.WriteLine("Unhandled exception on the UI thread: " + e);
                Notice("error: " + e.GetType().Name + ": " + e.Message);
            });
        }

        public Application App { get; private set; }

        /// <summary>
        /// Sets up Xamarin.Forms as an Android head does, then on the UI thread calls register,
        /// creates the app, shows its main page and starts it (OnStart); returns once the UI settled.
        /// </summary>
        public static PhoneHost Start(Action register, Func<Application> createApp)
        {
            current?.Stop();
            var host = current = new PhoneHost();
            Device.PlatformServices = new PlatformServices(host.ui, host.Notice);
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Ticker.SetDefault(null);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            Hooks.AskFile = host.AskFile;
            MessagingCenter.Subscribe<Page, AlertArguments>(host, Page.AlertSignalName, (page, alert) => host.Open(alert));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(host, Page.ActionSheetSignalName, (page, sheet) => host.Open(sheet));
            host.ui.Invoke(() =>
            {
                register();
                host.App = createApp();
                host.Mark();
                host.App.SendStart();
                return 0;
            });
            host.Settle();
            return host;
        }

        /// <summary>Runs one typed command, waits until the UI settles and returns the screen.</summary>
        public string Send(string command)
        {
            lock (sync)
            {
                notices.Clear();
            }
            var message = ui.Invoke(() => Run(command.Trim()));
            if (message != null)
            {
                Notice(message);
            }
            Settle();
            return Screen();
        }

        /// <summary>The screen as text.</summary>
        public string Screen() => ui.Invoke(Render);

        /// <summary>Polls the screen until it contains text; throws TimeoutException (with the screen) after timeoutMs.</summary>
        public string WaitFor(string text, int timeoutMs = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                var screen = Screen();
                if (screen.Contains(text))
                {
                    return screen;
                }
                if (clock.ElapsedMilliseconds > timeoutMs)
                {
                    throw new TimeoutException($"\"{text}\" is not on the screen after {timeoutMs} ms. The screen:\n{screen}");
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>Prints the screen, then runs each input line as a command and prints the screen, until "quit" or the end of input.</summary>
        public void RunLoop(TextReader input, TextWriter output)
        {
            output.WriteLine(Screen());
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0)
                {
                    output.WriteLine("> " + line.Trim());
                    output.WriteLine(Send(line));
                }
            }
            Stop();
        }

        /// <summary>The gallery: the picture is the file the user names on the screen, null when cancelled.</summary>
        public static async Task<Stream> PickPictureAsync()
        {
            var path = await Hooks.AskFile("gallery");
            return path == null ? null : new MemoryStream(File.ReadAllBytes(path));
        }

        public void Stop()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            ui.Stop();
        }

        private void Notice(string text)
        {
            lock (sync)
            {
                notices.Add(text);
            }
        }

        private void Open(object dialog)
        {
            lock (sync)
            {
                dialogs.Add(dialog);
            }
        }

        private Task<string> AskFile(string what)
        {
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (sync)
            {
                fileRequest?.Answer.TrySetResult(null);
                fileRequest = (what, answer);
            }
            return answer.Task;
        }

        private bool WaitingForUser
        {
            get { lock (sync) { return dialogs.Count > 0 || fileRequest != null; } }
        }

        /// <summary>
        /// Waits until the UI queue is idle and no app work is pending (async handlers running, a
        /// loading message, a camera feed) for a short moment, or the user is asked something; at most 10 s.
        /// </summary>
        private void Settle()
        {
            var clock = Stopwatch.StartNew();
            var quietSince = -1L;
            var turns = -1;
            while (clock.ElapsedMilliseconds < 10000)
            {
                var quiet = ui.Idle && background.IsCompleted && (WaitingForUser || (ui.Operations == 0 && Hooks.Loading == null));
                if (!quiet || turns != ui.Turns)
                {
                    turns = ui.Turns;
                    quietSince = -1;
                }
                else if (quietSince < 0)
                {
                    quietSince = clock.ElapsedMilliseconds;
                }
                else if (clock.ElapsedMilliseconds - quietSince >= 150)
                {
                    return;
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>The page on top: the top modal page, else the main page.</summary>
        private Page Top => App.NavigationProxy.ModalStack.LastOrDefault() ?? App.MainPage;

        /// <summary>The pages shown, outermost first: the top page, then through master/detail, navigation and tabs.</summary>
        private List<Page> Chain()
        {
            var chain = new List<Page>();
            for (var page = Top; page != null; page = page is FlyoutPage md ? (md.IsPresented ? md.Flyout : md.Detail) : (page as IPageContainer<Page>)?.CurrentPage)
            {
                chain.Add(page);
            }
            return chain;
        }

        /// <summary>
        /// What the platform does after each turn of the UI thread: every page the app holds is
        /// platform-enabled (so its alerts reach the screen), and the pages that came into view
        /// appear, those that left it disappear.
        /// </summary>
        private void OnIdle()
        {
            if (App == null)
            {
                return;
            }
            Mark();
            var now = new List<Page>();
            Appear(Top, now);
            var before = shown;
            shown = now;
            foreach (var page in before.Except(now).Reverse())
            {
                page.SendDisappearing();
            }
            foreach (var page in now.Except(before))
            {
                page.SendAppearing();
            }
        }

        /// <summary>Marks every page the app holds platform-enabled.</summary>
        private void Mark()
        {
            var roots = new List<Page> { App.MainPage };
            roots.AddRange(App.NavigationProxy.ModalStack);
            foreach (var page in roots.SelectMany(Pages))
            {
                page.IsPlatformEnabled = true;
            }
        }

        private static IEnumerable<Page> Pages(Page page) =>
            page == null ? Enumerable.Empty<Page>() : new[] { page }.Concat(page.LogicalChildren.OfType<Page>().SelectMany(Pages));

        /// <summary>A page in view and the pages in view inside it (both flyout and detail, as on a phone's drawer).</summary>
        private static void Appear(Page page, List<Page> into)
        {
            if (page == null)
            {
                return;
            }
            into.Add(page);
            if (page is FlyoutPage md)
            {
                Appear(md.Flyout, into);
                Appear(md.Detail, into);
            }
            else
            {
                Appear((page as IPageContainer<Page>)?.CurrentPage, into);
            }
        }
    }
}
