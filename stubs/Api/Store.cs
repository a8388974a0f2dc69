// Replaces the app's API server: the data it holds in memory, loaded at start from the seed file
// (users, properties, pick lists, activities, issues, releases and one property's asset register).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using PriveRa.Offline;
using PriveRa.Offline.Models;
using PriveRa.Online.Models;
using ZENRIREN.XRest.Models;

namespace RenriTec.Api
{
    /// <summary>
    /// A property with the settings the server answers with.
    /// </summary>
    public class Property : XProperty
    {
        public bool EnableIssueCategories { get; set; }
        public bool EnablePriorities { get; set; }
        public bool EnablePrioritiesIssueOnly { get; set; }
        public bool EnableSubStatuses { get; set; }
        public bool EnableIssueKeyVisibleToUser { get; set; }
        public bool ShowDueDateToIssueOnly { get; set; }
        public bool AssetMgmtUniqueAssetID { get; set; }
    }

    public class Supplier : XSupplierRoot { public int PropertyKey { get; set; } }
    public class Activity : XActivityTypeEdit { public int PropertyKey { get; set; } }
    public class Release : XRelease { public string OS { get; set; } }
    public class Link { public int ActivityKey { get; set; } public int IssueKey { get; set; } }
    public record Session(XUser User, Property Property);

    public class Store
    {
        public const int Open = 5, Closed = 10;

        public DateTime Today { get; set; }
        public List<Property> Properties { get; set; } = new();
        public List<XUser> Users { get; set; } = new();
        public List<XUserPropertyLink> UserPropertyLinks { get; set; } = new();
        public List<XStatus> Statuses { get; set; } = new();
        public List<XIssueCategory> IssueCategories { get; set; } = new();
        public List<XIssueCategory_UserLink> IssueCategoryUserLinks { get; set; } = new();
        public List<Supplier> Suppliers { get; set; } = new();
        public List<XIssuePriority> Priorities { get; set; } = new();
        public List<XIssueSubStatus> SubStatuses { get; set; } = new();
        public List<XIssueHintForCompletion> Hints { get; set; } = new();
        public List<Activity> Activities { get; set; } = new();
        public List<XActivityNote> ActivityNotes { get; set; } = new();
        public List<XIssue> Issues { get; set; } = new();
        public List<XIssueResponse> IssueResponses { get; set; } = new();
        public List<Link> Links { get; set; } = new();
        public List<Release> Releases { get; set; } = new();
        public List<XLocation> Locations { get; set; } = new();
        public List<XAssetType> AssetTypes { get; set; } = new();
        public List<XAssetDepartment> AssetDepartments { get; set; } = new();
        public List<XAsset> Assets { get; set; } = new();
        public List<XAssetNotes> AssetNotes { get; set; } = new();
        public List<XAssetDocument> AssetDocuments { get; set; } = new();
        public List<XAssetQuantityChanges> QuantityChanges { get; set; } = new();
        public List<XAssetDescQuestion> DescQuestions { get; set; } = new();
        public List<XAssetDescAssetTypeQuestions> DescAssetTypeQuestions { get; set; } = new();
        public List<XAssetDescAnswer> DescAnswers { get; set; } = new();
        public List<XAssetAuditSessions> AuditSessions { get; set; } = new();
        public List<XAssetAuditSessionEntries> AuditSessionEntries { get; set; } = new();
        public List<XError> Errors { get; set; } = new();

        /// <summary>
        /// Every date written in the seed moves by the days between the seed's Today and the real
        /// today, so due dates stay past or coming whenever the server starts.
        /// </summary>
        public static Store Load(string path)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            var shift = DateTime.Today - ((DateTime?)json["Today"] ?? DateTime.Today).Date;
            foreach (var value in json.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.Date).ToList())
            {
                value.Value = (DateTime)value.Value + shift;
            }

