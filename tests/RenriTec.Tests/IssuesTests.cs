/*
 * Drives the app as a user would, through AppRun: each test signs in, opens the Issues menu, sends
 * text commands and asserts on the screen text that each Send returns. The assertions read that
 * text literally: the selected tab sits between asterisks, lblResultsCount shows a count in
 * parentheses, list fields are split by " | " and buttons appear in brackets. Each test builds its
 * own AppRun in a using declaration, so it is disposed when the test method ends. Saves change the
 * stub server's data, so the counts asserted later in a test depend on the steps before them.
 * StopApi and StartApi switch the stub off and on partway through a test to reach the
 * connection-failure paths.
 */
using Xunit;

namespace RenriTec.Tests
{
    /// <summary>
    /// The online Issues module as a user drives it from the menu's "Issues", against stubs/Api and its
    /// seed (Harbour View House: open issues 1-3, closed 4-5; issue 1 linked to activity 5).
    /// </summary>
    public class IssuesTests
    {
        /// <summary>
        /// Two accounts that see different screens: Ben gets the tabs New, My, All and Closed, with
        /// assignee and cost fields. Carla gets New, Opened and Closed, with no assignee, cost or
        /// raised-by pickers.
        /// </summary>
        const string Ben = "ben.okafor@harbourview.example", BenPass = "Boiler-42";
        const string Carla = "carla.diaz@harbourview.example", CarlaPass = "Reception7";

        /// <summary>
        /// Every test calls this first, because all the tab, select and tap commands act on the
        /// Issues screen it opens. No caller uses the screen text it returns.
        /// </summary>
        static string OpenIssues(AppRun run, string user, string password)
        {
            run.SignIn(user, password, "== Switchboard ==");
            return run.OpenMenu("Issues");
        }

        [Fact]
        public void IssueTabsListTheServersIssuesWithCountsSearchRefreshAndInfo()
        {
            using var run = new AppRun();
            OpenIssues(run, Ben, BenPass);
            var s = run.Send("tab My");
            Assert.Contains("Tabs: New | *My* | All | Closed", s);
            // My lists only two of the three open issues and leaves out the bench, while All lists
            // all three.
            Assert.Contains("lblResultsCount: (2)", s);
            Assert.DoesNotContain("Broken bench", s);

            s = run.Send("tab All");
            Assert.Contains("lblResultsCount: (3)", s);
            Assert.Contains("Broken bench in the garden", s);
            // Typing "tap" into the search bar filters the three rows down to one.
            s = run.Send("type searchBar tap");
            Assert.Contains("lblResultsCount: (1)", s);
            Assert.DoesNotContain("Broken bench", s);
            // Refresh clears the filter, so the count goes back from 1 to 3.
            s = run.Send("refresh");
            Assert.Contains("lblResultsCount: (3)", s);
            // Info on row 1 shows the bench's description as an alert, which has to be answered
            // before the next command.
            s = run.Send("tap Info 1");
            Assert.Contains("Alert \"Info\": Slat snapped on the bench by the pond.", s);
            run.Send("answer OK");

            s = run.Send("tab Closed");
            Assert.Contains("lblResultsCount: (2)", s);
            Assert.Contains("Blocked drain by the main entrance", s);
            // Rows on the Closed tab have no Close button.
            Assert.DoesNotContain("[Close]", s);

            // A reload the server does not answer keeps the cached issues for a search.
            run.Send("tab All");
            // The first refresh succeeds and fills the cache. The second refresh runs with the
            // stub stopped and raises the connection alert. The search after it still finds the
            // leaking tap from the cached rows.
            run.Send("refresh");
            run.StopApi();
            run.Send("refresh");
            run.WaitFor("Unable to connect to the server");
            run.Send("answer OK");
            Assert.Contains("lblResultsCount: (1)", run.Send("type searchBar Leak"));
        }

