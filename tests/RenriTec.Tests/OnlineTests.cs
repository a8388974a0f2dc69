/*
 * Checks the online sign-in against the stub API and the settings row that holds the tokens, the
 * current user and the current property. Also covers the drawer menu, whose row count tracks
 * whether someone is signed in, plus the switchboard, multisite and settings pages, token renewal
 * and log out. Each test starts its own AppRun, some with token lifetimes in seconds so that
 * tokens lapse during a Thread.Sleep. Assertions read both the screen text and App.Database, so a
 * pass means the page and the stored state agree.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RenriTec.Tests
{
    /// <summary>Issue 5: the Online module's sign-in, menu, switchboard, sites, settings, token renewal and log out.</summary>
    public class OnlineTests
    {
        const string Ben = "ben.okafor@harbourview.example", Anna = "anna.fletcher@harbourview.example";
        /// <summary>
        /// Card counts expected for each site from the stub's data; they recur after sign-in, site
        /// switching and renewal.
        /// </summary>
        const string HarbourCounts = "Activities | Overdue: 3 | 4 Weeks: 2 | 12 Weeks: 3", MillbrookCounts = "Activities | Overdue: 1 | 4 Weeks: 1 | 12 Weeks: 1";

        [Fact]
        public void SignInStoresTokensAndUserAndOpensTheSwitchboard()
        {
            using var run = new AppRun();
            var screen = run.SignIn(Ben, "wrong", "Invalid credentials!");
            // A wrong password clears the password entry and stores no current user.
            Assert.Contains("Entry txtUserPass: \"\"", screen);
            Assert.Null(App.Database.Settings_Get().CurrentUserKey);

            screen = run.SignIn(Ben, "Boiler-42", "== Switchboard ==");
            Assert.Contains(HarbourCounts, screen);
            var settings = App.Database.Settings_Get();
            // For the single-site account: user key 2, property key 1, and the full name made from
            // first and last names.
            Assert.Equal((2, 1, "Ben Okafor"), (settings.CurrentUserKey, settings.CurrentPropertyKey, settings.CurrentUserFullName));
            Assert.False(string.IsNullOrEmpty(settings.AccessToken) || string.IsNullOrEmpty(settings.RefreshToken));
            // Once signed in, the drawer grows from one row to seven.
            Assert.Contains("navigationDrawerList: 7 rows", run.Send("menu"));
        }

        [Fact]
        public void AdminLevelFiveIsRefusedAndLevelTenAllowedInTheFullApp()
        {
            using var run = new AppRun();
            // Admin level 5 is refused with a permission alert and nothing is stored, while level
            // 10 further down is let in.
            var screen = run.SignIn("dan.price@brightfix.example", "Spark-99", "You do not have permission to access this App.");
            Assert.Contains("Entry txtUserPass: \"\"", screen);
            Assert.Null(App.Database.Settings_Get().CurrentUserKey);
            // A new start still opens Login, so nothing from the refused attempt was kept.
            run.Start();
            Assert.Contains("== Login ==", run.Phone.Screen());

            run.SignIn("carla.diaz@harbourview.example", "Reception7", "== Switchboard ==");
            Assert.Equal(10, App.Database.Settings_Get().CurrentUserAdminLevel);
        }

        [Fact]
        public void StartWhileSignedInOpensTheFirstPageByMultisite()
        {
            using var run = new AppRun();
            run.SignIn(Ben, "Boiler-42", "== Switchboard ==");
            // A single-site user restarts onto the Switchboard, while the multi-site user below
            // restarts onto Multisite and gets an eighth drawer row.
            run.Start();
            Assert.Contains(HarbourCounts, run.WaitFor("== Switchboard =="));

            run.OpenMenu("Log out");
            run.SignIn(Anna, "Harbour2025", "== Multisite ==");
            run.Start();
            Assert.Contains("Millbrook Business Park", run.WaitFor("== Multisite =="));
            Assert.Contains("navigationDrawerList: 8 rows", run.Send("menu"));
        }

        [Fact]
        public void MenuEntriesOpenTheirPages()
        {
            using var run = new AppRun();
            run.SignIn(Anna, "Harbour2025", "== Multisite ==");
            run.Send("select 1");
            // Each pair is a drawer entry and text from the page it opens; Assets shows the
            // first-sync prompt because no sync has run, and Log out comes last so every earlier
            // entry runs signed in.
            foreach (var (entry, page) in new[] { ("Multisite", "== Multisite =="), ("Switchboard", "== Switchboard =="),
                ("Activities", "== Activities > Overdue =="), ("Issues", "== Issues > My =="), ("Assets", "First sync needed."),
                ("Sync", "== Sync =="), ("Settings", "== Settings =="), ("Log out", "== Login ==") })
            {
                Assert.Contains(page, run.OpenMenu(entry));
            }
        }

        [Fact]
        public void SwitchboardCardsShowCountsAndOpenTheirModules()
        {
            using var run = new AppRun();
            var screen = run.SignIn(Ben, "Boiler-42", "== Switchboard ==");
            Assert.Contains(HarbourCounts, screen);
            Assert.Contains("Issues | Issues: 3 | Cost: £415", screen);
            // Before any sync, the Assets card shows zeros and the prompt to sync.
            Assert.Contains("Assets | Count: 0 | Total value: £0 | Initial sync needed", screen);

            Assert.Contains("== Activities > Overdue ==", run.Send("select Activities"));
            run.OpenMenu("Switchboard");
            Assert.Contains("== Issues > My ==", run.Send("select Issues"));
            run.OpenMenu("Switchboard");
            Assert.Contains("First sync needed.", run.Send("select Assets"));

            // After the first sync the Assets card counts the local register and opens it.
            run.Send("tap Sync");
            screen = run.OpenMenu("Switchboard");
            Assert.Contains("Assets | Count: 13 | Total value: £3830", screen);
            Assert.DoesNotContain("Initial sync needed", screen);
            Assert.Contains("== Assets > Locations ==", run.Send("select Assets"));
        }

        [Fact]
        public void ChosenSiteIsCurrentAndSentAsPpk()
        {
            using var run = new AppRun();
            var screen = run.SignIn(Anna, "Harbour2025", "== Multisite ==");
            // Each site row joins that site's activity counts with its issue count and cost.
            Assert.Contains("Harbour View House | Overdue: 3 | 4 Weeks: 2 | 12 Weeks: 3 | Issues: 3 | Cost: £415", screen);
            Assert.Contains("Millbrook Business Park | Overdue: 1 | 4 Weeks: 1 | 12 Weeks: 1 | Issues: 1 | Cost: £300", screen);

            // A partial name is enough to pick the matching site.
            screen = run.Send("select Millbrook");
            Assert.Contains(MillbrookCounts, screen);
            Assert.Contains("Issues | Issues: 1 | Cost: £300", screen);
            Assert.Contains("Label: Millbrook Business Park", run.OpenMenu("Settings"));
            // The chosen site is stored as key 2, and Settings shows its name.
            Assert.Equal(2, App.Database.Settings_Get().CurrentPropertyKey);
            // A new issue on the chosen site is assigned to that site's default user.
            run.OpenMenu("Issues");
            Assert.Contains("Picker pkrAssignTo: emma.shaw@millbrook.example ", run.Send("tab New"));
        }

        [Fact]
        public void SettingsShowUpdateKeepTorchAndExportTheDatabase()
        {
            // stubs/Api's seed with its newer release published.
            using var run = new AppRun(AppRun.Seed(seed => seed["Releases"][1]["Published"] = true));
            run.SignIn(Ben, "Boiler-42", "== Switchboard ==");

            var screen = run.OpenMenu("Settings");
            Assert.Contains("Label lblVersion: Version 1.0.0", screen);
            Assert.Contains("Label: (1)", screen);
            Assert.Contains("Label lblNewVersion:  (new version 1.1.0 available)", screen);
            Assert.Contains("Label lblNewVersionUpdate: Please update the app.", screen);
            Assert.Contains("Switch chbTourchOnDefault: on", screen);
            Assert.Contains("Switch chbTourchOnDefault: off", run.Send("toggle chbTourchOnDefault"));

            // The first four taps on the version label leave the export button hidden, and the
            // fifth shows it.
            for (var i = 0; i < 4; i++) Assert.DoesNotContain("btnExportDb", run.Send("tap lblVersion"));
            Assert.Contains("Button btnExportDb", run.Send("tap lblVersion"));
            // The path is shown from past its first digits-and-slash, as on Android storage paths.
            Assert.Matches(@"Downloads/every\.\S+\.backup\.db", run.Send("tap btnExportDb"));
            run.Send("answer OK");
            // The export leaves a non-empty every.*.backup.db under run.Data's Downloads folder;
            // Single fails if more than one file matches.
            Assert.True(new FileInfo(Directory.GetFiles(Path.Combine(run.Data, "Downloads"), "every.*.backup.db").Single()).Length > 0);

            // A new start with a newer release opens Settings; the torch choice is kept.
            run.Start();
            screen = run.WaitFor("Please update the app.");
            Assert.Contains("== Settings ==", screen);
            Assert.Contains("Switch chbTourchOnDefault: off", screen);
        }

        [Fact]
        public void ExpiredTokenIsRenewedAndARefusedRefreshLogsOff()
        {
            // Access tokens live 2 seconds and refresh tokens 8, so the 3-second sleep lapses only
            // the access token, and the later 6-second sleep (9 seconds in all) lapses the refresh
            // token too.
            using var run = new AppRun("--token-lifetime", "2", "--refresh-lifetime", "8");
            run.SignIn(Ben, "Boiler-42", "== Switchboard ==");
            var token = App.Database.Settings_Get().AccessToken;

            Thread.Sleep(3000);
            // After expiry the page still loads, because the token is renewed without the user
            // seeing it and a new one is stored.
            Assert.Contains(HarbourCounts, run.Send("refresh"));
            Assert.NotEqual(token, App.Database.Settings_Get().AccessToken);

            Thread.Sleep(6000);
            var screen = run.Send("refresh");
            // The refused refresh drops to Login with no error text, a single drawer row and no
            // current user.
            Assert.Contains("== Login ==", screen);
            Assert.DoesNotContain("error", screen);
            Assert.Contains("navigationDrawerList: 1 rows", run.Send("menu"));
            Assert.Null(App.Database.Settings_Get().CurrentUserKey);
        }

        [Fact]
        public void RenewalKeepsTheChosenSite()
        {
            // Only the access token is shortened, and the switch to site 2 must outlast its
            // renewal.
            using var run = new AppRun("--token-lifetime", "2");
            run.SignIn(Anna, "Harbour2025", "== Multisite ==");
            run.Send("select Millbrook");
            Thread.Sleep(3000);
            Assert.Contains(MillbrookCounts, run.OpenMenu("Switchboard"));
            Assert.Equal((2, "Millbrook Business Park"), (App.Database.Settings_Get().CurrentPropertyKey, App.Database.Settings_Get().CurrentPropertyName));
        }

        [Fact]
        public void RenewalIsTriedOnceThenLogsOff()
        {
            // Every access token is expired when issued: the renewed one fails too.
            using var run = new AppRun("--token-lifetime", "0");
            // Sign-in ends with the user-details alert on the Login page rather than retrying
            // renewal again.
            var screen = run.SignIn(Ben, "Boiler-42", "Not able to retrieve user details");
            Assert.Contains("== Login ==", screen);
            run.Send("answer OK");
            Assert.Null(App.Database.Settings_Get().CurrentUserKey);
            Assert.Contains("navigationDrawerList: 1 rows", run.Send("menu"));
        }

        [Fact]
        public void LogOutWipesLocalDataAndShowsTheLoginMenu()
        {
            using var run = new AppRun();
            run.SignIn(Ben, "Boiler-42", "== Switchboard ==");
            run.OpenMenu("Activities");
            run.OpenMenu("Issues");
            run.OpenMenu("Sync");
            run.Send("tap Sync");
            // The sync fills issues, activity types and property 1's assets, so the wipe below has
            // rows to remove.
            Assert.NotEmpty(App.Database.Issues_All());
            Assert.NotEmpty(App.Database.ActivityType_Search(null));
            Assert.NotEmpty(App.Database.Assets_GetAll(1));

            Assert.Contains("== Login ==", run.OpenMenu("Log out"));
            Assert.Contains("navigationDrawerList: 1 rows", run.Send("menu"));
            Assert.Null(App.Database.Settings_Get().CurrentUserKey);
            // Log out empties these tables as well as clearing the settings row.
            Assert.Empty(App.Database.Issues_All());
            Assert.Empty(App.Database.ActivityType_Search(null));
            Assert.Empty(App.Database.Assets_GetAll(1));
            // After log out, a new start opens Login again.
            run.Start();
            Assert.Contains("== Login ==", run.Phone.Screen());
        }
    }
}
