using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RenriTec.Tests
{
    /// <summary>
    /// Issue 6: the online Activities module driven from the menu as ben.okafor (level 20) of
    /// stubs/Api's seed, whose dates the server moves to today: Emergency lighting check (key 2, monthly)
    /// is due today-10, Legionella water temperature check (key 5, monthly, linked to issue 1
    /// "Leaking tap") today-3; weekly: Fire alarm weekly test (today-2), Car park lighting (today+3).
    /// </summary>
    public class ActivitiesTests
    {
        /// <summary>
        /// Today is read once, when the class is first used, so every expected date in a run is
        /// worked out from the same day.
        /// </summary>
        static readonly DateTime Today = DateTime.Today;
        /// <summary>
        /// Two-digit day, short month name and four-digit year: the form in which list rows and
        /// completion notes show a date.
        /// </summary>
        static string D(DateTime d) => d.ToString("dd MMM yyyy");
        /// <summary>
        /// The form in which the date pickers appear on screen and in which the "date" command
        /// takes a new value.
        /// </summary>
        static string Ymd(DateTime d) => d.ToString("yyyy-MM-dd");

        /// <summary>
        /// apiArgs go to stubs/Api unchanged, for example the --seed pair from AppRun.Seed. The
        /// asserts fail fast when sign-in does not reach the switchboard or the menu does not open
        /// on the Overdue tab, so the tests below can start from that list.
        /// </summary>
        static AppRun Activities(params string[] apiArgs)
        {
            var run = new AppRun(apiArgs);
            run.SignIn("ben.okafor@harbourview.example", "Boiler-42", "== Switchboard ==");
            Assert.Contains("== Activities > Overdue ==", run.OpenMenu("Activities"));
            return run;
        }

        /// <summary>What the server holds: GET path as ben, read past the app.</summary>
        static JToken Server(AppRun run, string path)
        {
            // The trailing slash keeps "2.1.0" in the base address, so the relative paths below
            // resolve under it instead of replacing the last segment.
            using var http = new HttpClient { BaseAddress = new Uri(run.Api + "/2.1.0/") };
            // The same password grant and credentials the app signs in with, so the reads below
            // see what that user sees.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
                { ["username"] = "ben.okafor@harbourview.example", ["password"] = "Boiler-42", ["grant_type"] = "password" });
            // .Result blocks until the token response arrives; only its access_token field is
            // used.
            var token = JObject.Parse(http.PostAsync("oauth2/token", form).Result.Content.ReadAsStringAsync().Result)["access_token"];
            // Set on DefaultRequestHeaders so that the GET below carries the bearer token.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token);
            // The JSON can be an object or an array, depending on path: "activities/index/N" is
            // read as an object with an Activity member, "activities/audit/N" as an array of
            // notes.
            return JToken.Parse(http.GetStringAsync(path).Result);
        }

        [Fact]
        public void OverdueAndWeeklyListsWithCountSearchRefreshAndInfo()
        {
            using var run = Activities();
            var screen = run.Phone.Screen();
            // Only the two monthly activities are listed. The weekly fire alarm test is also past
            // due but belongs on the Weekly tab, as the assert further down shows.
            Assert.Contains("lblResultsCount: (2)", screen);
            Assert.Contains($"1.  Emergency lighting check | {D(Today.AddDays(-10))} | Overdue | Ben Okafor", screen);
            Assert.Contains("2.  Legionella water temperature check", screen);
            Assert.DoesNotContain("Fire alarm", screen);

            // "lighting" matches the emergency lighting check only, because the car park walk is
            // not on this tab.
            screen = run.Send("type searchBar lighting");
            Assert.Contains("lblResultsCount: (1)", screen);
            Assert.DoesNotContain("Legionella", screen);
            // "Info 1" taps row 1 of the filtered list, and the alert shows that activity's
            // description.
            Assert.Contains("Alert \"Info\": Monthly flick test of all emergency light fittings.", run.Send("tap Info 1"));
            run.Send("answer OK");
            // After a refresh the count is back to 2, so a reload lists the whole tab and not just
            // the filtered rows.
            Assert.Contains("lblResultsCount: (2)", run.Send("refresh"));

            // The Weekly tab lists both weekly activities, whether past due (today-2) or not
            // (today+3).
            screen = run.Send("tab Weekly");
            Assert.Contains("lblResultsCount: (2)", screen);
            Assert.Contains("1.  Fire alarm weekly test", screen);
            Assert.Contains("2.  Car park lighting walk round", screen);
            Assert.Contains("lblResultsCount: (1)", run.Send("type searchBar car park"));
            // As on the other tab, a refresh brings back the row the search had hidden.
            Assert.Contains("2.  Car park lighting", run.Send("refresh"));

            // A reload the server does not answer keeps the cached activities for a search.
            run.StopApi();
            // The refresh fails in the background, so the test waits for the alert instead of
            // reading the screen this command returns.
            run.Send("refresh");
            run.WaitFor("Unable to connect to the server");
            run.Send("answer OK");
            // The search still finds rows after the failed reload, so it works on the activities
            // loaded before.
            Assert.Contains("1.  Fire alarm weekly test", run.Send("type searchBar Fire alarm"));
        }

        [Fact]
        public void EditSavesChangesAndTheListsShowThem()
        {
            using var run = Activities();
            // Row 1 of Overdue is the emergency lighting check. The steps below change every
            // editable field; ticking chbWeekly moves the activity to the weekly group.
            run.Send("tap Edit 1");
            run.Send("type txtName Emergency lighting (all floors)");
            run.Send("type txtDescription Flick test on every floor.");
            run.Send("type txtCost 42.5");
            run.Send("pick pkrAssignTo anna.fletcher@harbourview.example");
            run.Send("pick pkrCategories Fire safety");
            run.Send("type txtFrequencyNumber 2");
            run.Send("pick pkrActFrequency Week(s)");
            run.Send("toggle chbWeekly");
            run.Send("pick pkrMySuppliers BrightFix Electrical Ltd");
            run.Send("toggle chbNotifySupplier");
            run.Send("type txtNotifyNumber 3");
            run.Send("pick pkrNotifyMeasure Day(s)");
            // A due date of yesterday keeps the activity overdue, so it stays easy to find on the
            // Weekly tab.
            run.Send($"date dateNextDue {Ymd(Today.AddDays(-1))}");

            // Saving goes back to the Overdue tab, and the activity has left it because it is now
            // weekly.
            var screen = run.Send("tap Save");
            Assert.Contains("== Activities > Overdue ==", screen);
            Assert.DoesNotContain("Emergency lighting", screen);
            screen = run.Send("tab Weekly");
            // The row shows the new name and due date, the Overdue status and the new assignee's
            // name.
            Assert.Contains($"Emergency lighting (all floors) | {D(Today.AddDays(-1))} | Overdue | Anna Fletcher", screen);

            // The rows go in due-date order, so the activity due yesterday is row 2, between the
            // fire alarm test (today-2) and the car park walk (today+3). Reopening it shows each
            // value read back after the save.
            screen = run.Send("tap Edit 2");
            foreach (var shown in new[] { "txtDescription: \"Flick test on every floor.\"", "txtCost: \"42.5\"", "pkrAssignTo: anna.fletcher",
                "pkrCategories: Fire safety", "txtFrequencyNumber: \"2\"", "pkrActFrequency: Week(s)", "chbWeekly: on",
                "pkrMySuppliers: BrightFix", "chbNotifySupplier: on", "txtNotifyNumber: \"3\"", "pkrNotifyMeasure: Day(s)" })
                Assert.Contains(shown, screen);
        }

        [Fact]
        public void CreateActivityFromTheToolbar()
        {
            using var run = Activities();
            // The toolbar item opens an empty form titled "New Activity".
            Assert.Contains("== New Activity ==", run.Send("tap Create Activity"));
            run.Send("type txtName Roof inspection");
            run.Send("type txtDescription Check the membrane and flashings.");
            run.Send("type txtGroupName Roofing");
            // Only name, description, group and due date are given. A due date of yesterday for a
            // non-weekly activity puts it on Overdue.
            run.Send($"date dateNextDue {Ymd(Today.AddDays(-1))}");
            var screen = run.Send("tap Save");
            Assert.Contains("lblResultsCount: (3)", screen);
            // The new row comes third, after the activities due today-10 and today-3. It is
            // assigned to the signed-in user by default.
            Assert.Contains($"3.  Roof inspection | {D(Today.AddDays(-1))} | Overdue | Ben Okafor", screen);
        }

        [Fact]
        public void CompleteOnItsPageLeavesTheOverdueListAndTheServerHoldsIt()
        {
            using var run = Activities();
            // The picture is written to the data folder, where the camera and file-picker answers
            // can name it.
            var photo = run.Picture("meter.jpg");
            var screen = run.Send("tap Complete 1");
            Assert.Contains("lblLabel: Mark \"Emergency lighting check\" as completed?", screen);
            // For a monthly activity the suggested next due date starts as the current due date
            // plus one month: today-10 plus a month.
            Assert.Contains($"dNextDue: {Ymd(Today.AddDays(-10).AddMonths(1))}", screen);

            var done = Today.AddDays(-1);
            // Changing the completion date recomputes the suggestion from that date: yesterday
            // plus one month.
            Assert.Contains($"dNextDue: {Ymd(done.AddMonths(1))}", run.Send($"date dDateCompleted {Ymd(done)}"));
            // The two buttons switch the base of the suggestion between the original due date and
            // the completion date.
            Assert.Contains($"dNextDue: {Ymd(Today.AddDays(-10).AddMonths(1))}", run.Send("tap From original"));
            Assert.Contains($"dNextDue: {Ymd(done.AddMonths(1))}", run.Send("tap From completed"));
            run.Send("type txtComment All fittings lit.");
            run.Send("tap Camera");
            // A camera photo is labelled with a generated name that starts "AppImage_", while a
            // picked file keeps its own name.
            Assert.Contains("Label: AppImage_", run.Send($"file {photo}"));
            run.Send("tap File");
            Assert.Contains("Label: meter.jpg", run.Send($"file {photo}"));

            screen = run.Send("tap Complete");
            // Back on Overdue only one activity is left, because the completed one is now due a
            // month after yesterday.
            Assert.Contains("lblResultsCount: (1)", screen);
            Assert.DoesNotContain("Emergency lighting", screen);
            // The server stores the next due date the page showed, not just what the list
            // displays.
            Assert.Equal(done.AddMonths(1), (DateTime)Server(run, "activities/index/2")["Activity"]["NextDue"]);
            // Index 0 is taken as the newest note, the one this completion wrote.
            var note = (string)Server(run, "activities/audit/2")[0]["ActivityNotes"];
            // The note holds, on lines joined by CRLF, the completion and next due dates, then the
            // comment, then the attachments in the order they were added, separated by ", ".
            Assert.StartsWith($"Completed on {D(done)}, next due {D(done.AddMonths(1))}.\r\nAll fittings lit.\r\nAttached: AppImage_", note);
            Assert.EndsWith(", meter.jpg", note);
        }

        [Fact]
        public void AuditTrailOfAnActivity()
        {
            // Older notes of one letter, and with a link that is not an address.
            using var run = Activities(AppRun.Seed(seed =>
            {
                // Notes 3 and 4 of activity record 2 take their DOE day from the key, so note 4 is
                // newer. One note is a single letter; the other's Html holds a relative link.
                foreach (var (key, text, html) in new[] { (3, "x", "x"), (4, "Plan attached", "Plan <a href=\"docs/plan.pdf\">attached</a>") })
                    ((JArray)seed["ActivityNotes"]).Add(JObject.FromObject(new
                    {
                        ActivityNotesKey = key, ActivityRecordKey = 2, ActivityNotes = text, ActivityNotesHtml = html,
                        OwnerFullName = "Ben Okafor", DOE = new DateTime(2025, 1, key)
                    }));
            }));
            run.Send("tap Edit 1");
            // Saving without changes still adds an "Activity updated." note to the trail.
            run.Send("tap Save");
            run.Send("tap Edit 1");
            var screen = run.Send("tap Audit Trail");
            // Four rows, newest first: the update just made, the seeded completion note, then the
            // added notes 4 and 3.
            Assert.Contains("listView: 4 rows", screen);
            Assert.Contains("1.  Activity updated. - ", screen);
            Assert.Contains("2.  Completed. All fittings lit for the full three hour test. - ", screen);
            Assert.Contains("4.  x - ", screen);
            Assert.Contains("by Ben Okafor", screen);
            // Selecting a row opens an alert with the note's full text.
            Assert.Contains("Alert \"Note\": Completed. All fittings lit", run.Send("select 2"));
            run.Send("answer OK");
            // Row 3 shows the plain ActivityNotes text, not the Html with the link.
            Assert.Contains("Alert \"Note\": Plan attached", run.Send("select 3"));
        }

        [Fact]
        public void LinkedIssuesListSearchUnlinkLinkAndCreate()
        {
            using var run = Activities();
            // Row 2 of Overdue is the Legionella check, which the seed links to the leaking tap
            // issue.
            run.Send("tap Edit 2");
            var screen = run.Send("tap Linked Issues");
            Assert.Contains("lblTitle: Linked issues to \"Legionella water temperature check\" activity", screen);
            Assert.Contains("lblResultsCount: (1)", screen);
            Assert.Contains("1.  Leaking tap in second floor kitchen", screen);
            // "washer" does not appear in the issue's title yet matches it, so the search looks
            // beyond the title.
            Assert.Contains("lblResultsCount: (1)", run.Send("type searchBar washer"));
            Assert.Contains("lblResultsCount: (0)", run.Send("type searchBar boiler"));
            // The empty search lists every linked issue again before the unlink.
            run.Send("type searchBar ");
            Assert.Contains("lblResultsCount: (0)", run.Send("tap Unlink 1"));

            // This opens a new-issue form that is already tied to the activity.
            screen = run.Send("tap Link More Issues");
            Assert.Contains("lblLinkedActivity: link to \"Legionella water temperature check\" activity", screen);
            run.Send("type txtName Sentinel tap running cold");
            run.Send("type txtDescription Hot outlet below 50C.");
            run.Send("pick pkrCategories Plumbing");
            // Once saved, the new issue is the only one linked, shown as row 1.
            screen = run.Send("tap Save");
            Assert.Contains("== Linked Issues ==", screen);
            Assert.Contains("1.  Sentinel tap running cold", screen);

            run.Send("tap Link More Issues");
            // This tab lists existing issues with a [Link] or [Unlink] button that reflects each
            // issue's current link state.
            screen = run.Send("tab Link existing");
            Assert.Contains("Broken bench in the garden | ", screen);
            Assert.Contains("[Link]", run.Send("type searchBar bench"));
            // Linking flips the button on the same row to [Unlink].
            Assert.Contains("[Unlink]", run.Send("tap Link 1"));
            screen = run.Send("back");
            // Back on the list, the new issue and the linked bench issue are both counted.
            Assert.Contains("lblResultsCount: (2)", screen);
            Assert.Contains("Broken bench in the garden", screen);
        }

        [Fact]
        public void EditOfAnActivityThatCannotBeLoadedStaysOpenWithoutSavingUntilItLoads()
        {
            using var run = Activities();
            run.StopApi();
            // With the API stopped, the activity's data cannot load, and the failure arrives as an
            // alert.
            run.Send("tap Edit 1");
            run.WaitFor("Unable to connect to the server");
            var screen = run.Send("answer OK");
            // After the alert the form is still open, with no error text and no loading message
            // left on it.
            Assert.Contains("== Edit Activity ==", screen);
            Assert.DoesNotContain("error:", screen);
            Assert.DoesNotContain("Loading:", screen);

            // Back from another page with the server up, the activity loads and saves.
            run.StartApi();
            // Going to the Audit Trail page and back is what loads the activity again, now that
            // the server is up.
            run.Send("tap Audit Trail");
            run.Send("back");
            // The save succeeds and returns to the list, so the form did hold the activity's data.
            Assert.Contains("== Activities > Overdue ==", run.Send("tap Save"));
        }

        [Fact]
        public void RefusedSavesShowTheReasonAndLeaveTheFormUsable()
        {
            using var run = Activities();
            run.Send("tap Edit 1");
            run.Send("type txtName ");
            run.Send("type txtGroupName ");
            run.Send("type txtFrequencyNumber x");
            var screen = run.Send("tap Save");
            // All missing-field messages come in one alert, one per line. The \r characters are
            // stripped so the check does not depend on how lines are joined.
            Assert.Contains("Alert \"Missing fields\": Please enter title!\nPlease enter group!\nPlease enter valid frequency number!", screen.Replace("\r", ""));
            run.Send("answer Ok");
            run.Send("type txtName Lights");
            run.Send("type txtGroupName Fire safety");
            run.Send("type txtFrequencyNumber 1");
            run.Send("type txtCost -5");
            // The cost is checked in a separate step, with its own "Error" alert, once the
            // required fields are filled.
            Assert.Contains("Alert \"Error\": Please enter valid cost!", run.Send("tap Save"));
            screen = run.Send("answer Ok");
            Assert.Contains("== Edit Activity ==", screen);
            // After a refused save no control is left disabled, so the form can be fixed and saved
            // again.
            Assert.DoesNotContain("(disabled)", screen);
            run.Send("type txtCost 5");
            // Renamed "Lights", the activity keeps its due date and stays row 1 of Overdue.
            Assert.Contains("1.  Lights | ", run.Send("tap Save"));

            run.Send("tap Complete 1");
            run.Send($"date dDateCompleted {Ymd(Today.AddMonths(1))}");
            // A completion date a month ahead, with the next due date counted from the original
            // date (today-10 plus a month), puts the next due date before the completion date.
            run.Send("tap From original");
            // That order is refused: the next due date must come after the completion date.
            Assert.Contains("Alert \"Error\": The next due date must be after the completion date.", run.Send("tap Complete"));
            run.Send("answer Ok");
            run.Send("tap From completed");
            // Counted from the completion date, the next due date falls after it, so the activity
            // completes and leaves Overdue.
            screen = run.Send("tap Complete");
            Assert.Contains("lblResultsCount: (1)", screen);
            Assert.DoesNotContain("Lights", screen);
        }

        [Fact]
        public void EditFormCompletedStatusSuggestsTheNextDueAndCompletes()
        {
            using var run = Activities();
            var screen = run.Send("tap Edit 2");
            // The completion date fields appear only once the status is Completed.
            Assert.DoesNotContain("dateDateNextDue", screen);
            screen = run.Send("pick pkrStatuses Completed");
            Assert.Contains("lblCurrentDueSettings: This activity is due every 1 Month(s)", screen);
            // The completion date defaults to today, and the next due date to today plus one
            // month, from the monthly frequency.
            Assert.Contains($"dateDateComepleted: {Ymd(Today)}", screen);
            Assert.Contains($"dateDateNextDue: {Ymd(Today.AddMonths(1))}", screen);
            // While Completed is picked, the plain dateNextDue field is replaced by the completion
            // pair. Picking Open swaps them back.
            Assert.DoesNotContain("dateNextDue:", screen);
            screen = run.Send("pick pkrStatuses Open");
            Assert.Contains("dateNextDue:", screen);
            Assert.DoesNotContain("dateDateNextDue", screen);

            run.Send("pick pkrStatuses Completed");
            // The suggestion follows the frequency: 2 months, then 2 weeks (14 days), then 14 days
            // from a completion date two days ago, which is today+12.
            Assert.Contains($"dateDateNextDue: {Ymd(Today.AddMonths(2))}", run.Send("type txtFrequencyNumber 2"));
            Assert.Contains($"dateDateNextDue: {Ymd(Today.AddDays(14))}", run.Send("pick pkrActFrequency Week(s)"));
            var done = Today.AddDays(-2);
            Assert.Contains($"dateDateNextDue: {Ymd(done.AddDays(14))}", run.Send($"date dateDateComepleted {Ymd(done)}"));
            screen = run.Send("tap Save");
            // Now due today+12, the activity is no longer overdue and leaves the list.
            Assert.Contains("lblResultsCount: (1)", screen);
            Assert.DoesNotContain("Legionella", screen);
            Assert.Equal(done.AddDays(14), (DateTime)Server(run, "activities/index/5")["Activity"]["NextDue"]);
            Assert.StartsWith($"Completed on {D(done)}, next due {D(done.AddDays(14))}.", (string)Server(run, "activities/audit/5")[0]["ActivityNotes"]);
        }

        [Fact]
        public void LinkStateAndSearchFollowTheServer()
        {
            using var run = Activities();
            // "sentinel" is not in the activity's title yet finds it, and the matching activity
            // becomes row 1 for the edit below.
            Assert.Contains("1.  Legionella", run.Send("type searchBar sentinel"));
            run.Send("tap Edit 1");
            run.Send("tap Linked Issues");
            // A search for "&" finds nothing, here and on the link page, and does not list every
            // issue.
            Assert.Contains("lblResultsCount: (0)", run.Send("type searchBar &"));
            run.Send("tap Link More Issues");
            var screen = run.Send("tab Link existing");
            // The link page shows every issue with its current state: the already linked leaking
            // tap has [Unlink], the others have [Link].
            Assert.Matches(@"Leaking tap[^\n]*\[Unlink\]", screen);
            Assert.Matches(@"Flickering lights[^\n]*\[Link\]", screen);
            Assert.Contains("lblResultsCount: (0)", run.Send("type searchBar &"));
            run.Send("type searchBar leaking");
            // Unlinking from this page flips the row to [Link].
            Assert.Matches(@"1\.  Leaking tap[^\n]*\[Link\]", run.Send("tap Unlink 1"));

            // The Linked Issues list it returns to is empty, and reopening the link page shows the
            // leaking tap still unlinked.
            Assert.Contains("lblResultsCount: (0)", run.Send("back"));
            run.Send("tap Link More Issues");
            Assert.Matches(@"Leaking tap[^\n]*\[Link\]", run.Send("tab Link existing"));
        }
    }
}