        [Fact]
        public void IssuesOnlyUserGetsTheIssueLogListsNoAssigneeOrCostAndNoActivityLinks()
        {
            using var run = new AppRun();
            OpenIssues(run, Carla, CarlaPass);
            // Carla's Opened tab shows only the one open issue tied to her, not all three.
            var s = run.Send("tab Opened");
            Assert.Contains("Tabs: New | *Opened* | Closed", s);
            Assert.Contains("lblResultsCount: (1)", s);
            Assert.Contains("Leaking tap in second floor kitchen", s);
            s = run.Send("tab Closed");
            Assert.Contains("lblResultsCount: (1)", s);
            // Her Closed tab holds one of the two closed issues, not the fire door one.
            Assert.DoesNotContain("Fire door", s);

            s = run.Send("tab New");
            // The New form for this account has none of the assignee, cost or raised-by controls.
            Assert.DoesNotContain("pkrAssignTo", s);
            Assert.DoesNotContain("txtCost", s);
            Assert.DoesNotContain("pkrRaisedBy", s);
            run.Send("type txtName Lift stuck");
            run.Send("type txtDescription Lift stuck on floor 2.");
            run.Send("pick pkrCategories Electrical");
            // Saving returns her to Opened, and the count goes from 1 to 2.
            s = run.Send("tap Save");
            Assert.Contains("Tabs: New | *Opened* | Closed", s);
            Assert.Contains("lblResultsCount: (2)", s);
            Assert.Contains("Lift stuck | ", s);

            s = run.Send("select Lift stuck");
            // The assertion matches the toolbar text exactly as it renders. The absence of Linked
            // Activities is the check that matters for this account.
            Assert.Contains("Toolbar: [Save] [Audit Trail] [Save] [Audit Trail]", s);
            Assert.DoesNotContain("Linked Activities", s);
        }

        [Fact]
        public void OpenAnIssueAndSaveItsFieldsCommentAndAttachments()
        {
            using var run = new AppRun();
            OpenIssues(run, Ben, BenPass);
            run.Send("tab All");
            run.Send("select Broken bench in the garden");
            run.Send("type txtName Broken bench by the pond");
            run.Send("type txtDescription Two slats snapped.");
            // Cost is typed as text. It is read back later as the same string, "275.5".
            run.Send("type txtCost 275.5");
            // The date is entered as year-month-day, and the list row shows it as "01 Feb 2030".
            run.Send("date dateNextDue 2030-02-01");
            run.Send("pick pkrCategories Plumbing");
            run.Send("pick pkrAssignTo " + Ben);
            run.Send("pick pkrPriorities High");
            run.Send("pick pkrSubStatuses Awaiting quote");
            run.Send("pick pkrMySuppliers AquaFlow Plumbing");
            run.Send("toggle chbNotifySupplier");
            run.Send("type txtComments Ordered two new slats.");
            var photo = run.Picture("bench.jpg");
            // Each attach button is followed by a file command that supplies the picture. The
            // audit trail later names the Camera one CameraImage_ and the Gallery and File ones
            // AppImage_, in that order.
            foreach (var button in new[] { "Camera", "Gallery", "File" })
            {
                run.Send("tap " + button);
                run.Send("file " + photo);
            }
            var s = run.Send("tap Save");
            // The list row reads title, next due date and assignee name, split by " | ".
            Assert.Contains("Broken bench by the pond | 01 Feb 2030 | Ben Okafor", s);

            s = run.Send("select Broken bench by the pond");
            Assert.Contains("Editor txtDescription: \"Two slats snapped.\"", s);
            Assert.Contains("Entry txtCost: \"275.5\"", s);
            Assert.Contains("Picker pkrCategories: Plumbing ", s);
            Assert.Contains("Picker pkrPriorities: High ", s);
            Assert.Contains("Picker pkrSubStatuses: Awaiting quote ", s);
            Assert.Contains("Picker pkrMySuppliers: AquaFlow Plumbing ", s);
            Assert.Contains("Switch chbNotifySupplier: on", s);
            // The comment box comes back empty after reopening, because a saved comment shows up
            // as an audit trail row instead of staying in the field.
            Assert.Contains("Editor txtComments: \"\"", s);
            s = run.Send("tap Audit Trail");
            // The pattern accepts either line ending between the comment and the attachment line.
            Assert.Matches(@"Ordered two new slats\.\r?\nAttached: CameraImage_\d+\.jpg, AppImage_\d+\.jpg, AppImage_\d+\.jpg", s);
        }