            var store = json.ToObject<Store>();
            store.Activities.ForEach(a => store.Fill(a));
            store.Issues.ForEach(i => store.Fill(i));
            store.Assets.ForEach(a => store.Fill(a));
            store.Locations.ForEach(l => l.FullName = store.LocationPath(l.LocationKey));
            store.AssetTypes.ForEach(t => t.FullTitle = store.TypePath(t.AssetTypeKey));
            return store;
        }

        /// <summary>
        /// A token names its kind, user and expiry, signed with the API key, so it stays valid
        /// across restarts of this server, as the real server's tokens do.
        /// </summary>
        public static string NewToken(string key, string kind, int userKey, DateTime expires)
        {
            var body = $"{kind}.{userKey}.{expires.Ticks}";
            return body + "." + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(body)));
        }

        /// <summary>The user of a genuine, unexpired token of this kind, else null.</summary>
        public static int? ReadToken(string key, string kind, string token)
        {
            var parts = (token ?? "").Split('.');
            return parts.Length == 4 && int.TryParse(parts[1], out var user) && long.TryParse(parts[2], out var ticks)
                && token == NewToken(key, kind, user, new DateTime(ticks)) && new DateTime(ticks) > DateTime.Now ? user : null;
        }

        public static int NextKey<T>(IEnumerable<T> items, Func<T, int> key) => items.Select(key).DefaultIfEmpty(0).Max() + 1;

        public static bool Matches(string search, params string[] fields) =>
            string.IsNullOrWhiteSpace(search) || fields.Any(f => f != null && f.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase));

        #region users and properties

        public XUser User(int key) => Users.FirstOrDefault(u => u.UserKey == key);

        public IEnumerable<Property> PropertiesOf(XUser user) =>
            Properties.Where(p => UserPropertyLinks.Any(l => l.UserKey == user.UserKey && l.PropertyKey == p.PL1Key));

        public Property DefaultProperty(XUser user) =>
            PropertiesOf(user).FirstOrDefault(p => p.PL1Key == user.PropertyKey) ?? PropertiesOf(user).FirstOrDefault();

        public IEnumerable<XUser> UsersOf(Property p) =>
            Users.Where(u => u.IsActive && UserPropertyLinks.Any(l => l.UserKey == u.UserKey && l.PropertyKey == p.PL1Key));

        /// <summary>
        /// Who an issue may be assigned to: the same rule the app's issue page applies.
        /// </summary>
        public static bool Assignable(XUserBase u) => u.AdminLevel > 10 || (u.AdminLevel == 10 && u.AllowAssignToIssueOnly);

        /// <summary>
        /// The user as the app reads it, with the given property's fields and no password.
        /// </summary>
        public XUser PublicUser(XUser u, Property p) => new XUser
        {
            UserKey = u.UserKey, Email = u.Email, Name = u.Name, AllowAssignToIssueOnly = u.AllowAssignToIssueOnly,
            AdminLevel = u.AdminLevel, GUID = u.GUID, FirstName = u.FirstName, LastName = u.LastName, IsActive = u.IsActive,
            IsMultisite = PropertiesOf(u).Count() > 1, PropertyKey = p?.PL1Key ?? 0, PropertyName = p?.PL1Name,
            PropertyDefaultUserKey = p?.DefaultUserKey, PropertyAssetMgmtUniqueAssetID = p?.AssetMgmtUniqueAssetID
        };

        public static XUserBase Base(XUser u) => new XUserBase
        {
            UserKey = u.UserKey, Email = u.Email, Name = u.Name, AllowAssignToIssueOnly = u.AllowAssignToIssueOnly, AdminLevel = u.AdminLevel
        };

        public static XProperty Plain(Property p) => new XProperty
        {
            PL1Key = p.PL1Key, GUID = p.GUID, DefaultUserKey = p.DefaultUserKey, PL1Name = p.PL1Name, EnableEditIssueStayOnPage = p.EnableEditIssueStayOnPage
        };

        /// <summary>
        /// The property's categories this user may pick: issues-only users (level 10 and below)
        /// see only the categories enabled for them, and nobody sees a category they are denied.
        /// </summary>
        public List<XCategory> CategoriesFor(XUser u, Property p) => IssueCategories
            .Where(c => c.PropertyKey == p.PL1Key && (u.AdminLevel > 10 || c.EnableForIssueOnly)
                && !IssueCategoryUserLinks.Any(l => l.IssueCategoryKey == c.CategoryKey && l.DeniedUserKey == u.UserKey))
            .Select(c => new XCategory { CategoryKey = c.CategoryKey, Name = c.Name, DefaultUserKey = c.DefaultUserKey }).ToList();

        public List<XSupplierRoot> SuppliersOf(Property p) => Suppliers.Where(s => s.PropertyKey == p.PL1Key)
            .Select(s => new XSupplierRoot { SupplierRootKey = s.SupplierRootKey, CompanyName = s.CompanyName, Email = s.Email, SupplierPropertyConnectionKey = s.SupplierPropertyConnectionKey }).ToList();

        public List<XIssueSubStatus> SubStatusesOf(Property p) => SubStatuses.Where(x => x.PropertyKey == p.PL1Key).ToList();

        public List<XIssuePriority> PrioritiesOf(Property p) => Priorities.Where(x => x.PropertyKey == p.PL1Key).OrderBy(x => x.Weight).ToList();

        public bool PrioritiesOn(Session s) => s.Property.EnablePriorities && (s.User.AdminLevel > 10 || s.Property.EnablePrioritiesIssueOnly);

        /// <summary>
        /// Counts for one property: activities overdue and due within 4 and within 12 weeks, and
        /// the open issues with their summed costs.
        /// </summary>
        public XMultiProp Summary(XUser u, Property p)
        {
            var now = DateTime.Now;
            var activities = Activities.Where(a => a.PropertyKey == p.PL1Key && !a.Archived).ToList();
            var open = Issues.Where(i => i.PropertyKey == p.PL1Key && i.StatusKey != Closed).ToList();
            return new XMultiProp
            {
                UserPropertyLinkKey = UserPropertyLinks.First(l => l.UserKey == u.UserKey && l.PropertyKey == p.PL1Key).UserPropertyLinkKey,
                UserKey = u.UserKey, PropertyKey = p.PL1Key, Name = p.PL1Name,
                OverdueActivities = activities.Count(a => a.NextDue <= now),
                FourWeekActivities = activities.Count(a => a.NextDue > now && a.NextDue <= now.AddDays(28)),
                TwelveWeekActivities = activities.Count(a => a.NextDue > now && a.NextDue <= now.AddDays(84)),
                Issues = open.Count, IssuesMy = open.Count(i => i.CurrentOwnerKey == u.UserKey), IssueCosts = open.Sum(i => i.EstCost),
                EnableIssuesSubStatus = p.EnableSubStatuses, EnableIssuesPriorities = p.EnablePriorities,
                IssuesOnlyEnableIssuesPriorities = p.EnablePrioritiesIssueOnly, AssetMgmtUniqueAssetID = p.AssetMgmtUniqueAssetID
            };
        }

        #endregion

        #region activities and issues

        public void Fill(Activity a)
        {
            var owner = User(a.OwnerKey ?? 0);
            a.OwnerFirstName = owner?.FirstName;
            a.OwnerLastName = owner?.LastName;
        }

        public void Fill(XIssue i)
        {
            var owner = User(i.CurrentOwnerKey);
            var logger = User(i.LoggedByKey);
            (i.CurrentOwnerFirstName, i.CurrentOwnerLastName) = (owner?.FirstName, owner?.LastName);
            (i.LoggedByFirstName, i.LoggedByLastName, i.LoggedByName) = (logger?.FirstName, logger?.LastName, null);
        }

        /// <summary>
        /// An activity as sent: its linked issues, and completion defaults of today and the next
        /// due date its frequency gives from today.
        /// </summary>
        public Activity Out(Activity a)
        {
            a.IssuesLinked = Links.Where(l => l.ActivityKey == a.ActivityKey).Select(l => l.IssueKey).ToList();
            a.DateComepleted = DateTime.Now;
            a.DateNextDue = a.DateNextDueSuggestedFromCompleted;
            a.Documents = new List<XDocument>();
            return a;
        }

        public XIssue Out(XIssue i)
        {
            i.ActivitiesLinked = Links.Where(l => l.IssueKey == i.IssueKey).Select(l => l.ActivityKey).ToList();
            i.Documents = new List<XDocument>();
            return i;
        }

        public string Check(XActivityTypeEdit a, Property p)
        {
            if (string.IsNullOrWhiteSpace(a.Title)) return "Please enter title!";
            if (string.IsNullOrWhiteSpace(a.Description)) return "Please enter description!";
            if (string.IsNullOrWhiteSpace(a.GroupName)) return "Please enter group!";
            if (!(a.FrequencyNumber > 0) || string.IsNullOrWhiteSpace(a.FrequencyMeasure)) return "Please enter valid frequency number!";
            if (a.NextDue == null) return "Please enter the next due date!";
            if (a.EstCost < 0) return "Please enter valid cost!";
            if (!UsersOf(p).Any(u => u.UserKey == a.OwnerKey)) return "Please assign the activity to a user of this property!";
            if (a.CategoryKey > 0 && !IssueCategories.Any(c => c.CategoryKey == a.CategoryKey && c.PropertyKey == p.PL1Key)) return "Unknown category!";
            if (a.SupplierPropertyConnectionKey != null && !SuppliersOf(p).Any(s => s.SupplierPropertyConnectionKey == a.SupplierPropertyConnectionKey)) return "Unknown supplier!";
            return null;
        }

        public string Check(XIssue i, Session s, bool isNew)
        {
            var p = s.Property;
            if (string.IsNullOrWhiteSpace(i.Title)) return "Please enter title!";
            if (string.IsNullOrWhiteSpace(i.Description)) return "Please enter description!";
            if (i.EstCost < 0) return "Please enter valid cost!";
            if (i.StatusKey != Open && i.StatusKey != Closed) return "Unknown status!";
            if (!UsersOf(p).Any(u => u.UserKey == i.CurrentOwnerKey && Assignable(u))) return "Please assign the issue to a user!";
            if (i.CategoryKey > 0 ? !IssueCategories.Any(c => c.CategoryKey == i.CategoryKey && c.PropertyKey == p.PL1Key)
                : isNew && p.EnableIssueCategories) return "Please select a category first!";
            if (i.PriorityKey > 0 ? !Priorities.Any(x => x.Key == i.PriorityKey && x.PropertyKey == p.PL1Key)
                : isNew && PrioritiesOn(s)) return "Please select priority!";
            if (i.SubStatusKey > 0 && !SubStatuses.Any(x => x.Key == i.SubStatusKey && x.PropertyKey == p.PL1Key)) return "Unknown sub-status!";
            if (i.SupplierPropertyConnectionKey != null && !SuppliersOf(p).Any(x => x.SupplierPropertyConnectionKey == i.SupplierPropertyConnectionKey)) return "Unknown supplier!";
            return null;
        }

        /// <summary>The errors a client posted, stored for the caller's user and property.</summary>
        public void Record(List<XError> errors, Session s)
        {
            foreach (var e in errors ?? new List<XError>())
            {
                (e.ErrorKey, e.UserKey, e.PropertyKey) = (NextKey(Errors, x => x.ErrorKey), s.User.UserKey, s.Property.PL1Key);
                Errors.Add(e);
            }
        }

        /// <summary>An audit text with the names of the documents posted with it.</summary>
        static string WithAttachments(string text, List<XDocument> documents) =>
            documents?.Count > 0 ? text + "\r\nAttached: " + string.Join(", ", documents.Select(d => d.Name)) : text;

        static string Html(string text) => WebUtility.HtmlEncode(text).Replace("\r\n", "<br/>");

        public void Note(Activity a, XUser by, string text, List<XDocument> documents)
        {
            text = WithAttachments(text, documents);
            ActivityNotes.Add(new XActivityNote
            {
                ActivityNotesKey = NextKey(ActivityNotes, n => n.ActivityNotesKey), ActivityRecordKey = a.ActivityKey, ActivityNotes = text,
                ActivityNotesHtml = Html(text), OwnerFullName = by.FullName, DOE = DateTime.Now
            });
        }

        /// <summary>
        /// Records a completion: the next due date moves on and the audit trail gets a note.
        /// </summary>
        public void Complete(Activity a, XUser by, DateTime completed, DateTime nextDue, string comment, List<XDocument> documents)
        {
            a.NextDue = nextDue;
            a.StatusKey = Open;
            Note(a, by, $"Completed on {completed:dd MMM yyyy}, next due {nextDue:dd MMM yyyy}." +
                (string.IsNullOrWhiteSpace(comment) ? "" : "\r\n" + comment), documents);
        }

        /// <summary>
        /// Stores a checked issue (a new key for a new one, the stored one replaced otherwise, its
        /// key, property, logger and date logged kept) and writes its audit row; the comment
        /// posted in Response goes to the audit row only.
        /// </summary>
        public XIssue SaveIssue(XIssue issue, Session s)
        {
            var stored = Issues.FirstOrDefault(i => i.IssueKey == issue.IssueKey && issue.IssueKey > 0 && i.PropertyKey == s.Property.PL1Key);
            var isNew = stored == null;
            issue.PropertyKey = s.Property.PL1Key;
            issue.DateAmended = DateTime.Now;
            if (isNew)
            {
                issue.IssueKey = NextKey(Issues, i => i.IssueKey);
                issue.DateLogged = issue.DateAmended;
                if (s.User.AdminLevel <= 10 || !UsersOf(s.Property).Any(u => u.UserKey == issue.LoggedByKey)) issue.LoggedByKey = s.User.UserKey;
            }
            else
            {
                (issue.LoggedByKey, issue.DateLogged) = (stored.LoggedByKey, stored.DateLogged);
                Issues.Remove(stored);
            }

            Fill(issue);
            var text = WithAttachments(!string.IsNullOrWhiteSpace(issue.Response) ? issue.Response
                : isNew ? "Issue logged." : issue.StatusKey == Closed && stored.StatusKey != Closed ? "Issue closed." : "Issue updated.", issue.Documents);
            IssueResponses.Add(new XIssueResponse
            {
                IssueResponseKey = NextKey(IssueResponses, r => r.IssueResponseKey), IssueKey = issue.IssueKey, Response = text,
                ResponseHtml = Html(text), RespondeeKey = s.User.UserKey,
                StatusKey = issue.StatusKey, DateLogged = issue.DateAmended, EstCost = issue.EstCost, LoggedByName = s.User.FullName
            });
            issue.Response = null;
            Issues.Add(issue);
            return Out(issue);
        }

        #endregion

        #region assets

        public string LocationPath(int? key)
        {
            var l = Locations.FirstOrDefault(x => x.LocationKey == key);
            return l == null ? null : l.ParentKey == null ? l.Name : LocationPath(l.ParentKey) + "/" + l.Name;
        }

        public string TypePath(int? key)
        {
            var t = AssetTypes.FirstOrDefault(x => x.AssetTypeKey == key);
            return t == null ? null : t.AssetTypeParentKey == null ? t.Title : TypePath(t.AssetTypeParentKey) + "/" + t.Title;
        }

        public void Fill(XAsset a)
        {
            a.AssetTypeFullName = TypePath(a.AssetTypeKey);
            a.LocationFullName = LocationPath(a.LocationKey);
            if (a.UnitCost != null) a.TotalCostCalculated = a.UnitCost * a.Quantity;
        }

        string CheckAsset(XAsset a, Property p)
        {
            if (string.IsNullOrWhiteSpace(a.Title)) return "The asset has no title.";
            if (!AssetTypes.Any(t => t.AssetTypeKey == a.AssetTypeKey && t.PropertyKey == p.PL1Key)) return "Unknown asset type.";
            if (a.LocationKey != null && !Locations.Any(l => l.LocationKey == a.LocationKey && l.PropertyKey == p.PL1Key)) return "Unknown location.";
            if (a.DepartmentKey != null && !AssetDepartments.Any(d => d.DepartmentKey == a.DepartmentKey && d.PropertyKey == p.PL1Key)) return "Unknown department.";
            if (a.Quantity < 0) return "Negative quantity.";
            if (p.AssetMgmtUniqueAssetID && !string.IsNullOrEmpty(a.AssetVisibleID) && Assets.Any(x => x.PropertyKey == p.PL1Key && !x.Archived
                && x.AssetVisibleID == a.AssetVisibleID && x.GUID != a.GUID && x.AssetKey != a.AssetKey)) return "The asset ID is already in use.";
            return null;
        }

        /// <summary>
        /// Stores posted rows: a row with a key of 0 or below gets the next server key, a positive
        /// key replaces the stored row. Rows that repoint refuses are left out. Returns posted key
        /// to server key.
        /// </summary>
        static Dictionary<int, int> Merge<T>(List<T> stored, List<T> posted, Func<T, int> key, Action<T, int> setKey, Func<T, bool> repoint) where T : IXSyncable
        {
            var keys = new Dictionary<int, int>();
            foreach (var item in posted ?? new List<T>())
            {
                if (!repoint(item)) continue;
                var old = key(item);
                if (old > 0) stored.RemoveAll(x => key(x) == old);
                setKey(item, old > 0 ? old : NextKey(stored, key));
                item.IsUpdated = false;
                stored.Add(item);
                keys[old] = key(item);
            }

            return keys;
        }

        /// <summary>
        /// The asset sync: stores the posted rows with server keys for new ones, children
        /// re-pointed to them, disposed assets archived, and answers with the property's complete
        /// current sets; rejected assets (and assets whose rows were refused) in AssetsNotSynced.
        /// </summary>
        public XvmAssetSync SyncAssets(XvmAssetSync sync, Session s)
        {
            var p = s.Property;
            var pk = p.PL1Key;
            var now = DateTime.Now;
            var rejected = new List<XAssetNotSynced>();
            void Reject(int assetKey, string type, string note)
            {
                var asset = sync.Assets?.FirstOrDefault(a => a.AssetKey == assetKey) ?? Assets.FirstOrDefault(a => a.AssetKey == assetKey) ?? new XAsset { AssetKey = assetKey };
                if (!rejected.Any(r => r.AssetKey == assetKey)) rejected.Add(new XAssetNotSynced(asset, type, note));
            }

            var assetKeys = new Dictionary<int, int>();
            foreach (var a in sync.Assets ?? new List<XAsset>())
            {
                var stored = a.AssetKey > 0 ? Assets.FirstOrDefault(x => x.AssetKey == a.AssetKey && x.PropertyKey == pk)
                    : Assets.FirstOrDefault(x => x.GUID == a.GUID && x.PropertyKey == pk);
                var error = a.AssetKey > 0 && stored == null ? "The asset is not on the server." : CheckAsset(a, p);
                if (error != null)
                {
                    Reject(a.AssetKey, "Rejected", error);
                    continue;
                }

                var old = a.AssetKey;
                a.AssetKey = stored?.AssetKey ?? NextKey(Assets, x => x.AssetKey);
                (a.PropertyKey, a.IsUpdated, a.LastUpdated) = (pk, false, now);
                if (stored != null) Assets.Remove(stored);
                Fill(a);
                Assets.Add(a);
                assetKeys[old] = a.AssetKey;
            }

            int? AssetOf(int key) => assetKeys.TryGetValue(key, out var k) ? k : Assets.Any(x => x.AssetKey == key && x.PropertyKey == pk) ? key : null;
            Func<T, bool> Child<T>(string what, Func<T, int> get, Action<T, int> set) => item =>
            {
                var k = AssetOf(get(item));
                if (k == null) Reject(get(item), "Partially synced", $"A {what} of this asset was not stored: the asset is not on the server.");
                else set(item, k.Value);
                return k != null;
            };

            Merge(AssetNotes, sync.AssetNotes, n => n.AssetNotesKey, (n, k) => n.AssetNotesKey = k, n => Child<XAssetNotes>("note", x => x.AssetKey, (x, k) =>
                (x.AssetKey, x.PropertyKey, x.UserFullName) = (k, pk, x.UserFullName ?? User(x.UserKey)?.FullName))(n));
            Merge(AssetDocuments, sync.AssetDocuments, d => d.DocumentKey, (d, k) => d.DocumentKey = k, d => Child<XAssetDocument>("document", x => x.SourceKey, (x, k) =>
                (x.SourceKey, x.PropertyKey, x.Size) = (k, pk, x.Size > 0 ? x.Size : (x.DataBase64 ?? "").Length * 3L / 4))(d));
            Merge(QuantityChanges, sync.QuantityChanges, q => q.QuantityChangesKey, (q, k) => q.QuantityChangesKey = k, q => Child<XAssetQuantityChanges>("disposal", x => x.AssetKey, (x, k) =>
                (x.AssetKey, x.PropertyKey) = (k, pk))(q));
            Merge(DescAnswers, sync.DescAnswers, d => d.DescriptionAnswerKey, (d, k) => d.DescriptionAnswerKey = k, d => Child<XAssetDescAnswer>("description answer", x => x.AssetKey, (x, k) =>
                x.AssetKey = k)(d));
            Merge(DescQuestions, sync.DescQuestions, d => d.DescQuestionKey, (d, k) => d.DescQuestionKey = k, d => { d.PropertyKey = pk; return true; });
            Merge(DescAssetTypeQuestions, sync.DescAssetTypeQuestions, d => d.DescAssetTypeQuestionKey, (d, k) => d.DescAssetTypeQuestionKey = k, d => { d.PropertyKey = pk; return true; });
            var sessionKeys = Merge(AuditSessions, sync.AuditSessions, a => a.AuditSessionKey, (a, k) => a.AuditSessionKey = k, a =>
            {
                a.PropertyKey = pk;
                return Locations.Any(l => l.LocationKey == a.LocationKey && l.PropertyKey == pk);
            });
            Merge(AuditSessionEntries, sync.AuditSessionEntries, e => e.AuditSessionEntryKey, (e, k) => e.AuditSessionEntryKey = k, e =>
            {
                e.AuditSessionKey = sessionKeys.TryGetValue(e.AuditSessionKey, out var k) ? k : e.AuditSessionKey;
                return AuditSessions.Any(a => a.AuditSessionKey == e.AuditSessionKey && a.PropertyKey == pk) && Child<XAssetAuditSessionEntries>("location audit", x => x.AssetKey, (x, k) => x.AssetKey = k)(e);
            });

            // An asset whose quantity a disposal took to nothing is deleted from the register.
            foreach (var a in Assets.Where(a => a.PropertyKey == pk && !a.Archived && a.Quantity <= 0))
            {
                var disposal = QuantityChanges.Where(q => q.AssetKey == a.AssetKey && q.Type == 1).OrderBy(q => q.DateOfOperation).LastOrDefault();
                if (disposal != null) (a.Archived, a.DisposalInfo) = (true, $"Disposed on {disposal.DateOfOperation:dd MMM yyyy}");
            }

            Record(sync.Errors, s);

            var assetKeysOfProperty = Assets.Where(a => a.PropertyKey == pk).Select(a => a.AssetKey).ToHashSet();
            var sessionsOfProperty = AuditSessions.Where(a => a.PropertyKey == pk).Select(a => a.AuditSessionKey).ToHashSet();
            return new XvmAssetSync(sync)
            {
                ServerTime = now, Status = ZENRIREN.XRest.Settings.SyncStatus.Ok, PropertyKey = pk, UserKey = s.User.UserKey, Errors = new List<XError>(),
                Assets = Assets.Where(a => a.PropertyKey == pk).ToList(),
                Locations = Locations.Where(l => l.PropertyKey == pk).ToList(),
                AssetTypes = AssetTypes.Where(t => t.PropertyKey == pk).ToList(),
                AssetDepartments = AssetDepartments.Where(d => d.PropertyKey == pk).ToList(),
                QuantityChanges = QuantityChanges.Where(q => q.PropertyKey == pk).ToList(),
                AssetNotes = AssetNotes.Where(n => n.PropertyKey == pk).ToList(),
                AssetDocuments = AssetDocuments.Where(d => d.PropertyKey == pk).ToList(),
                DescQuestions = DescQuestions.Where(d => d.PropertyKey == null || d.PropertyKey == pk).ToList(),
                DescAssetTypeQuestions = DescAssetTypeQuestions.Where(d => d.PropertyKey == null || d.PropertyKey == pk).ToList(),
                DescAnswers = DescAnswers.Where(d => assetKeysOfProperty.Contains(d.AssetKey)).ToList(),
                AuditSessions = AuditSessions.Where(a => a.PropertyKey == pk).ToList(),
                AuditSessionEntries = AuditSessionEntries.Where(e => sessionsOfProperty.Contains(e.AuditSessionKey)).ToList(),
                AssetsNotSynced = rejected, ErrorsAfterSync = rejected.Count, InvokeSyncReset = false
            };
        }

        #endregion
    }
}
