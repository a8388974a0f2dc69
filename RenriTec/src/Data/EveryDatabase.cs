/*
 * Keeps the app's local SQLite store in one class that wraps a synchronous and an asynchronous
 * connection. For each table it offers reads, searches, an update-or-insert save, deletes and a
 * helper that picks the next local key. Most save methods update a stored row with a positive key
 * and otherwise insert it, and many give a new device-created row a negative key counting down
 * from -1. Rows changed on the device carry IsUpdated; GetAssetObjectsForSync gathers them into an
 * upload package, and SaveAssetSyncModel applies the server's package table by table and records
 * the sync last. The constructor creates the tables the other methods read, apart from
 * XAppSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.DeviceInfo;
using PriveRa.Offline;
using PriveRa.Offline.Models;
using PriveRa.Online.Models;
using ZENRIREN.XRest;
using ZENRIREN.XRest.Models;
using static ZENRIREN.XRest.Settings;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RenriTec.Data
{
    /// <summary>
    /// Holds the two connections from the ISQLite dependency service. Each table region repeats the
    /// same members: reads, a save that picks update or insert, a per-item bulk save, delete by key
    /// or by list, delete all, a transactional bulk insert and a next-key helper. Several methods
    /// reach the store through App.Database instead of this, so they act on whichever instance
    /// App.Database holds.
    /// </summary>
    public class EveryDatabase
    {
        /// <summary>
        /// Static, so every EveryDatabase instance shares this one lock. Only methods whose body
        /// sits inside lock(locker) are serialised by it. A C# lock is re-entrant on the same
        /// thread, so a locked method can call another locked method, as the list deletes do,
        /// without blocking itself.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Synchronous connection used by almost every method, including Backup and the sync
        /// routines. It is also handed out unchanged through Connection.
        /// </summary>
        SQLiteConnection database;
        /// <summary>
        /// Second connection from the same service. The ...Async queries and the location ID walks
        /// run on it, and none of them take locker.
        /// </summary>
        SQLiteAsyncConnection databaseAsync;

        #region Database
        /// <summary>
        /// Copies the whole SQLite file to the Downloads folder and returns its path for display.
        /// The path is shortened where the regex matches; otherwise the full path is returned.
        /// </summary>
        public async Task<string> BackupDatabase()
        {
            // The platform's IFolderPaths service supplies the Downloads directory. Paths below
            // are joined with a forward slash.
            string destinationDir = DependencyService.Get<IFolderPaths>().DownloadsPath;
            // App.AppName is formatted into the name, so the first candidate is
            // every.<AppName>.backup, with ".db" added at each existence check.
            string fileNameBase = string.Format("every.{0}.backup", App.AppName);
            string fileName = fileNameBase;
            string ext = ".db";

            // Storage write permission is requested only when not yet granted. The backup runs
            // whatever the user answers, so a denied request surfaces as a failure inside
            // database.Backup.
            if (await Permissions.CheckStatusAsync<Permissions.StorageWrite>() != PermissionStatus.Granted)
            {
                await Permissions.RequestAsync<Permissions.StorageWrite>();
            }

            // Picks the first free name and never overwrites an earlier backup. Example: if the
            // base name and _1 exist, the file becomes every.<app>.backup_2.db. Only suffixes up
            // to _99 are tried; once those are taken, the _99 name is reused.
            for (int i = 100, j = 1; File.Exists($"{destinationDir}/{fileName + ext}") && j < i; j++)
            {
                fileName = string.Format("{0}_{1}", fileNameBase, j);
            }

            string finalDestFilePath = $"{destinationDir}/{fileName + ext}";

            // An exception from the backup ends the method here, so no path is returned for a copy
            // that was not written.
            database.Backup(finalDestFilePath);

            // Keeps everything after the first run of digits that is followed by a slash. On
            // Android storage paths such as /storage/emulated/0/Download/x.db, this yields
            // Download/x.db.
            var match = System.Text.RegularExpressions.Regex
                .Match(input: finalDestFilePath, pattern: ".*?\\d+/(?<filePath>.*)");

            if (match.Success)
            {
                return match.Groups["filePath"].Value;
            }

            // Reached when the path has no run of digits followed by a slash, so the full path is
            // shown to the user.
            return
                finalDestFilePath;
        }

        /// <summary>
        /// Exposes the synchronous connection directly, so callers can run their own queries
        /// outside this class's lock.
        /// </summary>
        public SQLiteConnection Connection => database;
        #endregion

        #region XAsset CRUD DB Methods

        /// <summary>
        /// A null propertyKey returns assets of every property. ToList runs the query while the
        /// lock is still held, so the caller gets a finished list rather than a query that would
        /// execute later, outside the lock.
        /// </summary>
        public IEnumerable<XAsset> Assets_GetAll(int? propertyKey = null)
        {
            lock (locker)
            {
                if (propertyKey != null)
                {
                    return database.Table<XAsset>().Where(s => s.PropertyKey == propertyKey).ToList();
                }
                else
                {
                    return database.Table<XAsset>().ToList();
                }
            }
        }

        /// <summary>
        /// Returns the smallest key, not the largest. Keys created on the device are negative, so
        /// this is the most recently assigned local key, or 0 for an empty table.
        /// </summary>
        public int Assets_GetNextKey()
        {
            lock (locker)
            {
                // Count and the ordered read are two separate queries, both inside the lock.
                // Ascending order puts the smallest key first. Example: keys {5, -2, -7} give -7,
                // while {5, 9} give 5.
                if (database.Table<XAsset>().Count() > 0)
                {
                    return database.Table<XAsset>().OrderBy(s => s.AssetKey).FirstOrDefault().AssetKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XAsset Assets_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when no asset has this key.
                return database.Table<XAsset>().FirstOrDefault(x => x.AssetKey == id);
            }
        }

        /* DATABASE AGGREGATE METHODS */
        public List<XAsset> Assets_GetAllByTypeByPropertyKey(int? typeKey, int? propertyKey)
        {
            // Archived assets are left out, and both the type and the property must match. This
            // method and the others in this aggregate group run without locker; ToList executes
            // the query before returning.
            return database.Table<XAsset>()
                .Where(s => s.Archived != true &&
                    s.AssetTypeKey == typeKey &&
                    s.PropertyKey == propertyKey)
                .ToList();
        }

        public Task<List<XAsset>> Assets_GetAllByTypeByPropertyKeyAsync(int? typeKey, int? propertyKey)
        {
            // The query's task is returned without being awaited here, so an error inside the
            // query surfaces when the caller awaits the task.
            return databaseAsync.Table<XAsset>()
                .Where(s => s.Archived != true &&
                    s.AssetTypeKey == typeKey &&
                    s.PropertyKey == propertyKey)
                .ToListAsync();
        }

        public List<XAsset> Assets_GetAllByDepartmentByPropertyKey(int? departmentKey, int? propertyKey)
        {
            // Same filter as the type version, with DepartmentKey in place of AssetTypeKey.
            return database.Table<XAsset>()
                .Where(s => s.Archived != true &&
                    s.DepartmentKey == departmentKey &&
                    s.PropertyKey == propertyKey)
                .ToList();
        }

        public async Task<List<XAsset>> Assets_GetAllByDepartmentByPropertyKeyAsync(int? departmentKey, int? propertyKey)
        {
            // Runs on the async connection, and the result keeps table order because no ordering
            // is applied.
            return await databaseAsync.Table<XAsset>()
                .Where(s => s.Archived != true &&
                    s.DepartmentKey == departmentKey &&
                    s.PropertyKey == propertyKey)
                .ToListAsync();
        }

        public List<XAsset> Assets_GetAllByLocationByPropertyKey(int? locationKey, int? propertyKey)
        {
            // Same filter as the type version, with LocationKey in place of AssetTypeKey.
            return database.Table<XAsset>()
                .Where(s => s.Archived != true &&
                    s.LocationKey == locationKey &&
                    s.PropertyKey == propertyKey)
                .ToList();
        }

        public async Task<List<XAsset>> Assets_GetAllByLocationByPropertyKeyAsync(int? locationKey, int? propertyKey)
        {
            return await databaseAsync.Table<XAsset>()
                .Where(s => s.Archived != true &&
                    s.LocationKey == locationKey &&
                    s.PropertyKey == propertyKey)
                .ToListAsync();
        }

        /// <summary>
        /// IsUpdated marks rows changed on the device that still have to be sent to the server.
        /// Only rows of the given property are returned.
        /// </summary>
        public List<XAsset> Assets_GetAllForSyncByPropertyKey(int propertyKey)
        {
            // No Archived filter here, so an archived asset that was changed on the device is
            // still included for upload.
            return database.Table<XAsset>().Where(s => s.IsUpdated && s.PropertyKey == propertyKey).ToList();
        }
        /* DATABASE AGGREGATE METHODS */

        public int Assets_Save(XAsset item)
        {
            // Update or insert is decided from the stored row with the same AssetKey, found with
            // one query outside the lock.
            var existing = database.Table<XAsset>().FirstOrDefault(x => x.AssetKey == item.AssetKey);

            // Only a stored positive key is updated, and Update writes every column of item over
            // that row. A stored row whose key is zero or negative takes the insert path below
            // instead.
            if (existing != null && existing.AssetKey > 0)
            {
                database.Update(item);
                return item.AssetKey;
            }
            else
            {
                // A server copy that arrives with the same GUID as a device-only record replaces
                // that local row. Without this step both rows would remain, with the same GUID
                // under two keys.
                var existingGuid = database.Table<XAsset>().Where(x => x.GUID == item.GUID).FirstOrDefault();
                if (existingGuid != null && existingGuid.AssetKey <= 0)
                {
                    // Assets_Delete takes locker for the delete. The insert after it keeps
                    // whatever key item carries.
                    this.Assets_Delete(existingGuid.AssetKey);
                    database.Insert(item);
                    return item.AssetKey;
                }

                // Only a key of exactly 0 gets a fresh negative key. An item that already has a
                // negative key is inserted as given.
                if (item.AssetKey == 0)
                {
                    // Example: with stored keys {30, -1, -2}, a new asset with key 0 gets -3. The
                    // key is only computed, not reserved, so the asset must be inserted before the
                    // next key is asked for.
                    item.AssetKey = Assets_GetLastInsertedID();
                }
                database.Insert(item);
                return item.AssetKey;
            }
        }

        /// <summary>
        /// Each item is saved on its own, with no shared transaction. A failure part-way leaves the
        /// earlier items already written.
        /// </summary>
        public void Assets_SaveAll(List<XAsset> items)
        {
            // items must not be null, because foreach over a null list throws. The SaveAll methods
            // further down that use ?? fall back to an empty list instead.
            foreach (var item in items)
            {
                this.Assets_Save(item);
            }
        }

        /// <summary>
        /// Matches any part of the visible ID. Unlike Assets_Search, a null propertyKey here
        /// matches only assets with no property.
        /// </summary>
        public List<XAsset> Assets_SearchByBarcode(string barcode, int? propertyKey = null)
        {

            // Archived assets are excluded. Example: barcode 123 finds visible IDs A1234 and 123B
            // within the given property.
            lock (locker)
            {
                return database.Table<XAsset>()
                    .Where(x => x.Archived != true
                        && x.AssetVisibleID.Contains(barcode)
                        && x.PropertyKey == propertyKey)
                    .ToList();
            }
        }

        /// <summary>
        /// Finds other non-archived assets that already use this visible ID, so a duplicate code
        /// can be detected before saving. The asset being edited is left out.
        /// </summary>
        public List<XAsset> Assets_SearchByAssetVisibleID(int assetKey, string code, int? propertyKey = null)
        {
            lock (locker)
            {
                // Leaving out assetKey means an asset re-saved with its own unchanged code does
                // not count as a duplicate. Example: editing asset 7 with code X1 finds only other
                // assets coded X1.
                return database.Table<XAsset>()
                    .Where(x => x.Archived != true
                        && x.AssetKey != assetKey
                        && x.AssetVisibleID == code
                        && x.PropertyKey == propertyKey)
                    .ToList();
            }
        }

        /// <summary>
        /// Combines the SQL text and property filter of Assets_SearchMainQuery with in-memory
        /// filters. A null departmentKey, locationKeys or assetTypeKeys leaves that filter off, and
        /// every filter that is set must match.
        /// </summary>
        public List<XAsset> Assets_Search(string search = null,
                                int? propertyKey = null,
                                List<int> locationKeys = null,
                                List<int> assetTypeKeys = null,
                                int? departmentKey = null)
        {
            // An empty list is treated like null, meaning no filter. Without this, an empty list
            // would reject every asset.
            assetTypeKeys = (assetTypeKeys != null && assetTypeKeys.Count > 0) ? assetTypeKeys : null;
            locationKeys = (locationKeys != null && locationKeys.Count > 0) ? locationKeys : null;
            // The lock covers both the SQL query and the in-memory filtering, because the final
            // list is built inside it.
            lock (locker)
            {
                // Department, location and type filters run in memory after the SQL query, so the
                // whole property's non-archived assets are loaded first. Example: locationKeys [3]
                // and assetTypeKeys null keeps every asset at location 3.
                return Assets_SearchMainQuery(search, propertyKey)
                    .ToList()
                    .Where(asset =>
                    {
                        // A department mismatch rejects the asset before the location and type
                        // tests run.
                        if (departmentKey != null &&
                            departmentKey != asset.DepartmentKey)
                        {
                            return false;
                        }

                        if (locationKeys == null
                            || locationKeys.Any(p => p == asset.LocationKey))
                        {
                            // Example: with locationKeys [3] and assetTypeKeys [4, 6], an asset at
                            // location 3 of type 6 is kept, and one at location 3 of type 5 is
                            // dropped.
                            return assetTypeKeys == null
                                || assetTypeKeys.Any(p => p == asset.AssetTypeKey);
                        }

                        return false;
                    }).ToList();
            }
        }

        /// <summary>
        /// Same filtering as Assets_Search, but results are ordered by title. forSynced selects
        /// only changed rows (true), only unchanged rows (false) or both (null).
        /// </summary>
        public async Task<List<XAsset>> Assets_SearchAsync(string search = null,
                                int? propertyKey = null,
                                List<int> locationKeys = null,
                                List<int> assetTypeKeys = null,
                                int? departmentKey = null, bool? forSynced = null)
        {
            // Same empty-list rule as Assets_Search, so an empty list means no filter.
            assetTypeKeys = (assetTypeKeys != null && assetTypeKeys.Count > 0) ? assetTypeKeys : null;
            locationKeys = (locationKeys != null && locationKeys.Count > 0) ? locationKeys : null;
            // OrderBy is part of the SQL and the in-memory Where keeps that order, so the results
            // stay sorted by title after filtering. This path runs on the async connection without
            // locker.
            return (await Assets_SearchMainQueryAsync(search, propertyKey, forSynced).OrderBy(s => s.Title).ToListAsync())
                .Where(asset =>
                {
                    if (departmentKey != null &&
                        departmentKey != asset.DepartmentKey)
                    {
                        return false;
                    }

                    if (locationKeys == null
                        || locationKeys.Any(p => p == asset.LocationKey))
                    {
                        return assetTypeKeys == null
                            || assetTypeKeys.Any(p => p == asset.AssetTypeKey);
                    }

                    return false;
                }).ToList();
        }

        /// <summary>
        /// Scan differs from search only in the text match: the scanned code may appear anywhere in
        /// the visible ID, and the title is not considered. The location and type lists are not
        /// normalised here, so an empty list matches nothing.
        /// </summary>
        public List<XAsset> Assets_Scan(string scannedCode = null,
                                int? propertyKey = null,
                                List<int> locationKeys = null,
                                List<int> assetTypeKeys = null,
                                int? departmentKey = null)
        {
            lock (locker)
            {
                // Each result then passes the same department, location and type tests as in
                // Assets_Search.
                return Assets_SearchMainScanQuery(scannedCode, propertyKey)
                    .ToList()
                    .Where(asset =>
                    {
                        if (departmentKey != null &&
                            departmentKey != asset.DepartmentKey)
                        {
                            return false;
                        }

                        if (locationKeys == null
                            || locationKeys.Any(p => p == asset.LocationKey))
                        {
                            return assetTypeKeys == null
                                || assetTypeKeys.Any(p => p == asset.AssetTypeKey);
                        }

                        return false;
                    }).ToList();
            }
        }

        /// <summary>
        /// A null propertyKey searches all properties. Title is a case-insensitive substring match,
        /// while the visible ID must equal the search text apart from case.
        /// </summary>
        TableQuery<XAsset> Assets_SearchMainQuery(string search, int? propertyKey = null)
        {
            // Archived assets are excluded before any text filter is added. With a null
            // propertyKey the property test passes for every row.
            var query = database.Table<XAsset>()
                .Where(x => x.Archived != true && (propertyKey == null || x.PropertyKey == propertyKey));

            if (search != null && !string.IsNullOrEmpty(search))
            {
                // Both sides are lower-cased, so case is ignored. Example: search "pump" matches
                // the title "Water Pump" by containment and the visible ID "PUMP" by equality. It
                // does not match visible ID "PUMP-2" unless the title also matches.
                query = query.Where(x => x.Title.ToLower().Contains(search.ToLower()) || x.AssetVisibleID.ToLower() == search.ToLower());
            }

            // Returned unexecuted, so callers can add more conditions; the query runs only when
            // ToList is called.
            return query;
        }

        AsyncTableQuery<XAsset> Assets_SearchMainQueryAsync(string search, int? propertyKey = null, bool? forSync = null)
        {
            // Same base filter as Assets_SearchMainQuery, built on the async connection.
            var query = databaseAsync.Table<XAsset>()
                .Where(x => x.Archived != true && (propertyKey == null || x.PropertyKey == propertyKey));

            if (search != null && !string.IsNullOrEmpty(search))
            {
                query = query.Where(x => x.Title.ToLower().Contains(search.ToLower()) || x.AssetVisibleID.ToLower() == search.ToLower());
            }

            if (forSync == true)
            {
                query = query.Where(x => x.IsUpdated);
            }
            else if (forSync == false)
            {
                query = query.Where(x => !x.IsUpdated);
            }

            return query;
        }

        TableQuery<XAsset> Assets_SearchMainScanQuery(string scannedCode, int? propertyKey = null)
        {
            // A null or empty scannedCode adds no text filter, so every non-archived asset of the
            // property comes back.
            var query = database.Table<XAsset>()
                .Where(x => x.Archived != true && (propertyKey == null || x.PropertyKey == propertyKey));

            if (scannedCode != null && !string.IsNullOrEmpty(scannedCode))
            {
                query = query
                    .Where(x => x.AssetVisibleID.Contains(scannedCode));
            }

            return query;
        }

        /// <summary>
        /// Deletes by primary key and returns the number of rows removed, which is 0 when the key
        /// is absent.
        /// </summary>
        public int Assets_Delete(int id)
        {
            lock (locker)
            {
                return database.Delete<XAsset>(id);
            }
        }
        /// <summary>
        /// The nested Assets_Delete calls take the same lock again, which is allowed because the
        /// lock is re-entrant on the same thread.
        /// </summary>
        public void Assets_Delete(List<XAsset> itemsToDelete)
        {
            lock (locker)
            {
                foreach (var item in itemsToDelete)
                {
                    // Each delete is its own statement, with no shared transaction.
                    this.Assets_Delete(item.AssetKey);
                }
            }
        }
        /// <summary>
        /// Removes every asset of every property and returns how many rows were deleted.
        /// </summary>
        public int Assets_DeleteAll()
        {
            lock (locker)
            {
                return database.DeleteAll<XAsset>();
            }
        }

        /// <summary>
        /// Inserts the whole list inside one transaction, so either all rows are written or none
        /// are. Keys are taken from the items as given.
        /// </summary>
        public void Assets_InsertAll(List<XAsset> assets)
        {
            database.InsertAll(assets, true);
        }

        /// <summary>
        /// Next local key: one below the lowest negative key, or -1 when no negative key exists.
        /// Example: keys {12, -1, -3} give -4, and {12, 40} give -1. The same scheme repeats in
        /// every _GetLastInsertedID below that counts down.
        /// </summary>
        public int Assets_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                // With an empty table res stays 0, and the result is -1.
                if (database.Table<XAsset>().Count() > 0)
                {
                    // This check keeps positive keys out of the result. Without it, Min over {12,
                    // 40} would be 12 and the next key 11, a positive value that could clash with
                    // stored keys.
                    if (database.Table<XAsset>().Where(s => s.AssetKey < 0).Count() > 0)
                    {
                        res = database.Table<XAsset>().Min(q => q.AssetKey);
                    }
                }

                // The value is not reserved: asking twice before inserting returns the same key
                // both times.
                return (res - 1);
            }
        }
        #endregion /// XAsset CRUD DB Methods

        #region XAssetNotSynced CRUD DB Methods

        /// <summary>
        /// The list is returned as IEnumerable&lt;XAsset&gt;. That compiles because XAssetNotSynced
        /// is a reference subtype of XAsset and IEnumerable&lt;T&gt; is covariant. A null
        /// propertyKey returns rows of every property.
        /// </summary>
        public IEnumerable<XAsset> AssetsNotSynced_GetAll(int? propertyKey = null)
        {
            lock (locker)
            {
                if (propertyKey != null)
                {
                    return database.Table<XAssetNotSynced>().Where(s => s.PropertyKey == propertyKey).ToList();
                }
                else
                {
                    return database.Table<XAssetNotSynced>().ToList();
                }
            }
        }

        /// <summary>
        /// Smallest key in the not-synced table, found the same way as in Assets_GetNextKey, or 0
        /// when the table is empty.
        /// </summary>
        public int AssetsNotSynced_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XAssetNotSynced>().Count() > 0)
                {
                    return database.Table<XAssetNotSynced>().OrderBy(s => s.AssetKey).FirstOrDefault().AssetKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Reads from the XAssetNotSynced table but returns the row typed as XAsset.
        /// </summary>
        public XAsset AssetsNotSynced_GetByID(int id)
        {
            lock (locker)
            {
                return database.Table<XAssetNotSynced>().FirstOrDefault(x => x.AssetKey == id);
            }
        }

        /// <summary>
        /// Looks up the existing row in XAssetNotSynced but checks for a GUID match in the main
        /// XAsset table. A match deletes that device-only XAsset row; a new key comes from the
        /// XAssetNotSynced sequence.
        /// </summary>
        public int AssetsNotSynced_Save(XAssetNotSynced item)
        {
            var existing = database.Table<XAssetNotSynced>().FirstOrDefault(x => x.AssetKey == item.AssetKey);

            // As in Assets_Save, only a stored positive key leads to Update.
            if (existing != null && existing.AssetKey > 0)
            {
                database.Update(item);
                return item.AssetKey;
            }
            else
            {
                var existingGuid = database.Table<XAsset>().Where(x => x.GUID == item.GUID).FirstOrDefault();
                if (existingGuid != null && existingGuid.AssetKey <= 0)
                {
                    // The removed row is in XAsset. The insert below writes the item into
                    // XAssetNotSynced with the key it carries.
                    this.Assets_Delete(existingGuid.AssetKey);
                    database.Insert(item);
                    return item.AssetKey;
                }

                if (item.AssetKey == 0)
                {
                    // The key comes from XAssetNotSynced's own countdown, which is separate from
                    // XAsset's.
                    item.AssetKey = AssetsNotSynced_GetLastInsertedID();
                }
                database.Insert(item);
                return item.AssetKey;
            }
        }

        public void AssetsNotSynced_SaveAll(List<XAssetNotSynced> items)
        {
            // items must not be null.
            foreach (var item in items)
            {
                this.AssetsNotSynced_Save(item);
            }
        }

        /// <summary>
        /// There is no Archived filter here, unlike the XAsset search queries. The query is
        /// returned unexecuted.
        /// </summary>
        TableQuery<XAssetNotSynced> AssetsNotSynced_Search(string search, int? propertyKey = null)
        {
            var query = database.Table<XAssetNotSynced>()
                .Where(x => (propertyKey == null || x.PropertyKey == propertyKey));

            if (search != null && !string.IsNullOrEmpty(search))
            {
                query = query.Where(x => x.Title.ToLower().Contains(search.ToLower()) || x.AssetVisibleID.ToLower() == search.ToLower());
            }

            return query;
        }

        /// <summary>
        /// The location, type and department arguments are accepted but not applied. Only text,
        /// property and title order affect the result.
        /// </summary>
        public async Task<List<XAssetNotSynced>> AssetsNotSynced_SearchAsync(string search = null,
                                int? propertyKey = null,
                                List<int> locationKeys = null,
                                List<int> assetTypeKeys = null,
                                int? departmentKey = null)
        {
            // The title order is applied in SQL before the list is built.
            return  await AssetsNotSynced_SearchMainQueryAsync(search, propertyKey)
                .OrderBy(s => s.Title).ToListAsync();
        }

        AsyncTableQuery<XAssetNotSynced> AssetsNotSynced_SearchMainQueryAsync(string search, int? propertyKey = null)
        {
            // Same text rule as Assets_SearchMainQuery: the title contains the text, or the
            // visible ID equals it, both lower-cased.
            var query = databaseAsync.Table<XAssetNotSynced>()
                .Where(x => (propertyKey == null || x.PropertyKey == propertyKey));

            if (search != null && !string.IsNullOrEmpty(search))
            {
                query = query.Where(x => x.Title.ToLower().Contains(search.ToLower()) || x.AssetVisibleID.ToLower() == search.ToLower());
            }

            return query;
        }

        /// <summary>
        /// Deletes from XAssetNotSynced by primary key and returns the row count.
        /// </summary>
        public int AssetsNotSynced_Delete(int id)
        {
            lock (locker)
            {
                return database.Delete<XAssetNotSynced>(id);
            }
        }
        /// <summary>
        /// Overload for the not-synced list. It deletes from XAssetNotSynced even though the name
        /// matches the XAsset overload.
        /// </summary>
        public void Assets_Delete(List<XAssetNotSynced> itemsToDelete)
        {
            // Overload resolution picks this version for a List<XAssetNotSynced>, because List<T>
            // is not covariant and the XAsset overload cannot accept it.
            lock (locker)
            {
                foreach (var item in itemsToDelete)
                {
                    this.AssetsNotSynced_Delete(item.AssetKey);
                }
            }
        }
        /// <summary>
        /// Clears the not-synced table for all properties. SaveAssetSyncModel does this before
        /// storing the server's list.
        /// </summary>
        public int AssetsNotSynced_DeleteAll()
        {
            lock (locker)
            {
                return database.DeleteAll<XAssetNotSynced>();
            }
        }

        /// <summary>
        /// Bulk insert in one transaction, with the keys taken as given.
        /// </summary>
        public void AssetsNotSynced_InsertAll(List<XAssetNotSynced> assets)
        {
            database.InsertAll(assets, true);
        }

        /// <summary>
        /// Same countdown scheme as Assets_GetLastInsertedID, computed over XAssetNotSynced only.
        /// </summary>
        public int AssetsNotSynced_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XAssetNotSynced>().Count() > 0)
                {
                    if (database.Table<XAssetNotSynced>().Where(s => s.AssetKey < 0).Count() > 0)
                    {
                        res = database.Table<XAssetNotSynced>().Min(q => q.AssetKey);
                    }
                }

                return (res - 1);
            }
        }
        #endregion /// XAssetNotSynced CRUD DB Methods

        #region XAssetType CRUD DB Methods

        public List<XAssetType> AssetTypes_GetAll()
        {
            lock (locker)
            {
                // Select(i => i) is an identity projection, so this returns every asset type
                // across all properties.
                return database.Table<XAssetType>().Select(i => i).ToList();
            }
        }
        public List<XAssetType> AssetTypes_GetAll(int? propertyKey)
        {
            lock (locker)
            {
                // Only types whose PropertyKey equals the argument are returned.
                return database.Table<XAssetType>().Select(i => i).Where(s => s.PropertyKey == propertyKey).ToList();
            }
        }

        public int AssetTypes_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XAssetType>().Count() > 0)
                {
                    // Smallest AssetTypeKey, or 0 when the table is empty.
                    return database.Table<XAssetType>().OrderBy(s => s.AssetTypeKey).FirstOrDefault().AssetTypeKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XAssetType AssetTypes_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when no type has this key. The recursive name and inheritance
                // helpers below rely on this lookup for each parent.
                return database.Table<XAssetType>().FirstOrDefault(x => x.AssetTypeKey == id);
            }
        }

        public List<XAssetType> AssetTypes_GetByParentID(int? parentKey, int? propertyKey)
        {
            lock (locker)
            {
                // Both the parent key and the property must match.
                return database.Table<XAssetType>().Where(x => x.AssetTypeParentKey == parentKey && x.PropertyKey == propertyKey).ToList();
            }
        }

        public async Task<List<XAssetType>> AssetTypes_GetByParentIDAsync(int? parentKey, int? propertyKey)
        {
            // Same filter on the async connection, without locker.
            return await databaseAsync.Table<XAssetType>()
                    .Where(x => x.AssetTypeParentKey == parentKey && x.PropertyKey == propertyKey)
                    .ToListAsync();
        }

        /// <summary>
        /// Unlike Assets_Save, only a negative key is replaced with a fresh local key. A key of 0
        /// is inserted as is.
        /// </summary>
        public int AssetTypes_Save(XAssetType item)
        {
            var existing = database.Table<XAssetType>().FirstOrDefault(x => x.AssetTypeKey == item.AssetTypeKey);

            if (existing != null && existing.AssetTypeKey > 0)
            {
                database.Update(item);
                return item.AssetTypeKey;
            }
            else
            {
                // Example: a new type with key -5, when the lowest stored key is -7, is stored as
                // -8. A type with key 12 that is not yet stored is inserted as 12.
                if (item.AssetTypeKey < 0)
                {
                    item.AssetTypeKey = AssetTypes_GetLastInsertedID();
                }
                database.Insert(item);
                return item.AssetTypeKey;
            }
        }

        public void AssetTypes_SaveAll(List<XAssetType> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.AssetTypes_Save(item);
            }
        }

        public int AssetTypes_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one type by primary key and returns the row count.
                return database.Delete<XAssetType>(id);
            }
        }
        public void AssetTypes_Delete(List<XAssetType> itemsToDelete)
        {
            lock (locker)
            {
                foreach (var item in itemsToDelete)
                {
                    // SaveAssetSyncModel uses this list delete to drop the current property's
                    // types before inserting the server's.
                    this.AssetTypes_Delete(item.AssetTypeKey);
                }
            }
        }
        public int AssetTypes_DeleteAll()
        {
            lock (locker)
            {
                // Removes types of every property.
                return database.DeleteAll<XAssetType>();
            }
        }

        public void AssetTypes_InsertAll(List<XAssetType> assetsTypes)
        {
            // Bulk insert in one transaction. SaveAssetSyncModel calls it after the property's old
            // types are deleted.
            database.InsertAll(assetsTypes, true);
        }

        public int AssetTypes_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XAssetType>().Count() > 0)
                {
                    if (database.Table<XAssetType>().Where(s => s.AssetTypeKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over AssetTypeKey.
                        res = database.Table<XAssetType>().Min(q => q.AssetTypeKey);
                    }
                }

                return (res - 1);
            }
        }

        /// <summary>
        /// Root types get a "&gt;" marker, and each ancestor adds "... " in front of the title.
        /// Example: root A, child B, grandchild C give "&gt;A", "... B" and "... ... C".
        /// </summary>
        public List<XAssetType> AssetTypes_BuildFullNames(List<XAssetType> list)
        {
            // Items are changed in place and the same list is returned. Each item costs one lookup
            // per ancestor, because its padding is rebuilt from scratch.
            foreach (var item in list)
            {
                if (item.AssetTypeParentKey == null)
                {
                    // A root's padding is empty, so a root's FullTitle is ">" followed by its
                    // title.
                    item.FullTitle = ">" + this.AssetTypes_GetParentPaddings(item) + item.Title;
                }
                else
                {
                    item.FullTitle = this.AssetTypes_GetParentPaddings(item) + item.Title;
                }
            }

            return list;
        }

        /// <summary>
        /// Builds a slash path from the root down, for example "Tools/Power/Drill". It needs every
        /// ancestor present locally, because a missing parent would be passed on as null.
        /// </summary>
        public string AssetTypes_BuildFullName(XAssetType type)
        {
            // Recursion ends at a type with no parent. Example: Drill under Power under Tools.
            // Drill asks for Power, Power asks for Tools, Tools returns "Tools", which becomes
            // "Tools/Power" and then "Tools/Power/Drill".
            if (type.AssetTypeParentKey == null)
            {
                return type.Title;
            }
            else
            {
                var parent = this.AssetTypes_GetByID(type.AssetTypeParentKey.Value);
                string name = this.AssetTypes_BuildFullName(parent);

                return name + "/" + type.Title;
            }
        }

        /// <summary>
        /// Returns the type itself when it exists with a positive key. Types with a zero or
        /// negative key give an empty list.
        /// </summary>
        public List<XAssetType> AssetTypes_GetRecursiveByID(int id)
        {
            // The result starts with the type itself, and each child's subtree is appended.
            var results = new List<XAssetType>();

            var assetType = database.Table<XAssetType>().FirstOrDefault(x => x.AssetTypeKey == id);
            // A missing type or a non-positive key ends the walk here, so types with local
            // negative keys never appear in the result, nor do any types below them.
            if (assetType != null && assetType.AssetTypeKey > 0)
            {
                results.Add(assetType);

                // The query runs as the foreach enumerates it, and each child recurses with its
                // own queries.
                foreach (var item in database.Table<XAssetType>().Where(s => s.AssetTypeParentKey == assetType.AssetTypeKey))
                {
                    var childResults = this.AssetTypes_GetRecursiveByID(item.AssetTypeKey);
                    // Union appends the child's results and skips any already present under the
                    // type's equality. ToList then builds a new list.
                    results = results.Union(childResults).ToList();
                }
            }

            return results;
        }
        /// <summary>
        /// Optimized SQLite Call
        /// </summary>
        /// <param name="id"></param>
        /// <param name="resultList"></param>
        /// <returns></returns>
        public async Task<int> AssetTypes_GetIDsRecursiveByIDAsync(int id, List<int> resultList)
        {
            // Although declared async, each query is waited on with .Result, so the calling thread
            // is held during every query; only the recursive calls are awaited.
            var assetType = databaseAsync.Table<XAssetType>().Where(x => x.AssetTypeKey == id).FirstOrDefaultAsync().Result;

            if (assetType != null && assetType.AssetTypeKey > 0)
            {
                // Initial the list
                if (resultList == null) resultList = new List<int>();

                // IDs are added to the caller's list depth first, with a parent before its
                // children.
                resultList.Add(assetType.AssetTypeKey);

                var children = databaseAsync.Table<XAssetType>().Where(s => s.AssetTypeParentKey == assetType.AssetTypeKey).ToListAsync().Result;
                foreach (var item in children)
                {
                    await this.AssetTypes_GetIDsRecursiveByIDAsync(item.AssetTypeKey, resultList);
                }
            }

            // Returns 1 whenever it completes, because the useful output is what was added to
            // resultList. A null resultList is replaced by a list local to this call, which the
            // caller never sees.
            return 1;
        }

        /// <summary>
        /// Synchronous depth-first walk. The caller must pass a non-null list to get the IDs back.
        /// </summary>
        public void AssetTypes_GetIDsRecursiveByID(int id, List<int> resultList)
        {
            // Same walk on the synchronous connection, without locker.
            var assetType = database.Table<XAssetType>().Where(x => x.AssetTypeKey == id).FirstOrDefault();

            if (assetType != null && assetType.AssetTypeKey > 0)
            {
                // Initial the list
                if (resultList == null) resultList = new List<int>();

                resultList.Add(assetType.AssetTypeKey);

                // Children are read into a list before recursing, so each level's query has
                // finished before the next one starts.
                var children = database.Table<XAssetType>().Where(s => s.AssetTypeParentKey == assetType.AssetTypeKey).ToList();
                foreach (var item in children)
                {
                     this.AssetTypes_GetIDsRecursiveByID(item.AssetTypeKey, resultList);
                }
            }
        }

        /// <summary>
        /// Returns the given type and what it finds below it as a distinct list. A missing type, or
        /// one with a non-positive key, gives an empty list.
        /// </summary>
        public List<int> AssetTypes_GetIDsRecursiveByID(int id)
        {
            // Each level builds a fresh list that its parent merges.
            var results = new List<int>();

            var assetType = database.Table<XAssetType>()
                .FirstOrDefault(x => x.AssetTypeKey == id);
            if (assetType != null && assetType.AssetTypeKey > 0)
            {
                // Example: type 5 with children 8 and 9, and type 11 under 9, gives [5, 8, 9, 11].
                // Union on ints also drops any ID reached twice.
                results.Add(assetType.AssetTypeKey);

                foreach (var item in database.Table<XAssetType>().Where(s => s.AssetTypeParentKey == assetType.AssetTypeKey))
                {
                    var childResults = this.AssetTypes_GetIDsRecursiveByID(item.AssetTypeKey);
                    results = results.Union(childResults).ToList();
                }
            }

            return results;
        }

        /// <summary>
        /// Adds one "... " per ancestor. Recursion stops at a root (no parent) or at a parent that
        /// is not found locally.
        /// </summary>
        string AssetTypes_GetParentPaddings(XAssetType item)
        {
            // A null item ends the recursion with an empty string. This happens past a root, or
            // when a parent key points at a type that is not stored locally.
            if (item == null)
            {
                return string.Empty;
            }

            XAssetType parent = null;
            string result = "... ";

            if (item.AssetTypeParentKey == null)
            {
                result = string.Empty;
            }
            else
            {
                parent = this.AssetTypes_GetByID(item.AssetTypeParentKey.Value);
            }

            // Trace for C under B under A: A gives "", B gives "" + "... ", and C gives "... " +
            // "... ", so C's padding is "... ... ". The ancestors' padding comes before this
            // level's marker.
            return this.AssetTypes_GetParentPaddings(parent) + result;
        }

        /// <summary>
        /// Walks up the parent chain until it finds a type with its own DefaultLifeExpected. It
        /// returns null when no ancestor sets one.
        /// </summary>
        public decimal? AssetType_GetFinalDefaultLifeExpected(XAssetType item)
        {
            // The item's own value wins, even when a parent holds a different one.
            if (item.DefaultLifeExpected == null)
            {
                if (item.AssetTypeParentKey != null)
                {
                    var parent = this.AssetTypes_GetByID(item.AssetTypeParentKey.Value);
                    // The recursion goes through App.Database instead of this, so it reads from
                    // the instance that App.Database holds.
                    return App.Database.AssetType_GetFinalDefaultLifeExpected(parent);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return item.DefaultLifeExpected;
            }
        }
        /// <summary>
        /// Same inheritance rule for cost. Example: a child with no cost under a parent costing 250
        /// yields 250.
        /// </summary>
        public decimal? AssetType_GetFinalDefaultCost(XAssetType item)
        {
            if (item.DefaultCost == null)
            {
                if (item.AssetTypeParentKey != null)
                {
                    var parent = this.AssetTypes_GetByID(item.AssetTypeParentKey.Value);
                    // Unlike the life-expected version, this recursion goes through this.
                    return this.AssetType_GetFinalDefaultCost(parent);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // A stored cost of 0 is not null, so it stops the walk and is returned as 0.
                return item.DefaultCost;
            }
        }

        #endregion /// XAssetType CRUD DB Methods

        #region XAssetNotes CRUD DB Methods

        public IEnumerable<XAssetNotes> AssetNotes_GetAll()
        {
            lock (locker)
            {
                // Every note across all properties, materialised inside the lock.
                return database.Table<XAssetNotes>().Select(i => i).ToList();
            }
        }
        public List<XAssetNotes> AssetNotes_GetAll(int? propertyKey)
        {
            lock (locker)
            {
                // Only notes of the given property.
                return database.Table<XAssetNotes>().Select(i => i).Where(s => s.PropertyKey == propertyKey).ToList();
            }
        }

        public List<XAssetNotes> AssetNotes_GetAllForAsset(int assetKey)
        {
            lock (locker)
            {
                // Notes are matched by asset key only, with no property filter.
                return database.Table<XAssetNotes>().Select(i => i).Where(s => s.AssetKey == assetKey).ToList();
            }
        }

        public int AssetNotes_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XAssetNotes>().Count() > 0)
                {
                    // Smallest AssetNotesKey, or 0 when the table is empty.
                    return database.Table<XAssetNotes>().OrderBy(s => s.AssetNotesKey).FirstOrDefault().AssetNotesKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XAssetNotes AssetNotes_GetByID(int id)
        {
            lock (locker)
            {
                return database.Table<XAssetNotes>().FirstOrDefault(x => x.AssetNotesKey == id);
            }
        }

        public List<XAssetNotes> AssetNotes_GetAllForSyncByPropertyKey(int propertyKey)
        {
            // Runs without locker. It returns the property's notes that still carry IsUpdated.
            return database.Table<XAssetNotes>().Where(s => s.IsUpdated && s.PropertyKey == propertyKey).ToList();
        }

        /// <summary>
        /// With skipUpdateField true, a save leaves IsUpdated as it is. This lets server data be
        /// stored without marking it for upload again.
        /// </summary>
        public int AssetNotes_Save(XAssetNotes item, bool skipUpdateField = false)
        {
            var existing = database.Table<XAssetNotes>().FirstOrDefault(x => x.AssetNotesKey == item.AssetNotesKey);

            // Notes treat any non-zero stored key as updatable, so editing a device-only note with
            // a negative key rewrites that row instead of inserting a new one.
            if (existing != null && existing.AssetNotesKey != 0)
            {
                // The flag is set before Update, so the stored row gets IsUpdated in the same
                // write.
                if (!skipUpdateField) item.IsUpdated = true;
                database.Update(item);
                return item.AssetNotesKey;
            }
            else
            {
                // A new note with a key of 0, or a negative key not in the table, gets a fresh
                // negative key. A positive key that is not yet in the table is inserted unchanged.
                if (item.AssetNotesKey <= 0)
                {
                    if (!skipUpdateField) item.IsUpdated = true;
                    item.AssetNotesKey = AssetNotes_GetLastInsertedID();
                }
                // A positive key not yet stored reaches this insert without IsUpdated being
                // touched, whatever skipUpdateField says.
                database.Insert(item);
                return item.AssetNotesKey;
            }
        }

        public void AssetNotes_SaveAll(List<XAssetNotes> items, bool skipUpdateField = false)
        {
            foreach (var item in items)
            {
                // skipUpdateField is passed to every item. SaveAssetSyncModel passes true for
                // server data.
                this.AssetNotes_Save(item, skipUpdateField);
            }
        }

        public int AssetNotes_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one note by primary key and returns the row count.
                return database.Delete<XAssetNotes>(id);
            }
        }
        public void AssetNotes_Delete(List<XAssetNotes> itemsToDelete)
        {
            lock (locker)
            {
                foreach (var item in itemsToDelete)
                {
                    // SaveAssetSyncModel uses this list delete to drop device-only notes after a
                    // merge.
                    this.AssetNotes_Delete(item.AssetNotesKey);
                }
            }
        }
        public int AssetNotes_DeleteAll()
        {
            lock (locker)
            {
                // Removes notes of every property.
                return database.DeleteAll<XAssetNotes>();
            }
        }

        public void AssetNotes_InsertAll(List<XAssetNotes> items)
        {
            // Bulk insert in one transaction. Rows keep their keys and IsUpdated values as given.
            database.InsertAll(items, true);
        }

        public int AssetNotes_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XAssetNotes>().Count() > 0)
                {
                    if (database.Table<XAssetNotes>().Where(s => s.AssetNotesKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over AssetNotesKey.
                        res = database.Table<XAssetNotes>().Min(q => q.AssetNotesKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion /// XAssetNotes CRUD DB Methods

        #region XAssetDocuments CRUD DB Methods

        public IEnumerable<XAssetDocument> AssetDocuments_GetAll()
        {
            lock (locker)
            {
                // Every document across all properties.
                return database.Table<XAssetDocument>().Select(i => i).ToList();
            }
        }
        public List<XAssetDocument> AssetDocuments_GetAll(int? propertyKey)
        {
            lock (locker)
            {
                // Only documents of the given property.
                return database.Table<XAssetDocument>().Select(i => i).Where(s => s.PropertyKey == propertyKey).ToList();
            }
        }

        public List<XAssetDocument> AssetDocuments_GetAllForAsset(int assetKey, int propertyKey)
        {
            lock (locker)
            {
                // Documents are linked to an asset through SourceKey, and the property must match
                // as well.
                return database.Table<XAssetDocument>().Select(i => i).Where(s => s.SourceKey == assetKey && s.PropertyKey == propertyKey).ToList();
            }
        }

        public int AssetDocuments_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XAssetDocument>().Count() > 0)
                {
                    // Smallest DocumentKey, or 0 when the table is empty.
                    return database.Table<XAssetDocument>().OrderBy(s => s.DocumentKey).FirstOrDefault().DocumentKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XAssetDocument AssetDocuments_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when no document has this key.
                return database.Table<XAssetDocument>().FirstOrDefault(x => x.DocumentKey == id);
            }
        }

        public List<XAssetDocument> AssetDocuments_GetAllForSyncByPropertyKey(int propertyKey)
        {
            // Runs without locker and returns the property's documents flagged with IsUpdated.
            return database.Table<XAssetDocument>().Where(s => s.IsUpdated && s.PropertyKey == propertyKey).ToList();
        }

        public int AssetDocuments_Save(XAssetDocument item, bool skipUpdateField = false)
        {
            var existing = database.Table<XAssetDocument>().FirstOrDefault(x => x.DocumentKey == item.DocumentKey);

            // Only a stored positive key is updated, whereas notes update any non-zero stored key.
            if (existing != null && existing.DocumentKey > 0)
            {
                if (!skipUpdateField) item.IsUpdated = true;
                database.Update(item);
                return item.DocumentKey;
            }
            else
            {
                // Keys of 0 and below both take a fresh negative key. skipUpdateField works as it
                // does for notes.
                if (item.DocumentKey <= 0)
                {
                    if (!skipUpdateField) item.IsUpdated = true;
                    item.DocumentKey = AssetDocuments_GetLastInsertedID();
                }
                database.Insert(item);
                return item.DocumentKey;
            }
        }

        public void AssetDocuments_SaveAll(List<XAssetDocument> items, bool skipUpdateField = false)
        {
            foreach (var item in items)
            {
                // skipUpdateField is passed through to each item.
                this.AssetDocuments_Save(item, skipUpdateField);
            }
        }

        public int AssetDocuments_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one document by primary key and returns the row count.
                return database.Delete<XAssetDocument>(id);
            }
        }
        public void AssetDocuments_Delete(List<XAssetDocument> itemsToDelete)
        {
            lock (locker)
            {
                foreach (var item in itemsToDelete)
                {
                    // SaveAssetSyncModel uses this to drop device-only documents after a merge.
                    this.AssetDocuments_Delete(item.DocumentKey);
                }
            }
        }
        public int AssetDocuments_DeleteAll()
        {
            lock (locker)
            {
                // Removes documents of every property.
                return database.DeleteAll<XAssetDocument>();
            }
        }

        public void AssetDocuments_InsertAll(List<XAssetDocument> items)
        {
            // Bulk insert in one transaction, with keys as given.
            database.InsertAll(items, true);
        }

        public int AssetDocuments_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XAssetDocument>().Count() > 0)
                {
                    if (database.Table<XAssetDocument>().Where(s => s.DocumentKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over DocumentKey.
                        res = database.Table<XAssetDocument>().Min(q => q.DocumentKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion /// XAssetDocuments CRUD DB Methods

        #region XAssetAuditSessions CRUD DB Methods

        public IEnumerable<XAssetAuditSessions> AssetAuditSessions_GetAll()
        {
            lock (locker)
            {
                // Every audit session, with no property filter.
                return database.Table<XAssetAuditSessions>().Select(i => i).ToList();
            }
        }

        public int AssetAuditSessions_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XAssetAuditSessions>().Count() > 0)
                {
                    // Smallest AuditSessionKey, or 0 when the table is empty.
                    return database.Table<XAssetAuditSessions>().OrderBy(s => s.AuditSessionKey).FirstOrDefault().AuditSessionKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XAssetAuditSessions AssetAuditSessions_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when no session has this key.
                return database.Table<XAssetAuditSessions>().FirstOrDefault(x => x.AuditSessionKey == id);
            }
        }

        public List<XAssetAuditSessions> AssetAuditSessions_GetAllForSyncByPropertyKey(int propertyKey)
        {
            // Runs without locker and returns the property's sessions flagged with IsUpdated.
            return database.Table<XAssetAuditSessions>().Where(s => s.IsUpdated && s.PropertyKey == propertyKey).ToList();
        }

        /// <summary>
        /// Every save marks the session as changed. A new session with a key of 0 or below gets a
        /// fresh negative key.
        /// </summary>
        public int AssetAuditSessions_Save(XAssetAuditSessions item)
        {
            var existing = database.Table<XAssetAuditSessions>().FirstOrDefault(x => x.AuditSessionKey == item.AuditSessionKey);

            // As with notes, any non-zero stored key is updated. Unlike notes, there is no option
            // to save without setting IsUpdated.
            if (existing != null && existing.AuditSessionKey != 0)
            {
                item.IsUpdated = true;
                database.Update(item);
                return item.AuditSessionKey;
            }
            else
            {
                if (item.AuditSessionKey <= 0)
                {
                    item.IsUpdated = true;
                    item.AuditSessionKey = AssetAuditSessions_GetLastInsertedID();
                }
                // A positive key not yet stored is inserted as given, without IsUpdated being set.
                database.Insert(item);
                return item.AuditSessionKey;
            }
        }

        public void AssetAuditSessions_SaveAll(List<XAssetAuditSessions> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.AssetAuditSessions_Save(item);
            }
        }

        public int AssetAuditSessions_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one session by primary key and returns the row count.
                return database.Delete<XAssetAuditSessions>(id);
            }
        }
        public int AssetAuditSessions_DeleteAll()
        {
            lock (locker)
            {
                // Removes sessions of every property.
                return database.DeleteAll<XAssetAuditSessions>();
            }
        }

        public void AssetAuditSessions_InsertAll(List<XAssetAuditSessions> items)
        {
            // Bulk insert in one transaction, with keys as given.
            database.InsertAll(items, true);
        }

        public int AssetAuditSessions_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XAssetAuditSessions>().Count() > 0)
                {
                    if (database.Table<XAssetAuditSessions>().Where(s => s.AuditSessionKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over AuditSessionKey.
                        res = database.Table<XAssetAuditSessions>().Min(q => q.AuditSessionKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion /// XAssetAuditSessions CRUD DB Methods

        #region XAssetAuditSessionEntries CRUD DB Methods

        public IEnumerable<XAssetAuditSessionEntries> AssetAuditSessionEntries_GetAll()
        {
            lock (locker)
            {
                // Every audit entry across all sessions.
                return database.Table<XAssetAuditSessionEntries>().Select(i => i).ToList();
            }
        }

        public int AssetAuditSessionEntries_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XAssetAuditSessionEntries>().Count() > 0)
                {
                    // Smallest AuditSessionEntryKey, or 0 when the table is empty.
                    return database.Table<XAssetAuditSessionEntries>().OrderBy(s => s.AuditSessionEntryKey).FirstOrDefault().AuditSessionEntryKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XAssetAuditSessionEntries AssetAuditSessionEntries_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when no entry has this key.
                return database.Table<XAssetAuditSessionEntries>().FirstOrDefault(x => x.AuditSessionEntryKey == id);
            }
        }

        /// <summary>
        /// The propertyKey argument is not used. Every changed entry is returned whatever its
        /// property.
        /// </summary>
        public List<XAssetAuditSessionEntries> AssetAuditSessionEntries_GetAllForSyncByPropertyKey(int propertyKey)
        {
            return database.Table<XAssetAuditSessionEntries>().Where(s => s.IsUpdated).ToList();
        }

        /// <summary>
        /// One entry per asset per session. A new entry for a pair that already exists updates
        /// TypeOfAction and LastUpdated on the stored row instead of adding a second row.
        /// </summary>
        public int AssetAuditSessionEntries_Save(XAssetAuditSessionEntries item)
        {
            var existing = database.Table<XAssetAuditSessionEntries>().FirstOrDefault(x => x.AuditSessionEntryKey == item.AuditSessionEntryKey);

            // Only a stored positive key is updated directly.
            if (existing != null && existing.AuditSessionEntryKey > 0)
            {
                item.IsUpdated = true;
                database.Update(item);
                return item.AuditSessionEntryKey;
            }
            else
            {
                // The flag is set on item. When the asset and session pair already exists below,
                // the stored row is updated instead and keeps its own IsUpdated value.
                item.IsUpdated = true;

                if (item.AuditSessionEntryKey <= 0)
                {
                    // Example: scanning asset 40 again in session -2, which already has entry -5,
                    // updates entry -5 and returns -5 instead of adding a row.
                    var editingExisting = database.Table<XAssetAuditSessionEntries>().FirstOrDefault(x => x.AssetKey == item.AssetKey && x.AuditSessionKey == item.AuditSessionKey);
                    if (editingExisting != null)
                    {
                        // Update what's up
                        editingExisting.TypeOfAction = item.TypeOfAction;
                        editingExisting.LastUpdated = item.LastUpdated;

                        database.Update(editingExisting);
                        return editingExisting.AuditSessionEntryKey;
                    }
                }

                // Any item reaching here is given a fresh negative key, even one that arrived with
                // a positive key.
                item.AuditSessionEntryKey = AssetAuditSessionEntries_GetLastInsertedID();
                database.Insert(item);
                return item.AuditSessionEntryKey;
            }
        }

        public void AssetAuditSessionEntries_SaveAll(List<XAssetAuditSessionEntries> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.AssetAuditSessionEntries_Save(item);
            }
        }

        public int AssetAuditSessionEntries_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one entry by primary key and returns the row count.
                return database.Delete<XAssetAuditSessionEntries>(id);
            }
        }

        public int AssetAuditSessionEntries_DeleteAll()
        {
            lock (locker)
            {
                // Removes entries of every session.
                return database.DeleteAll<XAssetAuditSessionEntries>();
            }
        }

        public void AssetAuditSessionEntries_InsertAll(List<XAssetAuditSessionEntries> items)
        {
            // Bulk insert in one transaction, with keys as given.
            database.InsertAll(items, true);
        }

        public int AssetAuditSessionEntries_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XAssetAuditSessionEntries>().Count() > 0)
                {
                    if (database.Table<XAssetAuditSessionEntries>().Where(s => s.AuditSessionEntryKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over AuditSessionEntryKey.
                        res = database.Table<XAssetAuditSessionEntries>().Min(q => q.AuditSessionEntryKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion /// XAssetAuditSessionEntries CRUD DB Methods

        #region XAssetDescAssetTypeQuestions CRUD DB Methods

        public IEnumerable<XAssetDescAssetTypeQuestions> AssetDescAssetTypeQuestions_GetAll()
        {
            lock (locker)
            {
                // Every row of the table, with no property filter.
                return database.Table<XAssetDescAssetTypeQuestions>().Select(i => i).ToList();
            }
        }

        public int AssetDescAssetTypeQuestions_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XAssetDescAssetTypeQuestions>().Count() > 0)
                {
                    // Smallest DescAssetTypeQuestionKey, or 0 when the table is empty.
                    return database.Table<XAssetDescAssetTypeQuestions>().OrderBy(s => s.DescAssetTypeQuestionKey).FirstOrDefault().DescAssetTypeQuestionKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XAssetDescAssetTypeQuestions AssetDescAssetTypeQuestions_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when the key is not stored.
                return database.Table<XAssetDescAssetTypeQuestions>().FirstOrDefault(x => x.DescAssetTypeQuestionKey == id);
            }
        }

        public List<XAssetDescAssetTypeQuestions> AssetDescAssetTypeQuestions_GetAllForSyncByPropertyKey(int propertyKey)
        {
            // There is no property filter, so changed rows of every property are returned, as for
            // audit entries.
            return database.Table<XAssetDescAssetTypeQuestions>().Where(s => s.IsUpdated).ToList();
        }

        /// <summary>
        /// Only a negative key is renumbered. A key of 0 is inserted as given, and the method
        /// returns Insert's row count rather than the key.
        /// </summary>
        public int AssetDescAssetTypeQuestions_Save(XAssetDescAssetTypeQuestions item)
        {
            var existing = database.Table<XAssetDescAssetTypeQuestions>().FirstOrDefault(x => x.DescAssetTypeQuestionKey == item.DescAssetTypeQuestionKey);

            // Only a stored positive key leads to Update, which also sets IsUpdated.
            if (existing != null && existing.DescAssetTypeQuestionKey > 0)
            {
                item.IsUpdated = true;
                database.Update(item);
                return item.DescAssetTypeQuestionKey;
            }
            else
            {
                // Example: key -3 that is not stored becomes the next countdown key and is
                // flagged. A key of 0, or a positive key not yet stored, is inserted unchanged
                // with IsUpdated left as given.
                if (item.DescAssetTypeQuestionKey < 0)
                {
                    item.IsUpdated = true;
                    item.DescAssetTypeQuestionKey = AssetDescAssetTypeQuestions_GetLastInsertedID();
                }
                return database.Insert(item);
            }
        }

        public void AssetDescAssetTypeQuestions_SaveAll(List<XAssetDescAssetTypeQuestions> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.AssetDescAssetTypeQuestions_Save(item);
            }
        }

        public int AssetDescAssetTypeQuestions_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one row by primary key and returns the row count.
                return database.Delete<XAssetDescAssetTypeQuestions>(id);
            }
        }

        public int AssetDescAssetTypeQuestions_DeleteAll()
        {
            lock (locker)
            {
                // Clears the table for every property. SaveAssetSyncModel does this before
                // inserting the server's rows.
                return database.DeleteAll<XAssetDescAssetTypeQuestions>();
            }
        }

        public void AssetDescAssetTypeQuestions_InsertAll(List<XAssetDescAssetTypeQuestions> items)
        {
            // Bulk insert in one transaction, with keys as given.
            database.InsertAll(items, true);
        }

        public int AssetDescAssetTypeQuestions_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XAssetDescAssetTypeQuestions>().Count() > 0)
                {
                    if (database.Table<XAssetDescAssetTypeQuestions>().Where(s => s.DescAssetTypeQuestionKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over DescAssetTypeQuestionKey.
                        res = database.Table<XAssetDescAssetTypeQuestions>().Min(q => q.DescAssetTypeQuestionKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion /// XAssetDescAssetTypeQuestions CRUD DB Methods

        #region XAssetDescAnswer CRUD DB Methods

        public IEnumerable<XAssetDescAnswer> XAssetDescAnswer_GetAll()
        {
            lock (locker)
            {
                // Every answer, with no property filter.
                return database.Table<XAssetDescAnswer>().Select(i => i).ToList();
            }
        }

        public int XAssetDescAnswer_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XAssetDescAnswer>().Count() > 0)
                {
                    // Smallest DescriptionAnswerKey, or 0 when the table is empty.
                    return database.Table<XAssetDescAnswer>().OrderBy(s => s.DescriptionAnswerKey).FirstOrDefault().DescriptionAnswerKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XAssetDescAnswer XAssetDescAnswer_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when the key is not stored.
                return database.Table<XAssetDescAnswer>().FirstOrDefault(x => x.DescriptionAnswerKey == id);
            }
        }

        public List<XAssetDescAnswer> XAssetDescAnswer_GetAllForSyncByPropertyKey(int propertyKey)
        {
            // There is no property filter, so changed answers of every property are returned.
            return database.Table<XAssetDescAnswer>().Where(s => s.IsUpdated).ToList();
        }

        /// <summary>
        /// Same key and return rules as the question save above.
        /// </summary>
        public int XAssetDescAnswer_Save(XAssetDescAnswer item)
        {
            var existing = database.Table<XAssetDescAnswer>().FirstOrDefault(x => x.DescriptionAnswerKey == item.DescriptionAnswerKey);

            // Only a stored positive key is updated, and it is flagged with IsUpdated.
            if (existing != null && existing.DescriptionAnswerKey > 0)
            {
                item.IsUpdated = true;
                database.Update(item);
                return item.DescriptionAnswerKey;
            }
            else
            {
                // Only a negative key is renumbered and flagged. Keys of 0 or above are inserted
                // unchanged.
                if (item.DescriptionAnswerKey < 0)
                {
                    item.IsUpdated = true;
                    item.DescriptionAnswerKey = XAssetDescAnswer_GetLastInsertedID();
                }
                return database.Insert(item);
            }
        }

        public void XAssetDescAnswer_SaveAll(List<XAssetDescAnswer> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.XAssetDescAnswer_Save(item);
            }
        }

        public int XAssetDescAnswer_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one answer by primary key and returns the row count.
                return database.Delete<XAssetDescAnswer>(id);
            }
        }

        public int XAssetDescAnswer_DeleteAll()
        {
            lock (locker)
            {
                // Clears answers for every property.
                return database.DeleteAll<XAssetDescAnswer>();
            }
        }

        public void XAssetDescAnswer_InsertAll(List<XAssetDescAnswer> items)
        {
            // Bulk insert in one transaction, with keys as given.
            database.InsertAll(items, true);
        }

        public int XAssetDescAnswer_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XAssetDescAnswer>().Count() > 0)
                {
                    if (database.Table<XAssetDescAnswer>().Where(s => s.DescriptionAnswerKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over DescriptionAnswerKey.
                        res = database.Table<XAssetDescAnswer>().Min(q => q.DescriptionAnswerKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion /// XAssetDescAnswer CRUD DB Methods

        #region XAssetDescQuestion CRUD DB Methods

        public IEnumerable<XAssetDescQuestion> XAssetDescQuestion_GetAll()
        {
            lock (locker)
            {
                // Every question, with no property filter.
                return database.Table<XAssetDescQuestion>().Select(i => i).ToList();
            }
        }

        public int XAssetDescQuestion_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XAssetDescQuestion>().Count() > 0)
                {
                    // Smallest DescQuestionKey, or 0 when the table is empty.
                    return database.Table<XAssetDescQuestion>().OrderBy(s => s.DescQuestionKey).FirstOrDefault().DescQuestionKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XAssetDescQuestion XAssetDescQuestion_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when the key is not stored.
                return database.Table<XAssetDescQuestion>().FirstOrDefault(x => x.DescQuestionKey == id);
            }
        }

        public List<XAssetDescQuestion> XAssetDescQuestion_GetAllForSyncByPropertyKey(int propertyKey)
        {
            // There is no property filter, so changed questions of every property are returned.
            return database.Table<XAssetDescQuestion>().Where(s => s.IsUpdated).ToList();
        }

        /// <summary>
        /// Same key and return rules as the question save above.
        /// </summary>
        public int XAssetDescQuestion_Save(XAssetDescQuestion item)
        {
            var existing = database.Table<XAssetDescQuestion>().FirstOrDefault(x => x.DescQuestionKey == item.DescQuestionKey);

            // Only a stored positive key is updated, and it is flagged with IsUpdated.
            if (existing != null && existing.DescQuestionKey > 0)
            {
                item.IsUpdated = true;
                database.Update(item);
                return item.DescQuestionKey;
            }
            else
            {
                // Only a negative key is renumbered and flagged. Keys of 0 or above are inserted
                // unchanged.
                if (item.DescQuestionKey < 0)
                {
                    item.IsUpdated = true;
                    item.DescQuestionKey = XAssetDescQuestion_GetLastInsertedID();
                }
                return database.Insert(item);
            }
        }

        public void XAssetDescQuestion_SaveAll(List<XAssetDescQuestion> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.XAssetDescQuestion_Save(item);
            }
        }

        public int XAssetDescQuestion_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one question by primary key and returns the row count.
                return database.Delete<XAssetDescQuestion>(id);
            }
        }

        public int XAssetDescQuestion_DeleteAll()
        {
            lock (locker)
            {
                // Clears questions for every property.
                return database.DeleteAll<XAssetDescQuestion>();
            }
        }

        public void XAssetDescQuestion_InsertAll(List<XAssetDescQuestion> items)
        {
            // Bulk insert in one transaction, with keys as given.
            database.InsertAll(items, true);
        }

        public int XAssetDescQuestion_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XAssetDescQuestion>().Count() > 0)
                {
                    if (database.Table<XAssetDescQuestion>().Where(s => s.DescQuestionKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over DescQuestionKey.
                        res = database.Table<XAssetDescQuestion>().Min(q => q.DescQuestionKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion /// XAssetDescQuestion CRUD DB Methods

        #region XAssetQuantityChanges CRUD DB Methods

        public IEnumerable<XAssetQuantityChanges> XAssetQuantityChanges_GetAll()
        {
            lock (locker)
            {
                // Every quantity change across all properties.
                return database.Table<XAssetQuantityChanges>().Select(i => i).ToList();
            }
        }
        public List<XAssetQuantityChanges> XAssetQuantityChanges_GetAll(int? propertyKey)
        {
            lock (locker)
            {
                // Only changes of the given property.
                return database.Table<XAssetQuantityChanges>().Select(i => i).Where(s => s.PropertyKey == propertyKey).ToList();
            }
        }

        public List<XAssetQuantityChanges> XAssetQuantityChanges_GetAllByAsset(int assetKey)
        {
            lock (locker)
            {
                // Changes are matched by asset key only, with no property filter.
                return database.Table<XAssetQuantityChanges>().Select(i => i).Where(s => s.AssetKey == assetKey).ToList();
            }
        }

        public int XAssetQuantityChanges_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XAssetQuantityChanges>().Count() > 0)
                {
                    // Smallest QuantityChangesKey, or 0 when the table is empty.
                    return database.Table<XAssetQuantityChanges>().OrderBy(s => s.QuantityChangesKey).FirstOrDefault().QuantityChangesKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XAssetQuantityChanges XAssetQuantityChanges_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when the key is not stored.
                return database.Table<XAssetQuantityChanges>().FirstOrDefault(x => x.QuantityChangesKey == id);
            }
        }

        public List<XAssetQuantityChanges> XAssetQuantityChanges_GetAllForSyncByPropertyKey(int propertyKey)
        {
            // Runs without locker and returns the property's changes flagged with IsUpdated.
            return database.Table<XAssetQuantityChanges>().Where(s => s.IsUpdated && s.PropertyKey == propertyKey).ToList();
        }

        /// <summary>
        /// skipUpdateField has the same meaning as for notes: true keeps IsUpdated unchanged so
        /// server rows are not sent back.
        /// </summary>
        public int XAssetQuantityChanges_Save(XAssetQuantityChanges item, bool skipUpdateField = false)
        {
            var existing = database.Table<XAssetQuantityChanges>().FirstOrDefault(x => x.QuantityChangesKey == item.QuantityChangesKey);

            // Only a stored positive key is updated. IsUpdated is set unless skipUpdateField is
            // true.
            if (existing != null && existing.QuantityChangesKey > 0)
            {
                if (!skipUpdateField) item.IsUpdated = true;
                database.Update(item);
                return item.QuantityChangesKey;
            }
            else
            {
                // Keys of 0 and below take a fresh negative key. A positive key not yet stored is
                // inserted unchanged, without IsUpdated being touched.
                if (item.QuantityChangesKey <= 0)
                {
                    if (!skipUpdateField) item.IsUpdated = true;
                    item.QuantityChangesKey = XAssetQuantityChanges_GetLastInsertedID();
                }
                database.Insert(item);
                return item.QuantityChangesKey;
            }
        }

        public void XAssetQuantityChanges_SaveAll(List<XAssetQuantityChanges> items, bool skipUpdateField = false)
        {
            foreach (var item in items)
            {
                // skipUpdateField is passed to each item. SaveAssetSyncModel passes true.
                this.XAssetQuantityChanges_Save(item, skipUpdateField);
            }
        }

        public int XAssetQuantityChanges_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one change by primary key and returns the row count.
                return database.Delete<XAssetQuantityChanges>(id);
            }
        }
        public void XAssetQuantityChanges_Delete(List<XAssetQuantityChanges> itemsToDelete)
        {
            lock (locker)
            {
                foreach (var item in itemsToDelete)
                {
                    // SaveAssetSyncModel uses this to drop device-only changes after a merge.
                    this.XAssetQuantityChanges_Delete(item.QuantityChangesKey);
                }
            }
        }
        public int XAssetQuantityChanges_DeleteAll()
        {
            lock (locker)
            {
                // Removes changes of every property.
                return database.DeleteAll<XAssetQuantityChanges>();
            }
        }

        public void XAssetQuantityChanges_InsertAll(List<XAssetQuantityChanges> items)
        {
            // Bulk insert in one transaction, with keys as given.
            database.InsertAll(items, true);
        }

        public int XAssetQuantityChanges_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XAssetQuantityChanges>().Count() > 0)
                {
                    if (database.Table<XAssetQuantityChanges>().Where(s => s.QuantityChangesKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over QuantityChangesKey.
                        res = database.Table<XAssetQuantityChanges>().Min(q => q.QuantityChangesKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion /// XAssetQuantityChanges CRUD DB Methods

        #region XLocation CRUD DB Methods
        public List<XLocation> XLocation_GetAll()
        {
            lock (locker)
            {
                // Every location across properties, in table order with no OrderingIndex sort.
                return database.Table<XLocation>().Select(i => i).ToList();
            }
        }
        /// <summary>
        /// Locations are returned in OrderingIndex order, so the display order follows the server's
        /// ordering.
        /// </summary>
        public List<XLocation> XLocation_GetAll(int? propertyKey)
        {
            lock (locker)
            {
                return database.Table<XLocation>().Select(i => i)
                    .Where(s => s.PropertyKey == propertyKey)
                    .OrderBy(s => s.OrderingIndex).ToList();
            }
        }

        public List<XLocation> XLocation_GetAllByParentID(int? parentKey, int? propertyKey)
        {
            lock (locker)
            {
                // With the same parent and property, siblings come back in OrderingIndex order.
                return database.Table<XLocation>().Select(i => i)
                    .Where(s => s.PropertyKey == propertyKey && s.ParentKey == parentKey)
                    .OrderBy(s => s.OrderingIndex).ToList();
            }
        }
        public async Task<List<XLocation>> XLocation_GetAllByParentIDAsync(int? parentKey, int? propertyKey)
        {
            // Same filter and order on the async connection, without locker.
            return await databaseAsync.Table<XLocation>().Where(s => s.PropertyKey == propertyKey && s.ParentKey == parentKey)
                .OrderBy(s => s.OrderingIndex).ToListAsync();
        }

        public int XLocation_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XLocation>().Count() > 0)
                {
                    // Smallest LocationKey, or 0 when the table is empty.
                    return database.Table<XLocation>().OrderBy(s => s.LocationKey).FirstOrDefault().LocationKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XLocation XLocation_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when no location has this key. The name and padding helpers below
                // look up each parent with it.
                return database.Table<XLocation>().FirstOrDefault(x => x.LocationKey == id);
            }
        }

        /// <summary>
        /// Only a negative key is renumbered, and a key of 0 is inserted as given, as with types
        /// and departments.
        /// </summary>
        public int XLocation_Save(XLocation item)
        {
            var existing = database.Table<XLocation>().FirstOrDefault(x => x.LocationKey == item.LocationKey);

            if (existing != null && existing.LocationKey > 0)
            {
                database.Update(item);
                return item.LocationKey;
            }
            else
            {
                // Example: a new location with key -4, when the lowest stored key is -9, is stored
                // as -10. A location with key 0 keeps 0.
                if (item.LocationKey < 0)
                {
                    item.LocationKey = XLocation_GetLastInsertedID();
                }
                database.Insert(item);
                return item.LocationKey;
            }
        }

        public void XLocation_SaveAll(List<XLocation> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.XLocation_Save(item);
            }
        }

        public int XLocation_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one location by primary key and returns the row count.
                return database.Delete<XLocation>(id);
            }
        }
        public void XLocation_Delete(List<XLocation> itemsToDelete)
        {
            lock (locker)
            {
                foreach (var item in itemsToDelete)
                {
                    // SaveAssetSyncModel uses this to drop the current property's locations before
                    // inserting the server's.
                    this.XLocation_Delete(item.LocationKey);
                }
            }
        }
        public int XLocation_DeleteAll()
        {
            lock (locker)
            {
                // Removes locations of every property.
                return database.DeleteAll<XLocation>();
            }
        }

        public void XLocation_InsertAll(List<XLocation> items)
        {
            // Bulk insert in one transaction, with keys as given.
            database.InsertAll(items, true);
        }

        public int XLocation_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XLocation>().Count() > 0)
                {
                    if (database.Table<XLocation>().Where(s => s.LocationKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over LocationKey.
                        res = database.Table<XLocation>().Min(q => q.LocationKey);
                    }
                }

                return (res - 1);
            }
        }

        /// <summary>
        /// Same "&gt;" and "... " scheme as for asset types, applied to location names.
        /// </summary>
        public List<XLocation> XLocation_BuildFullNames(List<XLocation> list)
        {
            foreach (var item in list)
            {
                if (item.ParentKey == null)
                {
                    // A root's padding is empty, so the result is ">" followed by the name.
                    item.FullName = ">" + this.GetParentPaddings(item) + item.Name;
                }
                else
                {
                    item.FullName = this.GetParentPaddings(item) + item.Name;
                }
            }

            return list;
        }

        public string XLocation_BuildFullName(XLocation location)
        {
            // Recursion stops at a location with no parent. Example: Room under Floor under Site
            // gives "Site/Floor/Room".
            if (location.ParentKey == null)
            {
                return location.Name;
            }
            else
            {
                var parent = this.XLocation_GetByID(location.ParentKey.Value);
                string name = this.XLocation_BuildFullName(parent);

                return name + "/" + location.Name;
            }
        }

        /// <summary>
        /// Optimized SQLite Call
        /// </summary>
        /// <param name="id"></param>
        /// <param name="resultList"></param>
        /// <returns></returns>
        public async Task<int> XLocation_GetIDsRecursiveByIDAsync(int id, List<int> resultList)
        {
            // Each query is waited on with .Result, so the calling thread is held during it; only
            // the recursive calls are awaited.
            var assetLocation = databaseAsync.Table<XLocation>().Where(x => x.LocationKey == id).FirstOrDefaultAsync().Result;

            if (assetLocation != null && assetLocation.LocationKey > 0)
            {
                // Initial the list
                if (resultList == null) resultList = new List<int>();

                // IDs are added to the caller's list depth first, with a parent before its
                // children.
                resultList.Add(assetLocation.LocationKey);

                var children = databaseAsync.Table<XLocation>().Where(s => s.ParentKey == assetLocation.LocationKey).ToListAsync().Result;
                foreach (var item in children)
                {
                    await this.XLocation_GetIDsRecursiveByIDAsync(item.LocationKey, resultList);
                }
            }

            // Returns 1 whenever it completes. A null resultList is replaced by a list local to
            // this call, which the caller never sees.
            return 1;
        }

        /// <summary>
        /// Blocks on the async connection through .Result, so it must not run where that
        /// connection's tasks need the current thread to complete.
        /// </summary>
        public void XLocation_GetIDsRecursiveByID(int id, List<int> resultList)
        {
            var assetLocation = databaseAsync.Table<XLocation>().Where(x => x.LocationKey == id).FirstOrDefaultAsync().Result;

            if (assetLocation != null && assetLocation.LocationKey > 0)
            {
                // Initial the list
                if (resultList == null) resultList = new List<int>();

                // A null resultList is replaced locally, so the caller must pass a non-null list
                // to see the IDs.
                resultList.Add(assetLocation.LocationKey);
                var children = databaseAsync.Table<XLocation>().Where(s => s.ParentKey == assetLocation.LocationKey).ToListAsync().Result;
                foreach (var item in children)
                {
                    this.XLocation_GetIDsRecursiveByID(item.LocationKey, resultList);
                }
            }
        }

        /// <summary>
        /// A null location ends the recursion with an empty string, either past a root or when a
        /// parent is not stored locally.
        /// </summary>
        string GetParentPaddings(XLocation location)
        {
            if (location == null)
            {
                return string.Empty;
            }

            XLocation parent = null;
            string result = "... ";

            if (location.ParentKey == null)
            {
                result = string.Empty;
            }
            else
            {
                parent = this.XLocation_GetByID(location.ParentKey.Value);
            }

            // The ancestors' padding comes before this level's "... ", so a location two levels
            // below a root gets "... ... ".
            return this.GetParentPaddings(parent) + result;
        }

        #endregion /// XLocation CRUD DB Methods

        #region XMultiProp CRUD DB Methods

        public List<XMultiProp> XMultiProp_GetAll()
        {
            lock (locker)
            {
                // Every property row stored for multi-property use.
                return database.Table<XMultiProp>().Select(i => i).ToList();
            }
        }

        public XMultiProp XMultiProp_GetByID(int propertyKey)
        {
            lock (locker)
            {
                // Rows are looked up by PropertyKey. Returns null when the property is not stored.
                return database.Table<XMultiProp>().FirstOrDefault(x => x.PropertyKey == propertyKey);
            }
        }

        /// <summary>
        /// Property keys always come from the server, so a new row is inserted with its key
        /// unchanged.
        /// </summary>
        public int XMultiProp_Save(XMultiProp item)
        {
            var existing = database.Table<XMultiProp>().FirstOrDefault(x => x.PropertyKey == item.PropertyKey);

            // Only a stored positive key is updated.
            if (existing != null && existing.PropertyKey > 0)
            {
                database.Update(item);
                return item.PropertyKey;
            }
            else
            {
                database.Insert(item);
                return item.PropertyKey;
            }
        }

        public void XMultiProp_SaveAll(List<XMultiProp> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.XMultiProp_Save(item);
            }
        }

        public int XMultiProp_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one row by primary key and returns the row count.
                return database.Delete<XMultiProp>(id);
            }
        }

        public int XMultiProp_DeleteAll()
        {
            lock (locker)
            {
                // ClearAssetData calls this along with the asset tables.
                return database.DeleteAll<XMultiProp>();
            }
        }

        public void XMultiProp_InsertAll(List<XMultiProp> items)
        {
            // Bulk insert in one transaction, with keys as given.
            database.InsertAll(items, true);
        }

        #endregion /// XMultiProp CRUD DB Methods

        #region XAssetDepartment CRUD DB Methods

        public List<XAssetDepartment> XAssetDepartment_GetAll()
        {
            lock (locker)
            {
                // Every department across properties.
                return database.Table<XAssetDepartment>().Select(i => i).ToList();
            }
        }
        public async Task<List<XAssetDepartment>> XAssetDepartment_GetAllAsync()
        {
            // Every department, read on the async connection without locker.
            return await databaseAsync.Table<XAssetDepartment>().ToListAsync();
        }
        public List<XAssetDepartment> XAssetDepartment_GetAll(int? propertyKey)
        {
            lock (locker)
            {
                // Only departments of the given property.
                return database.Table<XAssetDepartment>().Select(i => i).Where(s => s.PropertyKey == propertyKey).ToList();
            }
        }
        public async Task<List<XAssetDepartment>> XAssetDepartment_GetAllAsync(int? propertyKey)
        {
            // Only the given property's departments, read on the async connection.
            return await databaseAsync.Table<XAssetDepartment>().Where(s => s.PropertyKey == propertyKey).ToListAsync();
        }

        public int XAssetDepartment_GetNextKey()
        {
            lock (locker)
            {
                if (database.Table<XAssetDepartment>().Count() > 0)
                {
                    // Smallest DepartmentKey, or 0 when the table is empty.
                    return database.Table<XAssetDepartment>().OrderBy(s => s.DepartmentKey).FirstOrDefault().DepartmentKey;
                }
                else
                {
                    return 0;
                }
            }
        }

        public XAssetDepartment XAssetDepartment_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when no department has this key.
                return database.Table<XAssetDepartment>().FirstOrDefault(x => x.DepartmentKey == id);
            }
        }

        public int XAssetDepartment_Save(XAssetDepartment item)
        {
            var existing = database.Table<XAssetDepartment>().FirstOrDefault(x => x.DepartmentKey == item.DepartmentKey);

            // Only a stored positive key is updated.
            if (existing != null && existing.DepartmentKey > 0)
            {
                database.Update(item);
                return item.DepartmentKey;
            }
            else
            {
                // Only a negative key is renumbered. Example: -2, when the lowest stored key is
                // -6, becomes -7. A key of 0 is inserted as 0.
                if (item.DepartmentKey < 0)
                {
                    item.DepartmentKey = XAssetDepartment_GetLastInsertedID();
                }
                database.Insert(item);
                return item.DepartmentKey;
            }
        }

        public void XAssetDepartment_SaveAll(List<XAssetDepartment> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.XAssetDepartment_Save(item);
            }
        }

        public int XAssetDepartment_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one department by primary key and returns the row count.
                return database.Delete<XAssetDepartment>(id);
            }
        }
        public void XAssetDepartment_Delete(List<XAssetDepartment> itemsToDelete)
        {
            lock (locker)
            {
                foreach (var item in itemsToDelete)
                {
                    // SaveAssetSyncModel uses this to drop the current property's departments
                    // before inserting the server's.
                    this.XAssetDepartment_Delete(item.DepartmentKey);
                }
            }
        }
        public int XAssetDepartment_DeleteAll()
        {
            lock (locker)
            {
                // Removes departments of every property.
                return database.DeleteAll<XAssetDepartment>();
            }
        }

        public void XAssetDepartment_InsertAll(List<XAssetDepartment> items)
        {
            // Bulk insert in one transaction, with keys as given.
            database.InsertAll(items, true);
        }

        public int XAssetDepartment_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XAssetDepartment>().Count() > 0)
                {
                    if (database.Table<XAssetDepartment>().Where(s => s.DepartmentKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over DepartmentKey.
                        res = database.Table<XAssetDepartment>().Min(q => q.DepartmentKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion /// XAssetDepartment CRUD DB Methods

        #region Sync Related DB Methods

        /* Use this to get the objects to be synced, put it in XvmSync model to send via RestSharp */
        public XvmAssetSync GetAssetObjectsForSync(bool invokeSyncReset = false)
        {
            /* Generate new sync and save early to the database */
            var syncBase = new XSync();
            // A device that has never synced passes null. The error log is then not limited by
            // date, and the server is told there is no earlier sync.
            DateTime? lastSync = App.Database.Sync_GetLastSyncServerTimeByProperty(App.CurrentSettings.CurrentPropertyKey.Value);
            // GenerateSyncObj is static and reads the current user and property from
            // App.CurrentSettings. lastSync becomes PreviousSyncServerTime, which also bounds the
            // error log sent below.
            EveryDatabase.GenerateSyncObj(syncBase, SyncType.Asset, lastSync);
            // Sync keys count upward from 1, unlike the negative local keys used for data rows.
            syncBase.SyncKey = App.Database.Sync_GetLastInsertedID();
            // The draft is stored before the package is built. GenerateSyncObj leaves ServerTime
            // unset, so while it stays unset, Sync_GetLastUnfinished can match this row. In the
            // package, InvokeSyncReset is true when no asset of the current property is stored,
            // for example before the first download or after ClearAssetData.
            App.Database.Sync_Save(syncBase);

            // Every list is limited to the current property. CurrentPropertyKey and CurrentUserKey
            // must be set, or .Value throws.
            return new XvmAssetSync(syncBase)
            {
                Assets = App.Database.Assets_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value),
                AssetNotes = App.Database.AssetNotes_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value),
                AssetDocuments = App.Database.AssetDocuments_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value),
                AuditSessions = App.Database.AssetAuditSessions_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value),
                AuditSessionEntries = App.Database.AssetAuditSessionEntries_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value),
                DescAssetTypeQuestions = App.Database.AssetDescAssetTypeQuestions_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value),
                DescAnswers = App.Database.XAssetDescAnswer_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value),
                DescQuestions = App.Database.XAssetDescQuestion_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value),
                QuantityChanges = App.Database.XAssetQuantityChanges_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value),
                // Tab log export
                Errors = App.Database.Errors_GetAllByUserIDandDate(App.CurrentSettings.CurrentUserKey.Value, syncBase.PreviousSyncServerTime),
                // Invoke a reset of sync on the server
                InvokeSyncReset = this.database.Table<XAsset>().Where(s => s.PropertyKey == App.CurrentSettings.CurrentPropertyKey.Value).Count() == 0
            };
        }

        /// <summary>
        /// Removes changed notes, documents, quantity changes, audit sessions and audit entries
        /// before server data is applied. This assumes the server's package already includes those
        /// changes; assets are left alone. userKey is not used.
        /// </summary>
        public void CleanDirtyRecords(int propertyKey, int userKey)
        {

            // Each list is read in full first, and then every row in it is deleted by key, one
            // statement at a time.
            foreach (var item in this.AssetNotes_GetAllForSyncByPropertyKey(propertyKey))
            {
                this.AssetNotes_Delete(item.AssetNotesKey);
            }

            foreach (var item in this.AssetDocuments_GetAllForSyncByPropertyKey(propertyKey))
            {
                this.AssetDocuments_Delete(item.DocumentKey);
            }

            foreach (var item in this.XAssetQuantityChanges_GetAllForSyncByPropertyKey(propertyKey))
            {
                this.XAssetQuantityChanges_Delete(item.QuantityChangesKey);
            }

            foreach (var item in this.AssetAuditSessions_GetAllForSyncByPropertyKey(propertyKey))
            {
                this.AssetAuditSessions_Delete(item.AuditSessionKey);
            }

            // That query ignores propertyKey, so changed audit entries of every property are
            // removed here.
            foreach (var item in this.AssetAuditSessionEntries_GetAllForSyncByPropertyKey(propertyKey))
            {
                this.AssetAuditSessionEntries_Delete(item.AuditSessionEntryKey);
            }
        }

        /// <summary>
        /// Applies a downloaded package. The steps run in order: drop local changes first, then
        /// merge or replace each table, and record the sync last.
        /// </summary>
        public void SaveAssetSyncModel(XvmAssetSync model)
        {
            // Save Assets
            var siteKey = model.PropertyKey;
            // siteKey is the package's property, but the checks below use the current property
            // from settings, so the two are expected to match. A missing UserKey becomes -1.
            this.CleanDirtyRecords(siteKey, model.UserKey ?? -1);
            // An empty local table gets a single bulk insert. Otherwise each asset is merged one
            // by one so that GUID matches replace device-only rows.
            if (this.Assets_GetAll(App.CurrentSettings.CurrentPropertyKey).Count() > 0)
            {
                // Each asset goes through Assets_Save. A stored positive key is overwritten, and a
                // device-only row with the same GUID is replaced.
                App.Database.Assets_SaveAll(model.Assets);
            }
            else
            {
                App.Database.Assets_InsertAll(model.Assets);
            }

            // Save Notes
            var existingNotes = this.AssetNotes_GetAll(App.CurrentSettings.CurrentPropertyKey.Value);
            // The list is captured before the merge, so the notes pruned afterwards are exactly
            // those that existed when the download arrived.
            if (existingNotes.Count > 0)
            {
                // skipUpdateField true keeps the server's notes from being flagged for upload
                // again.
                App.Database.AssetNotes_SaveAll(model.AssetNotes, skipUpdateField: true);
            }
            else
            {
                App.Database.AssetNotes_InsertAll(model.AssetNotes);
            }
            // Device-only notes listed before the merge are removed afterwards, because the server
            // copies replaced them.
            this.AssetNotes_Delete(existingNotes.Where(s => s.AssetNotesKey <= 0).ToList());

            // Save Documents
            var existingDocuments = this.AssetDocuments_GetAll(App.CurrentSettings.CurrentPropertyKey.Value);
            if (existingDocuments.Count > 0)
            {
                App.Database.AssetDocuments_SaveAll(model.AssetDocuments, skipUpdateField: true);
            }
            else
            {
                App.Database.AssetDocuments_InsertAll(model.AssetDocuments);
            }
            // Same merge-then-prune order as for notes: merge the server's documents, then drop
            // the device-only ones listed earlier.
            this.AssetDocuments_Delete(existingDocuments.Where(s => s.DocumentKey <= 0).ToList());

            // Save Types
            var existingTypes = this.AssetTypes_GetAll(App.CurrentSettings.CurrentPropertyKey.Value);

            // Types, departments and locations are replaced outright for the current property
            // rather than merged.
            App.Database.AssetTypes_Delete(existingTypes);
            // The property's old types are removed first, and then the server's list is inserted
            // in one transaction.
            App.Database.AssetTypes_InsertAll(model.AssetTypes);

            // Calculate final cost
            foreach (var item in this.AssetTypes_GetAll(App.CurrentSettings.CurrentPropertyKey.Value))
            {
                // This runs only after all types are inserted, because the inherited values walk
                // up through parents that must already be stored. Example: a child with no life
                // expectancy under a parent with 10 gets DefaultLifeExpectedCalculated 10.
                item.DefaultCostCalculated = App.Database.AssetType_GetFinalDefaultCost(item);
                item.DefaultLifeExpectedCalculated = App.Database.AssetType_GetFinalDefaultLifeExpected(item);

                if (item.DefaultCostCalculated != null || item.DefaultLifeExpectedCalculated != null)
                {
                    // A type with a stored positive key is updated in place here. Types with
                    // nothing inherited are left untouched.
                    App.Database.AssetTypes_Save(item);
                }
            }

            // Save QuantityChanges
            var existingQuantityChanges = this.XAssetQuantityChanges_GetAll(App.CurrentSettings.CurrentPropertyKey.Value);
            if (existingQuantityChanges.Count > 0)
            {
                // Same merge as for notes, so the server's changes are not flagged for upload.
                App.Database.XAssetQuantityChanges_SaveAll(model.QuantityChanges, skipUpdateField: true);
            }
            else
            {
                App.Database.XAssetQuantityChanges_InsertAll(model.QuantityChanges);
            }
            // Device-only quantity changes listed before the merge are removed after it.
            this.XAssetQuantityChanges_Delete(existingQuantityChanges.Where(s => s.QuantityChangesKey <= 0).ToList());

            // Save Asset Departments
            var existingAssetDepartment = this.XAssetDepartment_GetAll(App.CurrentSettings.CurrentPropertyKey.Value);

            // Departments and locations are deleted and inserted only for the current property, so
            // other properties' rows stay.
            App.Database.XAssetDepartment_Delete(existingAssetDepartment);
            App.Database.XAssetDepartment_InsertAll(model.AssetDepartments);

            // Save Locations
            var existingLocations = this.XLocation_GetAll(App.CurrentSettings.CurrentPropertyKey.Value);

            App.Database.XLocation_Delete(existingLocations);
            App.Database.XLocation_InsertAll(model.Locations);

            // Save ConditionalQuestions
            App.Database.XAssetDescAnswer_DeleteAll();
            // Answers are cleared for every property first, so the downloaded list is written by
            // the bulk insert.
            if (database.Table<XAssetDescAnswer>().Count() > 0)
            {
                App.Database.XAssetDescAnswer_SaveAll(model.DescAnswers);
            }
            else
            {
                App.Database.XAssetDescAnswer_InsertAll(model.DescAnswers);
            }

            // Save DescAssetTypeQuestions
            App.Database.AssetDescAssetTypeQuestions_DeleteAll();
            // Cleared for every property, then written from the package.
            if (database.Table<XAssetDescAssetTypeQuestions>().Count() > 0)
            {
                App.Database.AssetDescAssetTypeQuestions_SaveAll(model.DescAssetTypeQuestions);
            }
            else
            {
                App.Database.AssetDescAssetTypeQuestions_InsertAll(model.DescAssetTypeQuestions);
            }

            // Save DescQuestions
            App.Database.XAssetDescQuestion_DeleteAll();
            // Cleared for every property, then written from the package.
            if (database.Table<XAssetDescQuestion>().Count() > 0)
            {
                App.Database.XAssetDescQuestion_SaveAll(model.DescQuestions);
            }
            else
            {
                App.Database.XAssetDescQuestion_InsertAll(model.DescQuestions);
            }

            // Set AssetsNotSynced
            App.Database.AssetsNotSynced_DeleteAll();
            // A null or empty list leaves the table empty after the clear.
            if (model.AssetsNotSynced != null && model.AssetsNotSynced.Count > 0)
            {
                App.Database.AssetsNotSynced_InsertAll(model.AssetsNotSynced);
            }

            // Save the synced entry to the database as last thing
            var syncBase = model.GetBase();
            // Recording the sync last means that an exception in any earlier step leaves no record
            // from this package, so the next GetAssetObjectsForSync still uses the earlier server
            // time. Sync_Save matches on SyncGuid: a package carrying a GUID already stored
            // updates that row and keeps its SyncKey.
            App.Database.Sync_Save(syncBase);
        }

        /// <summary>
        /// Clears all asset data and sync history for every property. The next sync of any property
        /// then counts as a first sync.
        /// </summary>
        public void ClearAssetData()
        {
            // Tables are cleared one by one with no transaction, and an exception stops the
            // sequence at that table.
            App.Database.Assets_DeleteAll();
            App.Database.AssetTypes_DeleteAll();
            App.Database.XAssetDepartment_DeleteAll();
            App.Database.XLocation_DeleteAll();
            App.Database.AssetNotes_DeleteAll();
            App.Database.AssetDocuments_DeleteAll();
            App.Database.XAssetQuantityChanges_DeleteAll();
            App.Database.XAssetDescQuestion_DeleteAll();
            App.Database.XAssetDescAnswer_DeleteAll();
            App.Database.AssetDescAssetTypeQuestions_DeleteAll();
            App.Database.AssetAuditSessions_DeleteAll();
            App.Database.AssetAuditSessionEntries_DeleteAll();
            App.Database.AssetsNotSynced_DeleteAll();

            // Properties and sync history are cleared as well, so Sync_IsInitializationNeeded then
            // returns true for every property.
            App.Database.XMultiProp_DeleteAll();
            App.Database.Sync_DeleteAll();
        }

        /// <summary>
        /// Fills a new sync in Draft state with device details, a fresh GUID and the local clock.
        /// Throws if no current property is set.
        /// </summary>
        public static void GenerateSyncObj(XSync syncBase, SyncType type, DateTime? previousSyncServerTime = null)
        {
            // Device details are stored as a JSON string of CrossDeviceInfo.Current.
            syncBase.DeviceInfo = JsonConvert.SerializeObject(CrossDeviceInfo.Current);
            syncBase.DeviceId = CrossDeviceInfo.Current.Id;
            syncBase.SyncGuid = Guid.NewGuid();
            syncBase.Status = SyncStatus.Draft;
            syncBase.Type = type;
            // The user key is copied as a nullable value, so a missing user is stored as null
            // rather than throwing, unlike the property key on the next line.
            syncBase.UserKey = App.CurrentSettings.CurrentUserKey;
            syncBase.PropertyKey = App.CurrentSettings.CurrentPropertyKey.Value;
            syncBase.ClientTime = DateTime.Now;
            syncBase.PreviousSyncServerTime = previousSyncServerTime;
        }

        #endregion

        #region User DB Methods

        /// <summary>
        /// Creating a table that already exists leaves it as it is, so this runs safely on every
        /// start. Asset tables are created only for the Every and Asset apps.
        /// </summary>
        public EveryDatabase()
        {
            // Both connections come from the platform ISQLite service.
            database = DependencyService.Get<ISQLite>().GetConnection();
            databaseAsync = DependencyService.Get<ISQLite>().GetConnectionAsync();

            // These tables are created for every app name.
            database.CreateTable<XUser>();
            database.CreateTable<XProperty>();
            database.CreateTable<XStatus>();
            database.CreateTable<XCategory>();

            database.CreateTable<XError>();
            database.CreateTable<XIssue>();
            database.CreateTable<XActivityType>();

            database.CreateTable<XSettings>();
            database.CreateTable<XIssueResponse>();
            database.CreateTable<XIssueCategory>();
            database.CreateTable<XIssueCategory_UserLink>();
            database.CreateTable<XSupplierRoot>();
            database.CreateTable<XUserPropertyLink>();
            database.CreateTable<XNews>();

            // Other app names skip the asset and sync tables, so the asset and sync methods need
            // one of these two apps.
            if (App.AppName == AppNames.Every || App.AppName == AppNames.Asset)
            {
                database.CreateTable<XSync>();
                database.CreateTable<XAsset>();
                database.CreateTable<XAssetNotSynced>();
                database.CreateTable<XAssetType>();
                database.CreateTable<XAssetNotes>();
                database.CreateTable<XAssetDocument>();
                database.CreateTable<XAssetDescAssetTypeQuestions>();
                database.CreateTable<XAssetDescAnswer>();
                database.CreateTable<XAssetDescQuestion>();
                database.CreateTable<XAssetQuantityChanges>();
                database.CreateTable<XLocation>();
                database.CreateTable<XAssetDepartment>();

                database.CreateTable<XMultiProp>();

                database.CreateTable<XAssetAuditSessions>();
                database.CreateTable<XAssetAuditSessionEntries>();
            }

        }

        /// <summary>
        /// Clears only the user-level tables. Asset and sync tables are kept.
        /// </summary>
        public void DeleteDB()
        {
            // XIssueResponse, XIssueCategory, XIssueCategory_UserLink, XSupplierRoot,
            // XUserPropertyLink and XNews are kept as well.
            lock (locker)
            {
                database.DeleteAll<XUser>();
                database.DeleteAll<XProperty>();
                database.DeleteAll<XStatus>();
                database.DeleteAll<XCategory>();

                database.DeleteAll<XError>();
                database.DeleteAll<XIssue>();
                database.DeleteAll<XActivityType>();

                database.DeleteAll<XSettings>();
            }
        }

        #endregion /// User DB Methods

        #region IssueResponse DB Methods

        public int IssueResponses_Save(XIssueResponse item)
        {
            var existing = database.Table<XIssueResponse>().FirstOrDefault(x => x.IssueResponseKey == item.IssueResponseKey);

            // Issue responses treat any non-zero key, including a negative local one, as
            // updatable.
            if (existing != null && existing.IssueResponseKey != 0)
            {
                database.Update(item);
                return item.IssueResponseKey;
            }
            else
            {
                // Only a key of 0 is renumbered. A negative key that is not stored is inserted as
                // given.
                if (item.IssueResponseKey == 0)
                {
                    item.IssueResponseKey = IssueResponses_GetLastInsertedID();
                }
                database.Insert(item);
                return item.IssueResponseKey;
            }
        }

        public List<XIssueResponse> IssueResponses_GetAllByIssueKey(int issueKey)
        {
            // Runs without locker and returns all responses of one issue.
            return database.Table<XIssueResponse>().Where(s => s.IssueKey == issueKey).ToList();
        }
        public void IssueResponses_SaveAll(List<XIssueResponse> items)
        {
            foreach (var item in items)
            {
                this.IssueResponses_Save(item);
            }
        }
        public int IssueResponses_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XIssueResponse>().Count() > 0)
                {
                    if (database.Table<XIssueResponse>().Where(s => s.IssueResponseKey < 0).Count() > 0)
                    {
                        res = database.Table<XIssueResponse>().Min(q => q.IssueResponseKey);
                    }
                }

                return (res - 1);
            }
        }


        #endregion IssueResponse DB Methods

        #region Issue DB Methods

        public int Issues_Save(XIssue item)
        {
            var existing = database.Table<XIssue>().FirstOrDefault(x => x.IssueKey == item.IssueKey);

            // Like issue responses, any non-zero stored key leads to Update.
            if (existing != null && existing.IssueKey != 0)
            {
                database.Update(item);
                return item.IssueKey;
            }
            else
            {
                if (item.IssueKey == 0)
                {
                    item.IssueKey = Issues_GetLastInsertedID();
                }
                database.Insert(item);
                return item.IssueKey;
            }
        }
        public void Issues_SaveAll(List<XIssue> issues)
        {
            // Bulk insert in one transaction, not the update-or-insert path of Issues_Save.
            database.InsertAll(issues, true);
        }
        public List<XIssue> Issues_All()
        {
            // Every issue across properties, without locker.
            return database.Table<XIssue>().ToList();
        }

        public List<XIssue> Issues_GetAllByPropertyKey(int propertyKey)
        {
            // Only issues of the given property.
            return database.Table<XIssue>().Where(s => s.PropertyKey == propertyKey).ToList();
        }

        public List<XIssue> Issues_GetAllByUserKey(int userKey)
        {
            // Issues are matched on CurrentOwnerKey, so this lists the issues a user currently
            // owns.
            return database.Table<XIssue>().Where(s => s.CurrentOwnerKey == userKey).ToList();
        }

        /// <summary>
        /// Returns changed issues from every property the user is linked to, through
        /// XUserPropertyLink.
        /// </summary>
        public List<XIssue> Issue_GetAllForSyncByUserKey(int userKey)
        {
            // SQLite stores booleans as integers, hence IsUpdated = 1. The ? placeholder is bound
            // to userKey.
            return database.Query<XIssue>("select * from XIssue i inner join XUserPropertyLink up on i.PropertyKey = up.PropertyKey where i.IsUpdated = 1 and up.UserKey = ?", userKey);
        }

        public int Issues_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XIssue>().Count() > 0)
                {
                    if (database.Table<XIssue>().Where(s => s.IssueKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over IssueKey.
                        res = database.Table<XIssue>().Min(q => q.IssueKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion Issue DB Methods

        #region Status DB Methods

        /// <summary>
        /// Fixed list of statuses, not read from the database: 5 is Open and 10 is Completed.
        /// </summary>
        public List<XStatus> Statuses_All()
        {
            // The list is built fresh on every call, and the two lookups below search it.
            return new List<XStatus>
            {
                new XStatus {StatusKey = 5, StatusName = "Open"},
                new XStatus {StatusKey = 10, StatusName = "Completed"}
            };
        }
        public XStatus Statuses_GetByName(string itemName)
        {
            // Exact, case-sensitive name match. Returns null when no status has the name.
            return Statuses_All().Where(s => s.StatusName == itemName).FirstOrDefault();
        }

        public XStatus Statuses_GetByID(int itemKey)
        {
            // Example: 10 gives Completed, and 7 gives null.
            return Statuses_All().Where(s => s.StatusKey == itemKey).FirstOrDefault();
        }

        #endregion Status DB Methods

        #region Category DB Methods

        public List<XCategory> Categories_All()
        {
            // Every category, without locker.
            return database.Table<XCategory>().ToList();
        }
        public XCategory Categories_GetByName(string itemName)
        {
            // First category with this exact name, or null.
            return database.Table<XCategory>().Where(s => s.Name == itemName).FirstOrDefault();
        }
        public XCategory Categories_GetByID(int itemKey)
        {
            // Returns null when no category has this key.
            return database.Table<XCategory>().Where(s => s.CategoryKey == itemKey).FirstOrDefault();
        }

        public int Categories_Save(XCategory item)
        {
            var existing = database.Table<XCategory>().FirstOrDefault(x => x.CategoryKey == item.CategoryKey);

            // Only a stored positive key is updated.
            if (existing != null && existing.CategoryKey > 0)
            {
                database.Update(item);
                return item.CategoryKey;
            }
            else
            {
                // Only a key of 0 is renumbered. A negative key that is not stored is inserted as
                // given.
                if (item.CategoryKey == 0)
                {
                    item.CategoryKey = Categories_GetLastInsertedID();
                }
                database.Insert(item);
                return item.CategoryKey;
            }
        }


        public void Categories_SaveAll(List<XCategory> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.Categories_Save(item);
            }
        }

        public int Categories_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XCategory>().Count() > 0)
                {
                    if (database.Table<XCategory>().Where(s => s.CategoryKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over CategoryKey.
                        res = database.Table<XCategory>().Min(q => q.CategoryKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion Category DB Methods

        #region IssueCategory DB Methods

        public List<XIssueCategory> IssueCategories_All()
        {
            // Every issue category, without locker.
            return database.Table<XIssueCategory>().ToList();
        }
        public XIssueCategory IssueCategories_GetFirstByPropertyKey(int propertyKey)
        {
            // First category of the property in table order, or null.
            return database.Table<XIssueCategory>().Where(s => s.PropertyKey == propertyKey).FirstOrDefault();
        }
        public XIssueCategory IssueCategories_GetByName(string itemName)
        {
            // First issue category with this exact name, or null.
            return database.Table<XIssueCategory>().Where(s => s.Name == itemName).FirstOrDefault();
        }
        public XIssueCategory IssueCategories_GetByID(int itemKey)
        {
            // Issue categories are keyed by CategoryKey, as categories are.
            return database.Table<XIssueCategory>().Where(s => s.CategoryKey == itemKey).FirstOrDefault();
        }

        public int IssueCategories_Save(XIssueCategory item)
        {
            var existing = database.Table<XIssueCategory>().FirstOrDefault(x => x.CategoryKey == item.CategoryKey);

            // Only a stored positive key is updated.
            if (existing != null && existing.CategoryKey > 0)
            {
                database.Update(item);
                return item.CategoryKey;
            }
            else
            {
                // Only a key of 0 is renumbered.
                if (item.CategoryKey == 0)
                {
                    item.CategoryKey = IssueCategories_GetLastInsertedID();
                }
                database.Insert(item);
                return item.CategoryKey;
            }
        }


        public void IssueCategories_SaveAll(List<XIssueCategory> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.IssueCategories_Save(item);
            }
        }

        public int IssueCategories_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XIssueCategory>().Count() > 0)
                {
                    if (database.Table<XIssueCategory>().Where(s => s.CategoryKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over CategoryKey of XIssueCategory.
                        res = database.Table<XIssueCategory>().Min(q => q.CategoryKey);
                    }
                }

                return (res - 1);
            }
        }

        #endregion IssueCategory DB Methods

        #region IssueCategory_UserLink DB Methods

        public List<XIssueCategory_UserLink> IssueCategory_UserLink_All()
        {
            // Every link row, without locker.
            return database.Table<XIssueCategory_UserLink>().ToList();
        }
        public XIssueCategory_UserLink IssueCategory_UserLink_GetByID(int itemKey)
        {
            // Links are keyed by Key. Returns null when none matches.
            return database.Table<XIssueCategory_UserLink>().Where(s => s.Key == itemKey).FirstOrDefault();
        }

        public int IssueCategory_UserLink_Save(XIssueCategory_UserLink item)
        {
            var existing = database.Table<XIssueCategory_UserLink>().FirstOrDefault(x => x.Key == item.Key);

            // Only a stored positive Key is updated.
            if (existing != null && existing.Key > 0)
            {
                database.Update(item);
                return item.Key;
            }
            else
            {
                // A key of 0 is numbered from IssueCategory_UserLink_GetLastInsertedID, which
                // counts down over Key.
                if (item.Key == 0)
                {
                    item.Key = IssueCategory_UserLink_GetLastInsertedID();
                }
                database.Insert(item);
                return item.Key;
            }
        }
        /// <summary>
        /// Uses IssueCategoryKey rather than Key, unlike IssueCategory_UserLink_GetLastInsertedID
        /// below.
        /// </summary>
        public int IssueCategory_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XIssueCategory_UserLink>().Count() > 0)
                {
                    if (database.Table<XIssueCategory_UserLink>().Where(s => s.IssueCategoryKey < 0).Count() > 0)
                    {
                        res = database.Table<XIssueCategory_UserLink>().Min(q => q.IssueCategoryKey);
                    }
                }

                return (res - 1);
            }
        }

        public void IssueCategory_UserLink_SaveAll(List<XIssueCategory_UserLink> items)
        {
            foreach (var item in items)
            {
                // items must not be null.
                this.IssueCategory_UserLink_Save(item);
            }
        }

        public int IssueCategory_UserLink_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XIssueCategory_UserLink>().Count() > 0)
                {
                    if (database.Table<XIssueCategory_UserLink>().Where(s => s.Key < 0).Count() > 0)
                    {
                        // Same countdown scheme over Key.
                        res = database.Table<XIssueCategory_UserLink>().Min(q => q.Key);
                    }
                }

                return (res - 1);
            }
        }

        #endregion

        #region SupplierRoot DB Methods

        public List<XSupplierRoot> SupplierRoot_All()
        {
            // Every supplier root, without locker.
            return database.Table<XSupplierRoot>().ToList();
        }

        public XSupplierRoot SupplierRoot_GetByName(string itemName)
        {
            // Exact match on CompanyName, or null.
            return database.Table<XSupplierRoot>().Where(s => s.CompanyName == itemName).FirstOrDefault();
        }

        public XSupplierRoot SupplierRoot_GetByID(int itemKey)
        {
            // Returns null when no supplier root has this key.
            return database.Table<XSupplierRoot>().Where(s => s.SupplierRootKey == itemKey).FirstOrDefault();
        }

        public int SupplierRoot_Save(XSupplierRoot item)
        {
            var existing = database.Table<XSupplierRoot>().FirstOrDefault(x => x.SupplierRootKey == item.SupplierRootKey);

            // Only a stored positive key is updated.
            if (existing != null && existing.SupplierRootKey > 0)
            {
                database.Update(item);
                return item.SupplierRootKey;
            }
            else
            {
                // Only a key of 0 is renumbered.
                if (item.SupplierRootKey == 0)
                {
                    item.SupplierRootKey = SupplierRoot_GetLastInsertedID();
                }
                database.Insert(item);
                return item.SupplierRootKey;
            }
        }

        public void SupplierRoot_SaveAll(List<XSupplierRoot> items)
        {
            // A null list is treated as empty, so nothing is saved.
            foreach (var item in items ?? new List<XSupplierRoot>())
            {
                this.SupplierRoot_Save(item);
            }
        }

        public int SupplierRoot_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XSupplierRoot>().Count() > 0)
                {
                    if (database.Table<XSupplierRoot>().Where(s => s.SupplierRootKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over SupplierRootKey.
                        res = database.Table<XSupplierRoot>().Min(q => q.SupplierRootKey);
                    }
                }

                return (res - 1);
            }
        }
        #endregion /// SupplierRoot DB Methods

        #region User DB Methods

        /// <summary>
        /// Only users with positive keys, meaning those from the server, are listed.
        /// </summary>
        public IEnumerable<XUser> Users_All()
        {
            lock (locker)
            {
                return database.Table<XUser>().Where(q => q.UserKey > 0).ToList();
            }
        }

        public XUser Users_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when no user has this key.
                return database.Table<XUser>().FirstOrDefault(x => x.UserKey == id);
            }
        }
        public List<XUser> Users_AllByPropertyID(int id)
        {
            lock (locker)
            {
                // Only users whose PropertyKey equals the argument.
                return database.Table<XUser>().Where(x => x.PropertyKey == id).ToList();
            }
        }

        public XUser Users_GetByEmail(string email)
        {
            lock (locker)
            {
                var users = database.Table<XUser>().ToList();
                // Exact email match, or null when none matches.
                return database.Table<XUser>().FirstOrDefault(x => x.Email == email);
            }
        }

        /// <summary>
        /// Returns the first user flagged as logged in, or null when there is none.
        /// </summary>
        public XUser Users_GetCurrentLoggedIn()
        {
            lock (locker)
            {
                // An empty table returns null without running the flag query.
                if (database.Table<XUser>().Count() > 0)
                {
                    return database.Table<XUser>().FirstOrDefault(s => s.CurrentlyLoggedIn);
                }

                return null;
            }
        }

        public int Users_Save(XUser item)
        {
            var existing = database.Table<XUser>().FirstOrDefault(x => x.UserKey == item.UserKey);

            // Only a stored positive key is updated.
            if (existing != null && existing.UserKey > 0)
            {
                database.Update(item);
                return item.UserKey;
            }
            else
            {
                // Only a key of 0 is renumbered.
                if (item.UserKey == 0)
                {
                    item.UserKey = Users_GetLastInsertedID();
                }
                database.Insert(item);
                return item.UserKey;
            }
        }

        public int Users_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XUser>().Count() > 0)
                {
                    if (database.Table<XUser>().Where(s => s.UserKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over UserKey.
                        res = database.Table<XUser>().Min(q => q.UserKey);
                    }
                }

                return (res - 1);
            }
        }

        public void Users_SaveAll(List<XUser> items)
        {
            // A null list is treated as empty.
            foreach (var item in items ?? new List<XUser>())
            {
                this.Users_Save(item);
            }
        }


        public int Users_Delete(int id)
        {

            lock (locker)
            {
                // Deletes one user by primary key and returns the row count.
                return database.Delete<XUser>(id);
            }
        }

        public int Users_DeleteAll()
        {
            lock (locker)
            {
                // Removes every user row and returns the count.
                return database.DeleteAll<XUser>();
            }
        }

        #endregion /// User DB Methods

        #region Property DB Methods

        public List<XProperty> Property_All()
        {
            lock (locker)
            {
                // Only rows with a PL1Key above 0 are listed, leaving out any with local negative
                // keys.
                return database.Table<XProperty>().Where(q => q.PL1Key > 0).ToList();
            }
        }

        public XProperty Property_GetByID(int id)
        {
            lock (locker)
            {
                // Properties are looked up by PL1Key, and the result is null when none matches.
                return database.Table<XProperty>().FirstOrDefault(x => x.PL1Key == id);
            }
        }

        public XProperty Property_GetByName(string name)
        {
            lock (locker)
            {
                // Exact match on PL1Name, or null.
                return database.Table<XProperty>().FirstOrDefault(x => x.PL1Name == name);
            }
        }

        public XProperty Property_GetCurrentLoggedIn()
        {
            lock (locker)
            {
                // First property flagged as logged in, or null.
                return database.Table<XProperty>().FirstOrDefault(s => s.CurrentlyLoggedIn);
            }
        }

        public int Property_Save(XProperty item)
        {
            var existing = database.Table<XProperty>().FirstOrDefault(x => x.PL1Key == item.PL1Key);

            // Only a stored positive PL1Key is updated.
            if (existing != null && existing.PL1Key > 0)
            {
                database.Update(item);
                return item.PL1Key;
            }
            else
            {
                // Only a PL1Key of 0 is renumbered.
                if (item.PL1Key == 0)
                {
                    item.PL1Key = Property_GetLastInsertedID();
                }
                database.Insert(item);
                return item.PL1Key;
            }
        }

        public int Property_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XProperty>().Count() > 0)
                {
                    if (database.Table<XProperty>().Where(s => s.PL1Key < 0).Count() > 0)
                    {
                        // Same countdown scheme over PL1Key.
                        res = database.Table<XProperty>().Min(q => q.PL1Key);
                    }
                }

                return (res - 1);
            }
        }

        public void Property_SaveAll(List<XProperty> items)
        {
            // A null list is treated as empty.
            foreach (var item in items ?? new List<XProperty>())
            {
                this.Property_Save(item);
            }
        }


        public int Property_Delete(int id)
        {

            lock (locker)
            {
                // Deletes one property by primary key and returns the row count.
                return database.Delete<XProperty>(id);
            }
        }

        public int Property_DeleteAll()
        {
            lock (locker)
            {
                // Removes every property row and returns the count.
                return database.DeleteAll<XProperty>();
            }
        }

        #endregion /// Property DB Methods

        #region UserPropertyLink DB Methods

        public IEnumerable<XUserPropertyLink> UserPropertyLinks_All()
        {
            lock (locker)
            {
                // Only links with positive keys are listed.
                return database.Table<XUserPropertyLink>().Where(q => q.UserPropertyLinkKey > 0).ToList();
            }
        }

        public XUserPropertyLink UserPropertyLinks_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when no link has this key.
                return database.Table<XUserPropertyLink>().FirstOrDefault(x => x.UserPropertyLinkKey == id);
            }
        }
        public XUserPropertyLink UserPropertyLinks_GetByUserKey(int userKey)
        {
            lock (locker)
            {
                // First link for the user, so a user linked to several properties yields only one
                // of them.
                return database.Table<XUserPropertyLink>().FirstOrDefault(x => x.UserKey == userKey);
            }
        }
        public XUserPropertyLink UserPropertyLinks_GetByPropertyKey(int propertyKey)
        {
            lock (locker)
            {
                // First link for the property, whichever user it belongs to.
                return database.Table<XUserPropertyLink>().FirstOrDefault(x => x.PropertyKey == propertyKey);
            }
        }

        public int UserPropertyLinks_Save(XUserPropertyLink item)
        {
            var existing = database.Table<XUserPropertyLink>().FirstOrDefault(x => x.UserPropertyLinkKey == item.UserPropertyLinkKey);

            // Only a stored positive key is updated.
            if (existing != null && existing.UserPropertyLinkKey > 0)
            {
                database.Update(item);
                return item.UserPropertyLinkKey;
            }
            else
            {
                // Only a key of 0 is renumbered.
                if (item.UserPropertyLinkKey == 0)
                {
                    item.UserPropertyLinkKey = UserPropertyLinks_GetLastInsertedID();
                }
                database.Insert(item);
                return item.UserPropertyLinkKey;
            }
        }

        public int UserPropertyLinks_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XUserPropertyLink>().Count() > 0)
                {
                    if (database.Table<XUserPropertyLink>().Where(s => s.UserPropertyLinkKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over UserPropertyLinkKey.
                        res = database.Table<XUserPropertyLink>().Min(q => q.UserPropertyLinkKey);
                    }
                }

                return (res - 1);
            }
        }

        public void UserPropertyLinks_SaveAll(List<XUserPropertyLink> items)
        {
            // A null list is treated as empty.
            foreach (var item in items ?? new List<XUserPropertyLink>())
            {
                this.UserPropertyLinks_Save(item);
            }
        }


        public int UserPropertyLinks_Delete(int id)
        {

            lock (locker)
            {
                // Deletes one link by primary key and returns the row count.
                return database.Delete<XUserPropertyLink>(id);
            }
        }


        public int UserPropertyLinks_DeleteAll()
        {
            lock (locker)
            {
                // Removes every link and returns the count.
                return database.DeleteAll<XUserPropertyLink>();
            }
        }



        #endregion /// UserPropertyLink DB Methods

        #region Sync DB Methods

        public List<XSync> Sync_GetAll()
        {
            lock (locker)
            {
                // Every sync row, drafts included, across all properties.
                return database.Table<XSync>().ToList();
            }
        }
        public List<XSync> Sync_GetAll(int propertyKey)
        {
            lock (locker)
            {
                // Sync_IsInitializationNeeded counts this list, including drafts.
                return database.Table<XSync>().Where(s => s.PropertyKey == propertyKey).ToList();
            }
        }

        public XSync Sync_GetByID(Guid id)
        {
            lock (locker)
            {
                // Syncs are found by GUID, and the result is null when none matches.
                return database.Table<XSync>().FirstOrDefault(x => x.SyncGuid == id);
            }
        }

        /// <summary>
        /// Only asset syncs that have a ServerTime later than DateTime.MinValue count.
        /// </summary>
        public DateTime? Sync_GetLastSyncServerTimeByUser(int userKey)
        {
            lock (locker)
            {
                // TypeKey is compared with the enum's integer value. minDate leaves out rows whose
                // ServerTime holds the default DateTime.
                var type = (int)SyncType.Asset;
                DateTime minDate = DateTime.MinValue;
                var syncs = database.Table<XSync>().Where(s => s.UserKey == userKey && s.TypeKey == type && s.ServerTime > minDate);

                // ToList runs the query once to count the rows, and Max runs it again.
                if (syncs != null && syncs.ToList().Count > 0)
                {
                    return syncs.Max(d => d.ServerTime);
                }

                return null;
            }
        }

        public DateTime? Sync_GetLastSyncServerTimeByProperty(int propertyKey)
        {
            lock (locker)
            {
                try
                {
                    // Filters in memory over all sync rows. Any failure is reported to App Center
                    // and treated as "never synced" by returning null.
                    var syncs = database.Table<XSync>().ToList().Where(s => s.PropertyKey == propertyKey && s.Type == SyncType.Asset && s.ServerTime != null);

                    if (syncs != null && syncs.ToList().Count > 0)
                    {
                        // The latest ServerTime among this property's confirmed asset syncs. It
                        // feeds PreviousSyncServerTime in GetAssetObjectsForSync.
                        return syncs.Max(d => d.ServerTime);
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex, null);
                    return null;
                }
            }
        }

        /// <summary>
        /// A sync with no ServerTime is one the server has not confirmed.
        /// </summary>
        public XSync Sync_GetLastUnfinished(int userKey)
        {
            lock (locker)
            {
                // First match in table order, with no ordering by time when several unfinished
                // syncs exist.
                return database.Table<XSync>().FirstOrDefault(s => s.UserKey == userKey && s.ServerTime == null);
            }
        }

        /// <summary>
        /// Syncs are matched on GUID, not on SyncKey.
        /// </summary>
        public Guid Sync_Save(XSync item)
        {
            var existing = database.Table<XSync>().FirstOrDefault(x => x.SyncGuid == item.SyncGuid);

            if (existing != null)
            {
                // The stored SyncKey is copied onto the item, so the row keeps its local key when
                // the incoming object carries a different one.
                item.SyncKey = existing.SyncKey;
                database.Update(item);
                return item.SyncGuid;
            }
            else
            {
                // Inserted with whatever SyncKey item holds. GetAssetObjectsForSync sets it from
                // Sync_GetLastInsertedID before saving.
                database.Insert(item);
                return item.SyncGuid;
            }
        }

        public void Sync_SaveAll(List<XSync> items)
        {
            foreach (var item in items ?? new List<XSync>())
            {
                // A null list is treated as empty.
                this.Sync_Save(item);
            }
        }

        public int Sync_Delete(int id)
        {
            lock (locker)
            {
                // Deletes one sync by primary key and returns the row count.
                return database.Delete<XSync>(id);
            }
        }

        public int Sync_DeleteAll()
        {
            lock (locker)
            {
                // ClearAssetData calls this, so the property's next sync counts as its first.
                return database.DeleteAll<XSync>();
            }
        }

        /// <summary>
        /// Example: with keys 1 to 7 stored this returns 8, and an empty table gives 1.
        /// </summary>
        public int Sync_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XSync>().Count() > 0)
                {
                    // Gaps left by deleted rows are not reused. Example: keys {1, 2, 7} give 8.
                    res = database.Table<XSync>().Max(q => q.SyncKey);
                }
                return res + 1;
            }
        }

        /// <summary>
        /// Only assets, notes, quantity changes and documents count. Audit changes alone do not
        /// make a sync needed.
        /// </summary>
        public bool Sync_IsNeeded(int propertyKey)
        {
            var assets = this.Assets_GetAllForSyncByPropertyKey(propertyKey);
            var assetNotes = this.AssetNotes_GetAllForSyncByPropertyKey(propertyKey);
            var quantityChanges = this.XAssetQuantityChanges_GetAllForSyncByPropertyKey(propertyKey);
            var assetDocuments = this.AssetDocuments_GetAllForSyncByPropertyKey(propertyKey);

            // Example: one changed note and nothing else gives true.
            return (assets.Count + assetNotes.Count + quantityChanges.Count + assetDocuments.Count) > 0;
        }

        /// <summary>
        /// True when this property has no sync rows at all, including drafts.
        /// </summary>
        public bool Sync_IsInitializationNeeded(int propertyKey)
        {
            // Goes through App.Database, so it counts the rows of whichever instance App.Database
            // holds.
            return App.Database.Sync_GetAll(propertyKey).Count == 0;
        }

        #endregion Sync DB Methods

        #region Errors DB Methods

        public List<XError> Errors_GetAll()
        {
            lock (locker)
            {
                // Only errors with positive keys are listed.
                return database.Table<XError>().Where(q => q.ErrorKey > 0).ToList();
            }
        }

        public XError Errors_GetByID(int id)
        {
            lock (locker)
            {
                // Returns null when no error has this key.
                return database.Table<XError>().FirstOrDefault(x => x.ErrorKey == id);
            }
        }

        public XError Errors_GetByUserID(int id)
        {
            lock (locker)
            {
                // First error logged for the user, or null.
                return database.Table<XError>().FirstOrDefault(x => x.UserKey == id);
            }
        }

        /// <summary>
        /// A null startPeriod returns all of the user's errors.
        /// </summary>
        public List<XError> Errors_GetAllByUserIDandDate(int userKey, DateTime? startPeriod)
        {
            lock (locker)
            {
                var query = database.Table<XError>().Where(x => x.UserKey == userKey);
                if (startPeriod != null)
                {
                    // DOE is compared with >=, so an error logged exactly at the previous server
                    // time is included.
                    query = query.Where(s => s.DOE >= startPeriod);
                }

                return query.ToList();
            }
        }

        public int Errors_Save(XError item)
        {
            var existing = database.Table<XError>().FirstOrDefault(x => x.ErrorKey == item.ErrorKey);

            // Only a stored positive key is updated.
            if (existing != null && existing.ErrorKey > 0)
            {
                database.Update(item);
                return item.ErrorKey;
            }
            else
            {
                // Only a key of 0 is renumbered.
                if (item.ErrorKey == 0)
                {
                    item.ErrorKey = Errors_GetLastInsertedID();
                }
                database.Insert(item);
                return item.ErrorKey;
            }
        }

        public int Errors_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XError>().Count() > 0)
                {
                    if (database.Table<XError>().Where(s => s.ErrorKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over ErrorKey.
                        res = database.Table<XError>().Min(q => q.ErrorKey);
                    }
                }

                return (res - 1);
            }
        }

        public void Errors_SaveAll(List<XError> items)
        {
            // A null list is treated as empty.
            foreach (var item in items ?? new List<XError>())
            {
                this.Errors_Save(item);
            }
        }


        public int Errors_Delete(int id)
        {

            lock (locker)
            {
                // Deletes one error by primary key and returns the row count.
                return database.Delete<XError>(id);
            }
        }

        public int Errors_DeleteAll()
        {
            lock (locker)
            {
                // Removes every error row and returns the count.
                return database.DeleteAll<XError>();
            }
        }

        #endregion /// Errors DB Methods

        #region News DB Methods

        public List<XNews> News_GetAll()
        {
            lock (locker)
            {
                // Only news items with positive keys are listed.
                return database.Table<XNews>().Where(q => q.NewsKey > 0).ToList();
            }
        }

        public int News_Save(XNews item)
        {
            var existing = database.Table<XNews>().FirstOrDefault(x => x.NewsKey == item.NewsKey);

            // Only a stored positive key is updated.
            if (existing != null && existing.NewsKey > 0)
            {
                database.Update(item);
                return item.NewsKey;
            }
            else
            {
                // Only a key of 0 is renumbered.
                if (item.NewsKey == 0)
                {
                    item.NewsKey = News_GetLastInsertedID();
                }
                database.Insert(item);
                return item.NewsKey;
            }
        }

        public int News_GetLastInsertedID()
        {
            lock (locker)
            {
                int res = 0;
                if (database.Table<XNews>().Count() > 0)
                {
                    if (database.Table<XNews>().Where(s => s.NewsKey < 0).Count() > 0)
                    {
                        // Same countdown scheme over NewsKey.
                        res = database.Table<XNews>().Min(q => q.NewsKey);
                    }
                }

                return (res - 1);
            }
        }

        public void News_SaveAll(List<XNews> items)
        {
            // A null list is treated as empty.
            foreach (var item in items ?? new List<XNews>())
            {
                this.News_Save(item);
            }
        }

        #endregion /// News DB Methods

        #region Settings DB Methods

        /// <summary>
        /// Clears the cached settings after every write so the next read comes from the database.
        /// </summary>
        public int Settings_Save(XSettings item)
        {
            var existing = database.Table<XSettings>().FirstOrDefault(x => x.SettingKey == item.SettingKey);

            // A stored positive key is updated, and any other key inserts a row.
            if (existing != null && existing.SettingKey > 0)
            {
                database.Update(item);
                App.ClearCurrentSettings();
                return item.SettingKey;
            }
            else
            {
                // Inserted with item.SettingKey as given; no new key is assigned.
                database.Insert(item);
                App.ClearCurrentSettings();
                return item.SettingKey;
            }
        }

        /// <summary>
        /// Returns the first stored row, or a new unsaved XSettings when the table is empty.
        /// </summary>
        public XSettings Settings_Get()
        {
            lock (locker)
            {
                var test = database.Table<XSettings>().Where(s => s.SettingKey >= 0).ToList();
                if (database.Table<XSettings>().Count() > 0)
                {
                    // First row in table order, whatever its key.
                    return database.Table<XSettings>().FirstOrDefault();
                }

                // This object is not stored, so a caller must pass it to Settings_Save to keep it.
                return new XSettings();
            }
        }

        public void Settings_SaveAll(List<XSettings> items)
        {
            foreach (var item in items ?? new List<XSettings>())
            {
                // A null list is treated as empty.
                this.Settings_Save(item);
            }
        }

        public void Settings_DeleteAll()
        {
            // Runs without locker and does not clear the cached settings.
            database.DeleteAll<XSettings>();
        }

        #endregion

        #region AppSettings DB Methods

        public int AppSettings_Save(XAppSettings item)
        {
            // The XAppSettings table is created only in AppSettings_Get, so that method must have
            // run before this one queries the table.
            var existing = database.Table<XAppSettings>().FirstOrDefault(x => x.AppSettingsKey == item.AppSettingsKey);

            if (existing != null && existing.AppSettingsKey > 0)
            {
                // The cached app settings are cleared after the write, so the next read comes from
                // the database.
                database.Update(item);
                App.ClearCurrentAppSettings();
                return item.AppSettingsKey;
            }
            else
            {
                database.Insert(item);
                App.ClearCurrentAppSettings();
                return item.AppSettingsKey;
            }
        }

        /// <summary>
        /// Creates the XAppSettings table on first use, because the constructor does not create it.
        /// </summary>
        public XAppSettings AppSettings_Get()
        {
            lock (locker)
            {
                // GetTableInfo returns the table's columns, and an empty list means the table does
                // not exist yet.
                var tableInfo = database.GetTableInfo("XAppSettings");
                if (tableInfo.Count <= 0)
                {
                    database.CreateTable<XAppSettings>();
                }

                var test = database.Table<XAppSettings>().Where(s => s.AppSettingsKey >= 0).ToList();
                if (database.Table<XAppSettings>().Count() > 0)
                {
                    // First row in table order, or a new unsaved XAppSettings below when the table
                    // is empty.
                    return database.Table<XAppSettings>().FirstOrDefault();
                }

                return new XAppSettings();
            }
        }

        public void AppSettings_SaveAll(List<XAppSettings> items)
        {
            foreach (var item in items ?? new List<XAppSettings>())
            {
                // A null list is treated as empty.
                this.AppSettings_Save(item);
            }
        }

        public void AppSettings_DeleteAll()
        {
            // Runs without locker and does not clear the cached app settings.
            database.DeleteAll<XAppSettings>();
        }

        #endregion

        #region Activity DB Methods

        public int ActivityType_Save(XActivityType item)
        {
            var existing = database.Table<XActivityType>().FirstOrDefault(x => x.ActivityKey == item.ActivityKey);

            // Only a stored positive key is updated.
            if (existing != null && existing.ActivityKey > 0)
            {
                database.Update(item);
                return item.ActivityKey;
            }
            else
            {
                // Inserted with the key it carries; no local key is assigned for activities.
                database.Insert(item);
                return item.ActivityKey;
            }
        }

        public XActivityType ActivityType_Get()
        {
            lock (locker)
            {
                var test = database.Table<XActivityType>().Where(s => s.ActivityKey >= 0).ToList();
                if (database.Table<XActivityType>().Count() > 0)
                {
                    // First activity in table order, or a new unsaved one when the table is empty.
                    return database.Table<XActivityType>().FirstOrDefault();
                }

                return new XActivityType();
            }
        }

        public XActivityType ActivityType_Get(int key)
        {
            lock (locker)
            {
                // Returns null when no activity has this key.
                return database.Table<XActivityType>().Where(s => s.ActivityKey == key).FirstOrDefault();
            }
        }
        /// <summary>
        /// Without search text, all activities are returned ordered by NextDue. Otherwise Title or
        /// Description must contain the text.
        /// </summary>
        public List<XActivityType> ActivityType_Search(string search)
        {
            lock (locker)
            {
                if (string.IsNullOrEmpty(search))
                {
                    // ActivityKey >= 0 leaves out negative keys, and the earliest NextDue comes
                    // first.
                    return database.Table<XActivityType>().Where(s => s.ActivityKey >= 0).OrderBy(s => s.NextDue).ToList();
                }
                else
                {
                    // Either Title or Description containing the text is enough.
                    return database.Table<XActivityType>().Where(s => s.ActivityKey >= 0 && (s.Title.Contains(search) || s.Description.Contains(search))).OrderBy(s => s.NextDue).ToList();
                }
            }
        }

        /// <summary>
        /// Bulk insert in one transaction. Existing keys are not checked first.
        /// </summary>
        public void ActivityType_SaveAll(List<XActivityType> items)
        {
            database.InsertAll(items, true);
        }
        public void ActivityType_Delete(XActivityType item)
        {
            var test2 = database.Table<XActivityType>().ToList();
            // Every row whose ActivityKey equals the item's is deleted; the item's other fields
            // are not used.
            database.Table<XActivityType>().Delete(s => s.ActivityKey == item.ActivityKey);
            var test = database.Table<XActivityType>().ToList();
        }

        public void ActivityType_DeleteAll()
        {
            // Runs without locker.
            database.DeleteAll<XActivityType>();
        }

        #endregion

        #region Issue DB Methods

        public XIssue Issues_Get(int key)
        {
            lock (locker)
            {
                // Returns null when no issue has this key.
                return database.Table<XIssue>().Where(s => s.IssueKey == key).FirstOrDefault();
            }
        }

        public List<XIssue> Issues_Search(string search)
        {
            lock (locker)
            {
                if (string.IsNullOrEmpty(search))
                {
                    // Without search text, every issue with a non-negative key is returned, in
                    // table order.
                    return database.Table<XIssue>().Where(s => s.IssueKey >= 0).ToList();
                }
                else
                {
                    // Either Title or Description containing the text is enough, and negative keys
                    // are left out.
                    return database.Table<XIssue>().Where(s => s.IssueKey >= 0 && (s.Title.Contains(search) || s.Description.Contains(search))).ToList();
                }
            }
        }

        public void Issues_Delete(XIssue item)
        {

            // Every row whose IssueKey equals the item's is deleted.
            database.Table<XIssue>().Delete(s => s.IssueKey == item.IssueKey);
        }

        public void Issues_DeleteAll()
        {
            // Removes every issue of every property, without locker.
            database.DeleteAll<XIssue>();
        }

        #endregion
    }
}