        [Fact]
        public void CreateAnIssueFromTheNewTabAndTheToolbarLandsUnderAllOrMy()
        {
            using var run = new AppRun();
            OpenIssues(run, Ben, BenPass);
            var s = run.Send("tab New");
            // A new issue starts out assigned to the signed-in user.
            Assert.Contains("Picker pkrAssignTo: " + Ben, s);
            run.Send("type txtName Window latch broken");
            run.Send("type txtDescription Latch on the lobby window.");
            // Picking the Grounds category replaces that assignee with a different account.
            s = run.Send("pick pkrCategories Grounds");
            Assert.Contains("Picker pkrAssignTo: anna.fletcher@harbourview.example", s);
            s = run.Send("tap Save");
            // The first save lands on the All tab and the second on My, which is the split named
            // in the test's title.
            Assert.Contains("Tabs: New | My | *All* | Closed", s);
            Assert.Contains("Window latch broken | ", s);

            // The toolbar's Add Issue opens a separate New Issue screen, and that screen has a
            // raised-by picker.
            s = run.Send("tap Add Issue");
            Assert.Contains("== New Issue ==", s);
            run.Send("type txtName Dripping radiator valve");
            run.Send("type txtDescription Valve on the landing radiator drips.");
            run.Send("pick pkrCategories Plumbing");
            run.Send("pick pkrRaisedBy Carla Diaz");
            s = run.Send("tap Save");
            Assert.Contains("Tabs: New | *My* | All | Closed", s);
            Assert.Contains("Dripping radiator valve | ", s);

            // Raised by Carla: her issue log holds it, not the one she neither raised nor owns.
            run.OpenMenu("Log out");
            run.SignIn(Carla, CarlaPass, "== Switchboard ==");
            run.OpenMenu("Issues");
            s = run.Send("tab Opened");
            Assert.Contains("Dripping radiator valve", s);
            Assert.DoesNotContain("Window latch broken", s);
        }

        [Fact]
        public void RefusedSaveShowsTheReasonAndLeavesTheFormUsable()
        {
            using var run = new AppRun();
            OpenIssues(run, Ben, BenPass);
            run.Send("tab New");
            // An empty form is refused with a single alert that lists all three missing fields.
            var s = run.Send("tap Save");
            Assert.Contains("Alert \"Missing or incorrect fields\": Please enter title!", s);
            Assert.Contains("Please enter description!", s);
            Assert.Contains("Please select a category first!", s);
            run.Send("answer Ok");

            run.Send("type txtName Loose handrail");
            run.Send("type txtDescription Handrail on stairwell A is loose.");
            run.Send("pick pkrCategories Grounds");
            // A negative cost passes the field checks but fails with its own Error alert.
            run.Send("type txtCost -5");
            s = run.Send("tap Save");
            Assert.Contains("Alert \"Error\": Please enter valid cost!", s);
            s = run.Send("answer Ok");
            Assert.Contains("Entry txtName: \"Loose handrail\"", s);
            // After the alert is dismissed, no control is disabled and no loading indicator is
            // left, so the form can still be edited and saved.
            Assert.DoesNotContain("(disabled)", s);
            Assert.DoesNotContain("Loading:", s);

            run.Send("type txtCost 5");
            s = run.Send("tap Save");
            Assert.Contains("Loose handrail | ", s);
        }

