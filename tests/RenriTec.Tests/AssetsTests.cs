/*
 * Drives the offline asset register from the side menu, checking both the screen text and the
 * app's local database through App.Database. Synced must come first: it signs in and runs the
 * first sync, after which the register shows the seeded locations. Later changes are stored
 * locally, and the Sync helper returns the Sync page text from before the button is tapped, which
 * lists, per table, what that sync will send. Some tests act as a second phone on the same server:
 * they point RENRITEC_DATA at another folder and call Start, so each folder keeps its own local
 * database.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RenriTec.Tests
{
    /// <summary>Issue 8: the asset register from the menu's "Assets" and "Sync", on the phone against stubs/Api.</summary>
    public class AssetsTests
    {
        /// <summary>Signs Ben in and runs the first sync from the menu's "Assets", ending on the register.</summary>
        static AppRun Synced(AppRun run = null)
        {
            // A test may pass its own run, for example one started with a changed seed or a
            // different data folder.
            run ??= new AppRun();
            run.SignIn("ben.okafor@harbourview.example", "Boiler-42", "Switchboard");
            // Before any sync the register is empty and says a first sync is needed.
            Assert.Contains("First sync needed.", run.OpenMenu("Assets"));
            run.Send("tap Sync");
            // The sync runs in the background, so the test waits until the top location appears.
            run.WaitFor("Main Building");
            return run;
        }

        /// <summary>The Sync page from the menu, then its Sync button; ends on the register.</summary>
        static string Sync(AppRun run)
        {
            // The text kept is the page before the sync, which shows counts such as "Assets |
            // Updated: 1" for what is about to be sent.
            var page = run.OpenMenu("Sync");
            run.Send("tap Sync");
            run.WaitFor("Main Building");
            return page;
        }

        static string Open(AppRun run, string asset)
        {
            // The All tab and an empty search make sure the asset can be selected by name,
            // whatever view or filter the register was left in.
            run.Send("tab All");
            run.Send("type searchBar");
            return run.Send("select " + asset);
        }

        /// <summary>
        /// Picker entries show their depth in the tree: "&gt;" marks a top-level entry and each
        /// "..." a level below it, as Reception, two levels under the building, shows.
        /// </summary>
        static void AddAsset(AppRun run, string name, string code)
        {
            run.Send("tap Add Asset");
            run.Send($"type txtName {name}");
            run.Send($"type txtAssetID {code}");
            run.Send("pick pkrAssetTypes ... Chairs");
            run.Send("pick pkrLocations ... ... Reception");
            run.Send("tap Save");
        }

        [Fact]
        public void SyncFillsTheRegisterSendsOnlyChangesAndClearDataEmptiesIt()
        {
            using var run = Synced();
            // The seed holds eight assets, and all of them arrive with the first sync.
            Assert.Contains("lblResultsCount: (8)", run.Send("tab All"));
            // Account 1 has a single sync record after the first sync, and that record holds the
            // server's time.
            var first = App.Database.Sync_GetAll(1).Single();
            Assert.NotNull(first.ServerTime);

            Open(run, "Meeting table");
            run.Send("type txtName Board table");
            run.Send("tap Save");
            var page = Sync(run);
            // Only the renamed asset is sent, as an update; nothing new is reported.
            Assert.Contains("Assets | Updated: 1", page);
            Assert.DoesNotContain("New:", page);
            var second = App.Database.Sync_GetAll(1).OrderBy(s => s.SyncKey).Last();
            // Each sync record points back to the previous sync's server time, so a sync fetches
            // only what changed since then.
            Assert.Equal(first.ServerTime, second.PreviousSyncServerTime);
            Assert.True(second.ServerTime > first.ServerTime);
            Assert.Contains("Board table", run.Send("tab All"));

            // Once synced, nothing is pending. Clear data asks for confirmation and then empties
            // the local register.
            Assert.Contains("Nothing to sync.", run.OpenMenu("Sync"));
            run.Send("tap Clear data");
            Assert.Contains("First sync needed.", run.Send("answer Delete"));
            Assert.Empty(App.Database.Assets_GetAll(1));
            Assert.Contains("First sync needed.", run.OpenMenu("Assets"));

            // With the API stopped, a sync ends in the "No internet connection" alert.
            run.StopApi();
            run.Send("tap Sync");
            run.WaitFor("Alert \"No internet connection\"");
        }

        /// <summary>
        /// A new asset's local key is replaced by the server's and its note and document follow it to
        /// another phone; the same code added on that phone is refused and offered in the not-synced list.
        /// </summary>
        [Fact]
        public void SyncMapsNewKeysAndOffersRejectedRows()
        {
            using var run = new AppRun();
            // phoneA keeps the run's own data folder, and a "phoneB" subfolder of it serves as the
            // second phone's data.
            var phoneA = run.Data;
            Environment.SetEnvironmentVariable("RENRITEC_DATA", Path.Combine(phoneA, "phoneB"));
            run.Start();
            // Phone B signs in and syncs first, before the asset exists.
            Synced(run);

            Environment.SetEnvironmentVariable("RENRITEC_DATA", phoneA);
            run.Start();
            Synced(run);
            AddAsset(run, "Coat stand", "HV-0100");
            var local = App.Database.Assets_GetAll(1).Single(a => a.AssetVisibleID == "HV-0100");
            // An asset added on the phone has a negative local key until a sync replaces it.
            Assert.True(local.AssetKey < 0);
            Open(run, "Coat stand");
            run.Send("tab Notes (0)");
            run.Send("tap Add Note");
            run.Send("type txtDescription Bought for reception.");
            run.Send("tap Save");
            run.Send("tab Docs (0)");
            run.Send("tap Add Document");
            run.Send("tap Gallery");
            // A gallery picture becomes the new asset's document, still under the local key.
            run.Send("file " + run.Picture("label.png"));
            run.Send("back");
            var page = Sync(run);
            Assert.Contains("Assets | New: 1", page);
            Assert.Contains("Notes | New: 1", page);
            Assert.Contains("Documents | New: 1", page);
            var synced = App.Database.Assets_GetAll(1).Single(a => a.AssetVisibleID == "HV-0100");
            // After the sync, the same GUID carries the server's positive key, and the asset is no
            // longer marked as changed.
            Assert.Equal(local.GUID, synced.GUID);
            Assert.True(synced.AssetKey > 0);
            Assert.False(synced.IsUpdated);

            Environment.SetEnvironmentVariable("RENRITEC_DATA", Path.Combine(phoneA, "phoneB"));
            run.Start();
            // Phone B's data folder already holds a signed-in, synced state, so the menu opens
            // without a new sign-in.
            run.OpenMenu("Assets");
            // The code HV-0100 now exists on the server, so phone B's asset with the same code is
            // refused when it syncs.
            AddAsset(run, "Coat hooks", "HV-0100");
            run.OpenMenu("Sync");
            run.Send("tap Sync");
            run.WaitFor("1 asset(s) are partially or not updated");
            var list = run.Send("answer Show me the list");
            Assert.Contains("*Not synced*", list);
            Assert.Contains("Coat hooks | HV-0100", list);
            // Selecting the refused row opens that asset's form.
            Assert.Contains("\"Coat hooks\"", run.Send("select 1"));
            run.Send("back");
            run.Send("back");
            run.OpenMenu("Assets");
            var stand = Open(run, "Coat stand");
            // The same sync brought phone A's asset to phone B, together with its note and
            // document.
            Assert.Contains("Notes (1)", stand);
            Assert.Contains("Docs (1)", stand);
        }

        [Fact]
        public void BrowseByLocationTypeDepartmentAndAll()
        {
            using var run = Synced();
            run.Send("select Main Building");
            var screen = run.Send("select Ground Floor");
            // The breadcrumb shows the path drilled into, and the rows list the rooms under it and
            // the assets in it as "name - code".
            Assert.Contains("Label: > Ground Floor", screen);
            Assert.Contains("1.  Reception", screen);
            Assert.Contains("CO2 extinguisher 2kg - HV-0006", screen);
            // Tapping a breadcrumb goes back up to that level.
            screen = run.Send("tap > Main Building");
            Assert.DoesNotContain("> Ground Floor", screen);
            Assert.Contains("First Floor", screen);
            // A search inside a location covers the locations under it, and only those.
            screen = run.Send("type searchBar ext");
            // Both extinguishers are found, though they sit in different locations under the
            // building.
            Assert.Contains("lblResultsCount: (2)", screen);
            Assert.Contains("Foam extinguisher 6L - HV-0007", screen);
            Assert.Contains("Edit Asset", run.Send("select CO2 extinguisher"));
            run.Send("back");

            run.Send("tab Types");
            run.Send("select Furniture");
            // The Types tab drills down the same way, from a type group to a type and its assets.
            Assert.Contains("Visitor chairs | HV-0002", run.Send("select Chairs"));
            run.Send("tab Departments");
            screen = run.Send("select Finance");
            // The Departments tab lists the assets of one department.
            Assert.Contains("lblResultsCount: (2)", screen);
            Assert.Contains("Dell Latitude 5440", screen);
            run.Send("tab All");
            screen = run.Send("type searchBar dell");
            // On All, the search runs over the whole register: "dell" finds two assets.
            Assert.Contains("lblResultsCount: (2)", screen);
            Assert.Contains("\"Dell Latitude 5440\"", run.Send("select Dell Latitude"));
            run.Send("back");

            // The older picker forms: a location or type covers those under it.
            run.Send("tab By location");
            screen = run.Send("pick pkrLocations ... Ground Floor");
            // Ground Floor covers three assets, including the ones in Reception below it.
            Assert.Contains("lblResultsCount: (3)", screen);
            Assert.Contains("Reception desk", screen);
            run.Send("tab By type");
            // Furniture covers the chair and table types below it, three assets in all.
            screen = run.Send("pick pkrSelector >Furniture");
            Assert.Contains("lblResultsCount: (3)", screen);
            Assert.Contains("Meeting table", screen);
            run.Send("tab By department");
            Assert.Contains("lblResultsCount: (2)", run.Send("pick pkrSelector Finance"));
            Assert.Contains("Edit Asset", run.Send("select 1"));
        }

        [Fact]
        public void ScanOpensOneMatchOffersANewAssetOrListsDuplicates()
        {
            using var run = Synced();
            run.Send("tap Scan Asset");
            // A code that no asset has opens a new-asset form with the code filled in.
            var screen = run.Send("scan HV-0456");
            Assert.Contains("New Asset", screen);
            Assert.Contains("txtAssetID: \"HV-0456\"", screen);
            run.Send("back");

            run.Send("tab All");
            run.Send("tap Scan Asset");
            // A code that exactly one asset has opens that asset's edit form.
            screen = run.Send("scan HV-0004");
            Assert.Contains("Edit Asset", screen);
            Assert.Contains("txtName: \"Dell Latitude 5440\"", screen);
            run.Send("back");
            run.Send("tap Scan Asset");
            // HV-0007 belongs to two assets, so the scan lists both instead of opening one.
            screen = run.Send("scan HV-0007");
            Assert.Contains("lblResultsCount: (2)", screen);
            Assert.Contains("Foam extinguisher 6L spare", screen);
        }

        [Fact]
        public void AuditMarksCheckedAndMovedAssetsAndOffersNewOnes()
        {
            using var run = Synced();
            run.Send("select Main Building");
            run.Send("select Ground Floor");
            run.Send("select Reception");
            run.Send("toggle chbAuditMode");
            // Audit mode asks for confirmation. Once turned on, it counts the two assets in
            // Reception, HV-0001 and HV-0002, as still to audit.
            Assert.Contains("lblAssetsCount: 2", run.Send("answer Turn On"));
            run.Send("tap Scan");
            run.Send("scan HV-0001");
            run.Send("tap Scan");
            var screen = run.Send("scan HV-0006");
            // HV-0001 was checked in place and HV-0006 was brought in from elsewhere: both count
            // as audited, and only HV-0002 is left.
            Assert.Contains("lblAssetsAuditedCount: 2", screen);
            Assert.Contains("lblAssetsCount: 1", screen);
            run.Send("tap Scan");
            screen = run.Send("scan HV-0999");
            // An unknown code during the audit opens a new-asset form with the audited room
            // already picked as its location.
            Assert.Contains("pkrLocations: ... ... Reception", screen);
            run.Send("type txtName Fire blanket");
            run.Send("pick pkrAssetTypes ... Fire extinguishers");
            // Saving the new asset counts it as audited.
            Assert.Contains("lblAssetsAuditedCount: 3", run.Send("tap Save"));
            run.Send("tap Scan");
            run.Send("scan HV-0007");
            // A duplicated code during an audit asks first, and Preview lists the assets that
            // share the code.
            Assert.Contains("Duplicate codes", run.Send("answer Preview"));
            run.Send("back");

            // Entry kinds: checked, still in audit, moved here, added during the audit.
            var entries = App.Database.AssetAuditSessionEntries_GetAll().ToDictionary(e => e.AssetKey, e => e.TypeOfAction);
            var added = App.Database.Assets_GetAll(1).Single(a => a.Title == "Fire blanket").AssetKey;
            // The entries pair each asset key with its kind: key 1 was checked in place, key 2 was
            // never scanned, key 6 was moved here, and the added asset has a kind of its own.
            Assert.Equal(new[] { (added, 2), (1, 1), (2, 0), (6, 3) }, entries.OrderBy(e => e.Key).Select(e => (e.Key, e.Value)));
            // Only the two scanned existing assets get a note, and the moved one's note names the
            // new location.
            Assert.Equal(new[] { "Audited.", "Audited. Location changed to Reception" },
                App.Database.AssetNotes_GetAll(1).Where(n => n.IsUpdated).OrderBy(n => n.AssetKey).Select(n => n.Text));
            var page = Sync(run);
            // The audit session goes up as one new record, with the two notes.
            Assert.Contains("Audits | New: 1", page);
            Assert.Contains("Notes | New: 2", page);
            run.Send("select Main Building");
            run.Send("select Ground Floor");
            screen = run.Send("select Reception");
            // After the sync, Reception lists four assets: its two, the moved extinguisher and the
            // new fire blanket.
            Assert.Contains("lblResultsCount: (4)", screen);
            Assert.Contains("Fire blanket - HV-0999", screen);
        }

        /// <summary>
        /// Each audit, turned on again after one is turned off, has its own session for the
        /// location audited then, on the drill-down page and on the older picker form; an asset
        /// with no location is moved to the audited one.
        /// </summary>
        [Fact]
        public void EachAuditHasASessionOfItsOwnLocation()
        {
            // Seed row 4 loses its location, so that asset, scanned in Meeting Room 1, shows what
            // happens to an asset with no location.
            using var run = Synced(new AppRun(AppRun.Seed(seed => seed["Assets"][4]["LocationKey"] = null)));
            foreach (var room in new[] { "Ground Floor|Reception|HV-0001", "First Floor|Meeting Room 1|HV-0005" })
            {
                var path = room.Split('|');
                run.Send("select Main Building");
                run.Send("select " + path[0]);
                run.Send("select " + path[1]);
                run.Send("toggle chbAuditMode");
                run.Send("answer Turn On");
                run.Send("tap Scan");
                // Each turn counts one audited asset, so a new audit starts its own session
                // instead of adding to the previous one.
                Assert.Contains("lblAssetsAuditedCount: 1", run.Send("scan " + path[2]));
                run.Send("toggle chbAuditMode");
                // "> Home" goes back to the top of the drill-down for the next room.
                run.Send("tap > Home");
            }
            run.Send("tab By location");
            foreach (var room in new[] { "... ... Reception|HV-0002", "... ... Meeting Room 1|HV-0003" })
            {
                var path = room.Split('|');
                // On the picker form, a scan answers with an alert, which is acknowledged before
                // audit mode is turned off.
                run.Send("pick pkrLocations " + path[0]);
                run.Send("toggle chbAuditMode");
                run.Send("answer Turn On");
                run.Send("tap Scan Asset");
                run.Send("scan " + path[1]);
                run.Send("answer OK");
                run.Send("toggle chbAuditMode");
            }

            // Taken by key in descending order, the four sessions give locations 3, 5, 3, 5, which
            // is the order in which the rooms were audited.
            Assert.Equal(new[] { 3, 5, 3, 5 }, App.Database.AssetAuditSessions_GetAll().OrderByDescending(a => a.AuditSessionKey).Select(a => a.LocationKey));
            // The asset with no location now has the location it was audited in.
            Assert.Equal(5, App.Database.Assets_GetByID(5).LocationKey);
        }

        [Fact]
        public void AddAndEditAnAssetWithTheUniqueCodeRule()
        {
            using var run = Synced();
            run.Send("tap Add Asset");
            run.Send("type txtName Label printer");
            run.Send("type txtAssetID HV-0001");
            run.Send("type txtQuantity 3");
            run.Send("tap imgSerialNumber");
            // The serial-number image opens the scanner, and the scanned text fills the serial
            // field.
            run.Send("scan SN-778899");
            run.Send("type txtUnitCost 120.50");
            run.Send("pick pkrAssetTypes ... Monitors");
            run.Send("pick pkrLocations >Grounds");
            run.Send("pick pkrDepartments Finance");
            run.Send("toggle chbNotInUse");
            // HV-0001 already belongs to another asset, so the save is refused.
            Assert.Contains("The asset visible id must be unique!", run.Send("tap Save"));
            run.Send("answer Ok");
            run.Send("type txtAssetID HV-0200");
            run.Send("tap Save");

            var screen = Open(run, "Label printer");
            // Each field reads back as saved; the unit cost "120.50" comes back as "120.5".
            foreach (var shown in new[] { "txtAssetID: \"HV-0200\"", "txtQuantity: \"3\"", "txtSerialNo: \"SN-778899\"", "txtUnitCost: \"120.5\"",
                "pkrAssetTypes: ... Monitors", "pkrLocations: >Grounds", "pkrDepartments: Finance", "chbNotInUse: on" })
                Assert.Contains(shown, screen);
            run.Send("type txtName Label printer 2");
            run.Send("type txtAssetID HV-0002");
            run.Send("type txtUnitCost 12O");
            screen = run.Send("tap Save");
            // The letter O in "12O" makes the cost invalid, and both problems show in one alert.
            Assert.Contains("The asset visible id must be unique!", screen);
            Assert.Contains("Please enter valid unit cost!", screen);
            run.Send("answer Ok");
            run.Send("type txtAssetID HV-0201");
            run.Send("type txtUnitCost 120.50");
            run.Send("pick pkrDepartments No Department");
            run.Send("tap Save");
            // The asset was added and then edited before syncing, yet it goes up as a single new
            // asset.
            Assert.Contains("Assets | New: 1", Sync(run));
            screen = Open(run, "Label printer 2");
            Assert.Contains("txtAssetID: \"HV-0201\"", screen);
            Assert.Contains("chbNotInUse: on", screen);
            Assert.Contains("pkrDepartments: No Department", screen);
            // After the sync the asset holds a positive, server-side key.
            Assert.True(App.Database.Assets_GetAll(1).Single(a => a.AssetVisibleID == "HV-0201").AssetKey > 0);
        }

        [Fact]
        public void NotesAreListedAndAdded()
        {
            using var run = Synced();
            Open(run, "Dell Latitude 5440");
            // The tab title carries the note count. The seeded asset already has one note.
            Assert.Contains("Battery replaced under warranty.", run.Send("tab Notes (1)"));
            run.Send("tap Add Note");
            run.Send("type txtDescription Keyboard replaced.");
            var screen = run.Send("tap Save");
            // The asterisks mark the tab being shown, now with a count of 2, and the new note is
            // listed.
            Assert.Contains("*Notes (2)*", screen);
            Assert.Contains("Keyboard replaced. |", screen);
            Assert.Contains("Notes | New: 1", Sync(run));
            Open(run, "Dell Latitude 5440");
            Assert.Contains("Keyboard replaced. |", run.Send("tab Notes (2)"));
        }

        [Fact]
        public void DocumentsArePreviewedAddedAndRemoved()
        {
            using var run = Synced();
            var picture = run.Picture("label.png");
            var pdf = Path.Combine(run.Data, "manual.pdf");
            // The file holds the 8 characters of "%PDF-1.4", so its row shows "8B".
            File.WriteAllText(pdf, "%PDF-1.4");
            Open(run, "Dell Latitude 5440");
            run.Send("tab Docs (1)");
            // Selecting an existing document opens a preview with a way back to the full list.
            var screen = run.Send("select warranty-label.png");
            Assert.Contains("Button: All Documents", screen);
            Assert.Contains("WebView: page", screen);
            run.Send("tap All Documents");
            foreach (var (button, file) in new[] { ("Gallery", picture), ("File", pdf), ("Camera", picture) })
            {
                run.Send("tap Add Document");
                run.Send("tap " + button);
                // Only the screen from the last of the three adds is kept for the asserts below.
                screen = run.Send("file " + file);
            }
            // Four documents: the seeded one plus the three added.
            Assert.Contains("*Docs (4)*", screen);
            Assert.Contains("manual.pdf | 8B", screen);
            Assert.Contains("AppAssetCamera_", screen);
            // Row 1 is the camera picture, the newest document, and removing it takes it off the
            // list.
            screen = run.Send("tap Remove 1");
            Assert.Contains("*Docs (3)*", screen);
            Assert.DoesNotContain("AppAssetCamera_", screen);
            // Only the two documents still listed are sent.
            Assert.Contains("Documents | New: 2", Sync(run));
            Open(run, "Dell Latitude 5440");
            screen = run.Send("tab Docs (3)");
            Assert.Contains("manual.pdf", screen);
            // After the sync, the PDF keeps its name and the gallery picture is listed under a
            // generated "AppAssetDocument_" name.
            Assert.Contains("AppAssetDocument_", screen);
        }

        [Fact]
        public void DocumentsOfANewAssetAreRemovedBeforeItIsSaved()
        {
            using var run = Synced();
            var picture = run.Picture("label.png");
            run.Send("tap Add Asset");
            run.Send("type txtName Coat stand");
            run.Send("type txtAssetID HV-0100");
            run.Send("pick pkrAssetTypes ... Chairs");
            run.Send("pick pkrLocations ... ... Reception");
            run.Send("tab Docs (0)");
            for (var i = 0; i < 2; i++)
            {
                run.Send("tap Add Document");
                run.Send("tap Gallery");
                run.Send("file " + picture);
            }
            // A document of an asset that has not been saved yet can be removed; one of the two
            // remains.
            var screen = run.Send("tap Remove 1");
            Assert.Contains("*Docs (1)*", screen);
            Assert.Contains("listView: 1 rows", screen);
            run.Send("tab Details");
            run.Send("tap Save");
            // Saving the asset keeps only the document that was not removed.
            Assert.Contains("Docs (1)", Open(run, "Coat stand"));
        }

        [Fact]
        public void DisposalsLowerTheQuantityNotBelowZero()
        {
            using var run = Synced();
            Open(run, "Visitor chairs");
            // The seed has one disposal of two chairs, with proceeds of 20.
            Assert.Contains("Quantity: 2 | Proceeds: 20", run.Send("tab Disp. (1)"));
            run.Send("tap Dispose items");
            run.Send("type txtQuantity -1");
            run.Send("type txtDisposalProceeds 15 pounds");
            var screen = run.Send("tap Save").Replace("\r", "");
            // A negative quantity and proceeds that are not a number are both refused, in one
            // alert.
            Assert.Contains("Please enter valid quantity!\nPlease enter valid proceeds!", screen);
            run.Send("answer Ok");
            run.Send("type txtQuantity 1");
            run.Send("type txtDisposalProceeds 15");
            run.Send("type txtDescription Wobbly leg.");
            Assert.Contains("Quantity: 1 | Proceeds: 15 | Wobbly leg.", run.Send("tap Save"));
            // Disposing of one chair lowers the quantity by one, to 3.
            Assert.Contains("txtQuantity: \"3\"", run.Send("tab Details"));
            run.Send("tab Disp. (2)");
            run.Send("tap Dispose items");
            run.Send("type txtQuantity 5");
            run.Send("tap Save");
            // Disposing of five when only three are left brings the quantity to 0, not below it.
            Assert.Contains("txtQuantity: \"0\"", run.Send("tab Details"));
            // Both disposals are new to the server.
            Assert.Contains("Disposals | New: 2", Sync(run));
        }

        [Fact]
        public void ForSyncListShowsWhatTheNextSyncSends()
        {
            using var run = Synced();
            Open(run, "Meeting table");
            run.Send("type txtName Board table");
            run.Send("tap Save");
            run.OpenMenu("Sync");
            // The report lists what the next sync will send: here only the renamed table.
            var screen = run.Send("tap Sync Report");
            Assert.Contains("*For sync*", screen);
            Assert.Contains("lblResultsCount: (1)", screen);
            Assert.Contains("Board table | HV-0003", screen);
            // Selecting a row in the report opens that asset's form.
            Assert.Contains("txtName: \"Board table\"", run.Send("select 1"));
        }
    }
}
