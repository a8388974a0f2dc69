/*
 * Drives the app's older pages through AppRun, a scripted phone that takes text commands and
 * returns the rendered screen as text. Each test checks that screen and also the rows left in the
 * app's SQLite file. OnPhone seeds rows before a step, as an earlier sync would, and Stored reads
 * a whole table back afterwards. OlderSignIn taps News, then the toolbar Login, then signs in, in
 * that order, because the older sign-in is reached only through News. Each test builds its own
 * AppRun in a using block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using Xunit;
using ZENRIREN.XRest.Models;

namespace RenriTec.Tests
{
    /// <summary>The older pages, reached from the login page's News button: News, the older sign-in, property choice, menu, switchboard, activities, local issues, log off.</summary>
    public class LegacyTests
    {
        /// <summary>
        /// Anna's account is linked to two properties and Ben's to one; the log-off test relies on
        /// that difference.
        /// </summary>
        const string Ben = "ben.okafor@harbourview.example", Anna = "anna.fletcher@harbourview.example";

        /// <summary>Rows already on the phone (as an earlier sync leaves them) in the app's database.</summary>
        static void OnPhone(AppRun run, params object[] rows)
        {
            // Opens the same every.db3 file under run.Data that the app reads, so rows written
            // here are what the app finds; the using disposes the connection before the app acts
            // again.
            using var db = new SQLiteConnection(Path.Combine(run.Data, "every.db3"));
            foreach (var row in rows)
            {
                // InsertOrReplace matches on each row's primary key, so seeding a key already
                // stored overwrites that row instead of failing as a duplicate.
                db.InsertOrReplace(row);
            }
        }

        /// <summary>
        /// T needs a parameterless constructor because sqlite-net builds each row object itself
        /// when reading the table.
        /// </summary>
        static List<T> Stored<T>(AppRun run) where T : new()
        {
            using var db = new SQLiteConnection(Path.Combine(run.Data, "every.db3"));
            // ToList reads every row before the using disposes the connection; returning the lazy
            // table query would read it after the connection is closed.
            return db.Table<T>().ToList();
        }

        /// <summary>News, then the older Login from its toolbar, then the older sign-in.</summary>
        static string OlderSignIn(AppRun run, string user, string password, string expect)
        {
            run.Send("tap News");
            run.Send("tap Login");
            // The expected text is passed on for SignIn to wait for, and the screen it returns is
            // what callers assert on.
            return run.SignIn(user, password, expect);
        }

        /// <summary>
        /// Logger 3, category 1 and status 5 are fixed, so tests vary only key, text, property and
        /// owner; property decides the All tab and owner the My tab.
        /// </summary>
        static XIssue Issue(int key, string title, string description, int property, int owner) => new XIssue
        {
            IssueKey = key, Title = title, Description = description, PropertyKey = property, CurrentOwnerKey = owner,
            LoggedByKey = 3, CategoryKey = 1, StatusKey = 5
        };

        [Fact]
        public void NewsListsItsTableSignedOut()
        {
            using var run = new AppRun();
            // The news row is seeded with nobody signed in, so the list can only come from the
            // local table.
            OnPhone(run, new XNews { NewsKey = 1, Title = "Lift service", Description = "The lift is serviced on Monday." });
            var screen = run.Send("tap News");
            // While signed out, the toolbar offers only Login and News.
            Assert.Contains("Toolbar: [Login] [News]", screen);
            Assert.Contains("listView: 1 rows", screen);
            // Each row reads as title, a dash, then description.
            Assert.Contains("Lift service - The lift is serviced on Monday.", screen);
        }

        [Fact]
        public void OlderSignInStoresTheUserAndItsPropertiesWithItsOwnPropertyCurrent()
        {
            using var run = new AppRun();
            // A password field left untouched is refused as a wrong one.
            run.Send("tap News");
            run.Send("tap Login");
            run.Send($"type txtUserName {Anna}");
            run.Send("tap Login");
            run.WaitFor("Incorrect user name or password");
            // After the refusal, no user row carries the current flag.
            Assert.Null(Stored<XUser>(run).FirstOrDefault(u => u.CurrentlyLoggedIn));

            run.Send("type txtUserPass Harbour2025");
            run.Send("tap Login");
            // The second tap reuses the user name typed earlier; the list shows the account's two
            // properties once sign-in completes.
            var screen = run.WaitFor("listView: 2 rows");
            Assert.Contains("Harbour View House", screen);
            Assert.Contains("Millbrook Business Park", screen);
            var user = Stored<XUser>(run).FirstOrDefault(u => u.CurrentlyLoggedIn);
            // The stored user carries the key, first name and GUID returned at sign-in.
            Assert.Equal((1, "Anna", "0b6e3f52-1d7a-4c9e-a2b8-5f4d3c2e1a11"), (user.UserKey, user.FirstName, user.GUID));
            // Property key 1, the account's own, is flagged current straight after sign-in, not
            // the last property listed.
            Assert.Equal(1, Stored<XProperty>(run).Single(p => p.CurrentlyLoggedIn).PL1Key);
            // There is one link row per property the user may open; the keys are sorted so storage
            // order does not matter.
            Assert.Equal(new[] { 1, 2 }, Stored<XUserPropertyLink>(run).Where(l => l.UserKey == 1).Select(l => l.PropertyKey).OrderBy(k => k));

            // A new start while signed in: the older pages find the stored user.
            run.Start();
            // Once a user is found, the toolbar grows from Login and News to the full set of
            // entries.
            Assert.Contains("Toolbar: [Home] [Activities] [Issues] [News] [Change property] [Log off]", run.Send("tap News"));
        }

        [Fact]
        public void SwitchPropertyMakesTheChosenOneCurrentAndOpensTheOlderMenu()
        {
            using var run = new AppRun();
            // Issue 11 is on property 1 and issue 13 on property 2, so after the switch only issue
            // 13 may show under All.
            OnPhone(run, Issue(11, "Leaking tap", "Kitchen tap drips", 1, 2), Issue(13, "Gate stuck", "Car park gate", 2, 5));
            OlderSignIn(run, Anna, "Harbour2025", "Millbrook Business Park");
            var screen = run.Send("select Millbrook Business Park");
            Assert.Contains("Toolbar: [Home] [Activities] [Issues] [News] [Change property] [Log off]", screen);
            Assert.Contains("Issues | My Issues: 3", screen);
            // Choosing the second property moves the CurrentlyLoggedIn flag to key 2.
            Assert.Equal(2, Stored<XProperty>(run).Single(p => p.CurrentlyLoggedIn).PL1Key);

            screen = run.Send("menu");
            // The older drawer has four entries, and the third is the property switch.
            Assert.Contains("navigationDrawerList: 4 rows", screen);
            Assert.Contains("3.  Switch property", screen);
            run.Send("back");
            run.Send("tap Issues");
            // The All tab label carries its count: (1) is the single issue on property 2.
            screen = run.Send("tab All (1)");
            Assert.Contains("Gate stuck", screen);
            Assert.DoesNotContain("Leaking tap", screen);

            // After a new start the property read from the database is the one cleared.
            run.Start();
            run.Send("tap News");
            run.Send("tap Change property");
            run.Send("select Harbour View House");
            // Single would throw if both property rows were still flagged, so this also proves key
            // 2 was cleared.
            Assert.Equal(1, Stored<XProperty>(run).Single(p => p.CurrentlyLoggedIn).PL1Key);
        }

        [Fact]
        public void OlderSwitchboardCardsAndActivitiesListsSearchInfoAndTabs()
        {
            using var run = new AppRun();
            OlderSignIn(run, Ben, "Boiler-42", "Harbour View House");
            // Selects the first listed property by its number.
            var screen = run.Send("select 1");
            Assert.Contains("listView: 3 rows", screen);
            Assert.Contains("Activities | Overdue: 2 | 4 Weeks: 6 | 12 Weeks: 10", screen);
            Assert.Contains("Contracts", screen);

            screen = run.Send("select Activities");
            Assert.Contains("Tabs: *Overdue* | Weekly", screen);
            Assert.Contains("listView: 4 rows", screen);
            // The search text narrows the Overdue list from 4 rows to the one matching BCP.
            screen = run.Send("type SearchBar BCP");
            Assert.Contains("listView: 1 rows", screen);
            Assert.Contains("BCP review", screen);
            // Info 1 opens an alert for the first row, and the next command answers it to dismiss
            // it.
            Assert.Contains("Alert \"Info\": Review and update BCP", run.Send("tap Info 1"));
            run.Send("answer OK");

            screen = run.Send("tab Weekly");
            Assert.Contains("Display Energy Certificate", screen);
            // Edit 2 opens the second Weekly row, whose History tab holds four entries.
            run.Send("tap Edit 2");
            screen = run.Send("tab History");
            Assert.Contains("== Portable Appliance Testing > History ==", screen);
            Assert.Contains("listView: 4 rows", screen);
            run.Send("back");
            run.Send("back");
            // No issues were seeded in this test, so both tab counts are zero.
            Assert.Contains("Tabs: *My (0)* | All (0)", run.Send("select Issues"));
        }

        [Fact]
        public void OlderIssuesListsSearchEditAndHistory()
        {
            using var run = new AppRun();
            // Category 9 is not seeded, so this issue has a category the phone does not know.
            var uncategorised = Issue(14, "Lift noise", "Lift hums", 1, 3);
            uncategorised.CategoryKey = 9;
            // Only category 1 and user 3 are seeded beside the issues; response 21 belongs to
            // issue 11 and gives it one history entry.
            OnPhone(run, new XIssueCategory { CategoryKey = 1, Name = "Plumbing", PropertyKey = 1 },
                new XUser { UserKey = 3, Email = "carla.diaz@harbourview.example", FirstName = "Carla", LastName = "Diaz", PropertyKey = 1 },
                Issue(11, "Leaking tap", "Kitchen tap drips", 1, 2), Issue(12, "Broken window", "Lobby window cracked", 1, 3),
                Issue(13, "Gate stuck", "Car park gate", 2, 5), uncategorised,
                new XIssueResponse { IssueResponseKey = 21, IssueKey = 11, Response = "Issue logged by Carla Diaz", StatusKey = 5 });
            OlderSignIn(run, Ben, "Boiler-42", "Harbour View House");
            run.Send("select 1");
            var screen = run.Send("select Issues");
            // My counts issues owned by key 2 (only 11), and All counts the three on property 1,
            // leaving out 13 on property 2.
            Assert.Contains("Tabs: *My (1)* | All (3)", screen);
            Assert.Contains("Leaking tap - Kitchen tap drips", screen);

            // An issue whose category is not on the phone asks for one instead of saving.
            run.Send("tab All (3)");
            run.Send("select Lift noise");
            Assert.Contains("Alert \"Missing fields\": Category field is not set.", run.Send("tap Save"));
            run.Send("answer OK");
            run.Send("back");

            screen = run.Send("type SearchBar Gate");
            // Gate stuck is on property 2, so a search for it finds nothing on property 1.
            Assert.Contains("All (0)", screen);
            screen = run.Send("type SearchBar window");
            // The My count stays 1 while All drops to the single window match, and All stays the
            // selected tab.
            Assert.Contains("Tabs: My (1) | *All (1)*", screen);
            screen = run.Send("select Broken window");
            // The logged-by entry shows user 3's full name, built from the seeded user row.
            Assert.Contains("Entry txtLoggedBy: \"Carla Diaz\"", screen);
            // The picker shows the current owner first, then the bracketed choices.
            Assert.Contains("Picker pkrAssignTo: carla.diaz@harbourview.example  [ben.okafor@harbourview.example | carla.diaz@harbourview.example]", screen);
            Assert.Contains("Picker pkrCategories: Plumbing", screen);
            screen = run.Send("tab History");
            Assert.Contains("Label lblEmpty: No history yet", screen);

            run.Send("tab Details");
            // Typing nothing empties the title entry and the description editor, so both trip the
            // missing-field check.
            run.Send("type Entry ");
            run.Send("type Editor ");
            screen = run.Send("tap Save");
            // Both missing fields come in one alert, one per line; carriage returns are stripped
            // so the check holds with either line ending.
            Assert.Contains("Alert \"Missing fields\": Title field is not set.\nDescription field is not set.", screen.Replace("\r", ""));
            run.Send("answer OK");
            run.Send("type Entry Cracked lobby window");
            run.Send("type Editor Glass split");
            run.Send("pick pkrAssignTo ben.okafor@harbourview.example");
            screen = run.Send("tap Save");
            Assert.Contains("Cracked lobby window - Glass split", screen);
            var saved = Stored<XIssue>(run).First(i => i.IssueKey == 12);
            // Picking the email sets owner key 2, keeps logger 3 and marks the row IsUpdated.
            Assert.Equal((2, 3, true), (saved.CurrentOwnerKey, saved.LoggedByKey, saved.IsUpdated));

            run.Send("back");
            run.Send("select Issues");
            run.Send("select Leaking tap");
            // Once a response exists, the History tab label carries its count.
            screen = run.Send("tab History (1)");
            Assert.Contains("Issue logged by Carla Diaz", screen);
            Assert.DoesNotContain("lblEmpty", screen);
        }

        [Fact]
        public void LogOffFromTheToolbarThenAnotherUserSeesOnlyItsProperties()
        {
            using var run = new AppRun();
            OlderSignIn(run, Anna, "Harbour2025", "Millbrook Business Park");
            run.Send("select 1");
            var screen = run.Send("tap Log off");
            Assert.Contains("== Login ==", screen);
            // Log off clears the current flag on both the user rows and the property rows.
            Assert.Null(Stored<XUser>(run).FirstOrDefault(u => u.CurrentlyLoggedIn));
            Assert.Null(Stored<XProperty>(run).FirstOrDefault(p => p.CurrentlyLoggedIn));

            screen = OlderSignIn(run, Ben, "Boiler-42", "Harbour View House");
            // Only the one linked property is listed for the second account, not the other
            // account's two.
            Assert.Contains("listView: 1 rows", screen);
            Assert.DoesNotContain("Millbrook", screen);
        }
    }
}