        [Fact]
        public void CloseAnIssueMovesItFromTheOpenListsToClosed()
        {
            using var run = new AppRun();
            OpenIssues(run, Ben, BenPass);
            run.Send("tab My");
            // Row 1 of My is the leaking tap. Its Close button opens a confirmation screen that
            // names the issue.
            var s = run.Send("tap Close 1");
            Assert.Contains("Mark \"Leaking tap in second floor kitchen\" as closed?", s);
            run.Send("pick pkrSubStatuses Visit booked");
            // Picking the Fixed hint fills the comment box with stock text.
            s = run.Send("pick pkrHints Fixed");
            Assert.Contains("Editor txtComments: \"Fault repaired and tested, working as expected.\"", s);
            run.Send("tap Camera");
            run.Send("file " + run.Picture("tap.jpg"));
            s = run.Send("tap Close issue");
            Assert.Contains("Tabs: New | *My* | All | Closed", s);
            // The closed issue leaves My, which goes from 2 to 1, and it leaves All as well.
            Assert.Contains("lblResultsCount: (1)", s);
            Assert.DoesNotContain("Leaking tap", s);
            Assert.DoesNotContain("Leaking tap", run.Send("tab All"));

            s = run.Send("tab Closed");
            // Closed goes from 2 to 3. The issue keeps Completed as its status and the sub-status
            // chosen at closing.
            Assert.Contains("lblResultsCount: (3)", s);
            s = run.Send("select Leaking tap in second floor kitchen");
            Assert.Contains("Picker pkrStatuses: Completed ", s);
            Assert.Contains("Picker pkrSubStatuses: Visit booked ", s);
            s = run.Send("tap Audit Trail");
            Assert.Matches(@"Fault repaired and tested, working as expected\.\r?\nAttached: CameraImage_\d+\.jpg", s);
        }

        [Fact]
        public void StatusPickerClosesAndReopensAnIssue()
        {
            using var run = new AppRun();
            OpenIssues(run, Ben, BenPass);
            run.Send("tab All");
            run.Send("select Flickering lights in reception");
            // Setting Completed through the status picker removes the issue from All, so the count
            // goes from 3 to 2.
            run.Send("pick pkrStatuses Completed");
            var s = run.Send("tap Save");
            Assert.Contains("lblResultsCount: (2)", s);
            Assert.DoesNotContain("Flickering lights", s);

            run.Send("tab Closed");
            run.Send("select Flickering lights in reception");
            // Setting Open from the Closed tab brings the count there from 3 back to 2 and puts
            // the issue back under All.
            run.Send("pick pkrStatuses Open");
            s = run.Send("tap Save");
            Assert.Contains("lblResultsCount: (2)", s);
            Assert.DoesNotContain("Flickering lights", s);
            Assert.Contains("Flickering lights in reception", run.Send("tab All"));
        }

        [Fact]
        public void AuditTrailShowsTheRowEachSaveWrote()
        {
            using var run = new AppRun();
            OpenIssues(run, Ben, BenPass);
            run.Send("tab All");
            run.Send("select Flickering lights in reception");
            var s = run.Send("tap Audit Trail");
            // The seed gives this issue a single audit row.
            Assert.Contains("listView: 1 rows", s);
            run.Send("back");
            run.Send("type txtComments Electrician booked for Monday.");
            // A save with a comment writes a row holding that comment. A save without one writes
            // an "Issue updated." row.
            run.Send("tap Save");
            run.Send("select Flickering lights in reception");
            run.Send("tap Save");
            run.Send("select Flickering lights in reception");

            s = run.Send("tap Audit Trail");
            // Rows are listed newest first: the update, then the comment, then the seed's logging
            // row.
            Assert.Contains("listView: 3 rows", s);
            Assert.Matches(@"1\.  Issue updated\. - .* by Ben Okafor", s);
            Assert.Matches(@"2\.  Electrician booked for Monday\. - .* by Ben Okafor", s);
            Assert.Matches(@"3\.  Issue logged\. - .* by Anna Fletcher", s);
            // Selecting row 2 shows the full comment in an Info alert.
            s = run.Send("select 2");
            Assert.Contains("Alert \"Info\": Electrician booked for Monday.", s);

            // A one-letter comment, and one whose link is not an address, are listed and shown.
            run.Send("answer OK");
            run.Send("back");
            foreach (var comment in new[] { "K", "Plan at href=docs/plan.pdf" })
            {
                run.Send("type txtComments " + comment);
                run.Send("tap Save");
                run.Send("select Flickering lights in reception");
            }
            s = run.Send("tap Audit Trail");
            // "K" is row 2 because the href comment saved after it is now row 1.
            Assert.Contains("2.  K - ", s);
            Assert.Contains("Alert \"Info\": Plan at href=docs/plan.pdf", run.Send("select 1"));
        }

        [Fact]
        public void EditThatCannotBeLoadedSavesOnceItLoadsOnReturn()
        {
            using var run = new AppRun();
            OpenIssues(run, Ben, BenPass);
            run.Send("tab All");
            // The stub is stopped before selecting, so loading the issue fails and raises the
            // connection alert.
            run.StopApi();
            run.Send("select Flickering lights in reception");
            run.WaitFor("Unable to connect to the server");
            run.Send("answer OK");
            run.StartApi();
            // The test relies on this trip to Audit Trail and back, made after StartApi, to load
            // the issue. Only then does the Save go through and return to Issues > All.
            run.Send("tap Audit Trail");
            run.Send("back");
            run.Send("type txtComments Loaded on the second try.");
            Assert.Contains("== Issues > All ==", run.Send("tap Save"));
        }

        [Fact]
        public void ActivitiesLinkedToAnIssueListSearchUnlinkLinkAndCreate()
        {
            using var run = new AppRun();
            OpenIssues(run, Ben, BenPass);
            run.Send("tab All");
            run.Send("select Leaking tap in second floor kitchen");
            var s = run.Send("tap Linked Activities");
            Assert.Contains("lblResultsCount: (1)", s);
            Assert.Contains("Legionella water temperature check", s);
            // A search for "boiler" finds none of the linked activities, and clearing the search
            // brings back the one link.
            Assert.Contains("lblResultsCount: (0)", run.Send("type searchBar boiler"));
            Assert.Contains("lblResultsCount: (1)", run.Send("type searchBar"));
            // Unlinking row 1 leaves no links, so the count goes from 1 to 0.
            s = run.Send("tap Unlink 1");
            Assert.Contains("lblResultsCount: (0)", s);

            // Link More Activities opens a new-activity form that names the issue it will link to.
            // Saving it returns to the linked list.
            s = run.Send("tap Link More Activities");
            Assert.Contains("link to \"Leaking tap in second floor kitchen\" issue", s);
            run.Send("type txtName Replace tap washers");
            run.Send("type txtDescription Replace the washers on all kitchen taps.");
            s = run.Send("tap Save");
            Assert.Contains("== Linked Activities ==", s);
            Assert.Contains("Replace tap washers", s);

            run.Send("tap Link More Activities");
            // The Link existing tab searches the other activities. Each row shows [Link], which
            // turns into [Unlink] once tapped.
            run.Send("tab Link existing");
            s = run.Send("type searchBar boiler");
            Assert.Matches(@"1\.  Boiler annual service .*\[Link\]", s);
            s = run.Send("tap Link 1");
            Assert.Matches(@"1\.  Boiler annual service .*\[Unlink\]", s);
            // Back on the list, the count is 2: the created activity and the boiler service.
            s = run.Send("back");
            Assert.Contains("lblResultsCount: (2)", s);
            Assert.Contains("Boiler annual service", s);
        }
    }
}
