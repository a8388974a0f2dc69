// Replaces the app's API server: the REST API that XWebApiService and XRestService call, as an
// ASP.NET Core minimal API answering from an in-memory store loaded from a seed file.
// Start: dotnet run --project stubs/Api -- --urls http://127.0.0.1:5080 [--seed PATH]
// [--api-key KEY] [--token-lifetime SECONDS] [--refresh-lifetime SECONDS]; each setting may also
// come from the environment: RENRITEC_SEED, RENRITEC_API_KEY, RENRITEC_TOKEN_LIFETIME,
// RENRITEC_REFRESH_LIFETIME.
using System.Text;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using PriveRa.Offline.Models;
using PriveRa.Online;
using PriveRa.Online.Models;
using RenriTec.Api;
using ZENRIREN.XRest.Models;
using static ZENRIREN.XRest.Settings;

var builder = WebApplication.CreateBuilder(args);
string Setting(string name, string env, string fallback) => builder.Configuration[name] ?? builder.Configuration[env] ?? fallback;
var seedPath = Setting("seed", "RENRITEC_SEED", Path.Combine(AppContext.BaseDirectory, "seed.json"));
var store = Store.Load(seedPath);
// The app sends App.RestfulApiKey as hh; the server's key defaults to the same placeholder.
var apiKey = Setting("api-key", "RENRITEC_API_KEY", "{RESTFUL_API_KEY}");
var tokenLifetime = TimeSpan.FromSeconds(double.Parse(Setting("token-lifetime", "RENRITEC_TOKEN_LIFETIME", "3600")));
var refreshLifetime = TimeSpan.FromSeconds(double.Parse(Setting("refresh-lifetime", "RENRITEC_REFRESH_LIFETIME", "1209600")));

var app = builder.Build();
app.Logger.LogInformation("Seed {Path}: {Users} users, {Properties} properties", seedPath, store.Users.Count, store.Properties.Count);

// One request at a time, so the store needs no other locking.
var gate = new SemaphoreSlim(1);
app.Use(async (ctx, next) =>
{
    await gate.WaitAsync();
    try { await next(); } finally { gate.Release(); }
});

// The app's base address is {RestfulApiDomain}/{RestfulApiVersion}.
var api = app.MapGroup("/2.1.0");

#region helpers

IResult Json(object value, int status = 200) => Results.Text(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8, status);

// The app shows the reason phrase of a failed call, so the message goes there.
IResult Fail(HttpContext ctx, int status, string reason)
{
    ctx.Response.StatusCode = status;
    ctx.Features.Get<IHttpResponseFeature>().ReasonPhrase = reason;
    return Json(new { Message = reason }, status);
}

async Task<T> Body<T>(HttpContext ctx) => JsonConvert.DeserializeObject<T>(await new StreamReader(ctx.Request.Body).ReadToEndAsync());

T Parse<T>(string json) where T : class
{
    try { return JsonConvert.DeserializeObject<T>(json ?? ""); } catch (JsonException) { return null; }
}

int? Query(HttpContext ctx, string name) => int.TryParse(ctx.Request.Query[name], out var v) ? v : null;
string Search(HttpContext ctx) => ctx.Request.Query["search"];
Session S(HttpContext ctx) => (Session)ctx.Items["session"];

// A known, unexpired Bearer token, else 401; the ppk header (or ?ppk=) picks one of the user's
// properties. With needProperty a property that is not the user's is refused; otherwise the
// user's default property is taken instead.
RouteGroupBuilder Guarded(bool needProperty) => api.MapGroup("").AddEndpointFilter(async (fc, next) =>
{
    var ctx = fc.HttpContext;
    var auth = ctx.Request.Headers.Authorization.ToString();
    var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
    var userKey = Store.ReadToken(apiKey, "access", token);
    if (userKey == null)
    {
        return Fail(ctx, 401, "Authorization has been denied for this request.");
    }

    var user = store.User(userKey.Value);
    string ppk = ctx.Request.Query["ppk"].FirstOrDefault() ?? ctx.Request.Headers["ppk"].FirstOrDefault();
    var property = int.TryParse(ppk, out var key) ? store.PropertiesOf(user).FirstOrDefault(p => p.PL1Key == key) : store.DefaultProperty(user);
    if (property == null && needProperty)
    {
        return Fail(ctx, 403, "This property is not one of yours.");
    }

    ctx.Items["session"] = new Session(user, property ?? store.DefaultProperty(user));
    return await next(fc);
});
var signedIn = Guarded(false);
var secured = Guarded(true);

Activity FindActivity(Session s, int id) => store.Activities.FirstOrDefault(a => a.ActivityKey == id && a.PropertyKey == s.Property.PL1Key);
XIssue FindIssue(Session s, int id) => store.Issues.FirstOrDefault(i => i.IssueKey == id && i.PropertyKey == s.Property.PL1Key);
IEnumerable<Activity> ActivitiesOf(Session s) => store.Activities.Where(a => a.PropertyKey == s.Property.PL1Key && !a.Archived);
List<Activity> OutActivities(IEnumerable<Activity> list) => list.OrderBy(a => a.NextDue).Select(store.Out).ToList();

IResult Relink(HttpContext ctx, int activityKey, int? issueKey, bool add)
{
    var s = S(ctx);
    if (FindActivity(s, activityKey) == null || issueKey == null || FindIssue(s, issueKey.Value) == null)
    {
        return Fail(ctx, 404, "Activity or issue not found.");
    }

    store.Links.RemoveAll(l => l.ActivityKey == activityKey && l.IssueKey == issueKey);
    if (add) store.Links.Add(new Link { ActivityKey = activityKey, IssueKey = issueKey.Value });
    return Json(store.Links.Where(l => l.ActivityKey == activityKey).Select(l => l.IssueKey));
}

#endregion

#region oauth2, account, versions, properties

api.MapPost("/oauth2/token", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    string grant = form["grant_type"], refresh = form["refresh_token"];
    int userKey;
    if (grant == "password")
    {
        var user = store.Users.FirstOrDefault(u => string.Equals(u.Email, form["username"], StringComparison.OrdinalIgnoreCase));
        if (user == null || !user.IsActive || user.Password != form["password"])
        {
            return Json(new { error = "invalid_grant", error_description = "The user name or password is incorrect." }, 400);
        }

        userKey = user.UserKey;
        refresh = Store.NewToken(apiKey, "refresh", userKey, DateTime.Now + refreshLifetime);
    }
    else if (grant == "refresh_token")
    {
        var r = Store.ReadToken(apiKey, "refresh", refresh);
        if (r == null)
        {
            return Json(new { error = "invalid_grant" }, 400);
        }

        userKey = r.Value;
    }
    else
    {
        return Json(new { error = "unsupported_grant_type" }, 400);
    }

    var access = Store.NewToken(apiKey, "access", userKey, DateTime.Now + tokenLifetime);
    return Json(new { access_token = access, token_type = "bearer", expires_in = (int)tokenLifetime.TotalSeconds, refresh_token = refresh });
});

signedIn.MapGet("/account/getuser", (HttpContext ctx) => Json(store.PublicUser(S(ctx).User, S(ctx).Property)));

// The newest published release for the posted app and OS, when it is newer than the posted build;
// nothing (204) when the app is up to date.
signedIn.MapPost("/versions/index", async (HttpContext ctx) =>
{
    var version = await Body<XvmVersion>(ctx);
    if (version == null) return Fail(ctx, 400, "No version posted.");
    var release = store.Releases
        .Where(r => r.Published && r.TypeKey == (int)version.AppName && (r.OS == null || string.Equals(r.OS, version.OS, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(r => r.PrimaryNumber).ThenByDescending(r => r.SecondaryNumber).ThenByDescending(r => r.OptionalNumber ?? 0).FirstOrDefault();
    return release != null && release.IsNewerVersionAvailable(version.BuildNumber) ? Json(release) : Results.NoContent();
});

secured.MapPost("/properties/propertySummary", (HttpContext ctx) => Json(store.Summary(S(ctx).User, S(ctx).Property)));
signedIn.MapGet("/properties/multisite", (HttpContext ctx) => Json(store.PropertiesOf(S(ctx).User).Select(p => store.Summary(S(ctx).User, p))));

#endregion

#region activities

// Overdue: due by now and not on a weekly schedule. Weekly: on a weekly schedule and due within
// the coming seven days (or overdue).
secured.MapPost("/activities/overdue", (HttpContext ctx) =>
    Json(OutActivities(ActivitiesOf(S(ctx)).Where(a => a.WeeklySchedule != true && a.NextDue <= DateTime.Now))));
secured.MapPost("/activities/weekly", (HttpContext ctx) =>
    Json(OutActivities(ActivitiesOf(S(ctx)).Where(a => a.WeeklySchedule == true && a.NextDue <= DateTime.Now.AddDays(7)))));
secured.MapPost("/activities/all", (HttpContext ctx) =>
    Json(OutActivities(ActivitiesOf(S(ctx)).Where(a => Store.Matches(Search(ctx), a.Title, a.Description, a.GroupName)))));

// 0 gives a new activity's template, owned by the caller.
secured.MapGet("/activities/index/{id:int}", (HttpContext ctx, int id) =>
{
    var s = S(ctx);
    var activity = id == 0 ? new XActivityTypeEdit(s.User.UserKey, s.User.FirstName, s.User.LastName) : FindActivity(s, id);
    if (activity == null) return Fail(ctx, 404, "Activity not found.");
    return Json(new XvmActivityType
    {
        Activity = activity is Activity stored ? store.Out(stored) : activity,
        Users = store.UsersOf(s.Property).Where(u => u.AdminLevel > 10).Select(Store.Base).ToList(),
        Categories = store.CategoriesFor(s.User, s.Property),
        Suppliers = store.SuppliersOf(s.Property)
    });
});

// PUT replaces activity {id}, POST (id 0) adds one; lkey links it to that issue. A status of
// Completed records a completion (the next due date is the posted one) and reopens it.
async Task<IResult> SaveActivity(HttpContext ctx, int id, bool isNew)
{
    var s = S(ctx);
    var activity = await Body<Activity>(ctx);
    var stored = isNew ? null : FindActivity(s, id);
    if (!isNew && stored == null) return Fail(ctx, 404, "Activity not found.");
    var error = activity == null ? "No activity posted." : store.Check(activity, s.Property);
    if (error != null) return Fail(ctx, 400, error);
    var lkey = Query(ctx, "lkey");
    if (lkey != null && FindIssue(s, lkey.Value) == null) return Fail(ctx, 404, "Issue to link not found.");

    activity.ActivityKey = isNew ? Store.NextKey(store.Activities, a => a.ActivityKey) : id;
    activity.PropertyKey = s.Property.PL1Key;
    activity.DOE = stored?.DOE ?? DateTime.Now;
    activity.CategoryKey = activity.CategoryKey > 0 ? activity.CategoryKey : null;
    var completed = activity.StatusKey == Store.Closed;
    activity.StatusKey = Store.Open;
    if (stored != null) store.Activities.Remove(stored);
    store.Activities.Add(activity);
    store.Fill(activity);
    if (completed)
    {
        store.Complete(activity, s.User, activity.DateComepleted ?? DateTime.Now, activity.DateNextDue ?? activity.NextDue.Value, activity.Comment, activity.Documents);
    }
    else
    {
        store.Note(activity, s.User, isNew ? "Activity created." : "Activity updated.", activity.Documents);
    }

    if (lkey != null && !store.Links.Any(l => l.ActivityKey == activity.ActivityKey && l.IssueKey == lkey))
    {
        store.Links.Add(new Link { ActivityKey = activity.ActivityKey, IssueKey = lkey.Value });
    }

    return Json(store.Out(activity));
}
secured.MapPut("/activities/index/{id:int}", (HttpContext ctx, int id) => SaveActivity(ctx, id, false));
secured.MapPost("/activities/index/{id:int}", (HttpContext ctx, int id) => SaveActivity(ctx, id, true));

// The posted completion date and next due date; without a next due date, the one the activity's
// frequency gives from the completion date.
secured.MapPut("/activities/complete/{id:int}", async (HttpContext ctx, int id) =>
{
    var s = S(ctx);
    var posted = await Body<XActivityType>(ctx);
    var activity = FindActivity(s, id);
    if (activity == null) return Fail(ctx, 404, "Activity not found.");
    if (posted == null) return Fail(ctx, 400, "No completion posted.");
    var completed = posted.DateComepleted ?? DateTime.Now;
    var nextDue = posted.DateNextDue ?? new XActivityType { DateComepleted = completed, FrequencyNumber = activity.FrequencyNumber, FrequencyMeasure = activity.FrequencyMeasure }.DateNextDueSuggestedFromCompleted.Value;
    if (nextDue.Date <= completed.Date) return Fail(ctx, 400, "The next due date must be after the completion date.");
    store.Complete(activity, s.User, completed, nextDue, posted.Comment, posted.Documents);
    return Json(store.Out(activity));
});

secured.MapGet("/activities/audit/{id:int}", (HttpContext ctx, int id) =>
    FindActivity(S(ctx), id) == null ? Fail(ctx, 404, "Activity not found.")
        : Json(store.ActivityNotes.Where(n => n.ActivityRecordKey == id).OrderByDescending(n => n.DOE).ToList()));

secured.MapGet("/activities/issues/{id:int}", (HttpContext ctx, int id) =>
    FindActivity(S(ctx), id) == null ? Fail(ctx, 404, "Activity not found.")
        : Json(store.Issues.Where(i => store.Links.Any(l => l.ActivityKey == id && l.IssueKey == i.IssueKey)
            && Store.Matches(Search(ctx), i.Title, i.Description, i.Location)).OrderByDescending(i => i.DateDue).Select(store.Out).ToList()));
secured.MapPost("/activities/issues/{id:int}", (HttpContext ctx, int id) => Relink(ctx, id, Query(ctx, "issueKey"), true));
secured.MapDelete("/activities/issues/{id:int}", (HttpContext ctx, int id) => Relink(ctx, id, Query(ctx, "issueKey"), false));

#endregion

#region issues

// Issue lists of the ppk property, searched with ?search=; the *IssueLog lists are what an
// issues-only user may see: the issues they logged or own.
IResult IssueList(HttpContext ctx, Func<Session, XIssue, bool> which)
{
    var s = S(ctx);
    return Json(new XvmIssuesList
    {
        Issues = store.Issues.Where(i => i.PropertyKey == s.Property.PL1Key && which(s, i) && Store.Matches(Search(ctx), i.Title, i.Description, i.Location))
            .OrderByDescending(i => i.DateDue).Select(store.Out).ToList(),
        SubStatuses = store.SubStatusesOf(s.Property),
        Priorities = store.PrioritiesOf(s.Property),
        HintsForCompletion = store.Hints,
        EnablePriorities = store.PrioritiesOn(s),
        EnableSubStatuses = s.Property.EnableSubStatuses
    });
}
bool Mine(Session s, XIssue i) => i.LoggedByKey == s.User.UserKey || i.CurrentOwnerKey == s.User.UserKey;
secured.MapGet("/issues/my", (HttpContext ctx) => IssueList(ctx, (s, i) => i.StatusKey != Store.Closed && i.CurrentOwnerKey == s.User.UserKey));
secured.MapGet("/issues/all", (HttpContext ctx) => IssueList(ctx, (s, i) => i.StatusKey != Store.Closed));
secured.MapGet("/issues/closed", (HttpContext ctx) => IssueList(ctx, (s, i) => i.StatusKey == Store.Closed));
secured.MapGet("/issues/AllIssueLog", (HttpContext ctx) => IssueList(ctx, (s, i) => i.StatusKey != Store.Closed && Mine(s, i)));
secured.MapGet("/issues/ClosedIssueLog", (HttpContext ctx) => IssueList(ctx, (s, i) => i.StatusKey == Store.Closed && Mine(s, i)));

// 0 gives a new issue's template, logged by the caller and not yet owned (the app assigns the
// category's default user, else the property's).
secured.MapGet("/issues/index/{id:int}", (HttpContext ctx, int id) =>
{
    var s = S(ctx);
    var p = s.Property;
    var issue = id != 0 ? FindIssue(s, id) : new XIssue
    {
        LoggedByKey = s.User.UserKey, PropertyKey = p.PL1Key,
        PriorityKey = store.Priorities.FirstOrDefault(x => x.PropertyKey == p.PL1Key && x.IsDefault)?.Key
    };
    if (issue == null) return Fail(ctx, 404, "Issue not found.");
    if (id == 0) store.Fill(issue);
    return Json(new XvmIssue
    {
        Issue = id == 0 ? issue : store.Out(issue),
        Users = store.UsersOf(p).Select(Store.Base).ToList(),
        Categories = store.CategoriesFor(s.User, p),
        Suppliers = store.SuppliersOf(p),
        HintsForCompletion = store.Hints,
        DefaultUserKey = p.DefaultUserKey,
        EnableIssueCategories = p.EnableIssueCategories,
        EnablePriorities = store.PrioritiesOn(s),
        EnablePrioritiesIssueOnly = p.EnablePrioritiesIssueOnly,
        EnableSubStatuses = p.EnableSubStatuses,
        EnableIssueKeyVisibleToUser = p.EnableIssueKeyVisibleToUser,
        AdminLevel = s.User.AdminLevel,
        ShowDueDateToIssueOnly = p.ShowDueDateToIssueOnly,
        SubStatuses = store.SubStatusesOf(p),
        Priorities = store.PrioritiesOf(p)
    });
});

// PUT replaces issue {id} (StatusKey 10 closes it), POST (id 0) adds one; lkey links it to that
// activity. Each save writes an audit row.
async Task<IResult> SaveIssue(HttpContext ctx, int id, bool isNew)
{
    var s = S(ctx);
    var issue = await Body<XIssue>(ctx);
    if (!isNew && FindIssue(s, id) == null) return Fail(ctx, 404, "Issue not found.");
    var error = issue == null ? "No issue posted." : store.Check(issue, s, isNew);
    if (error != null) return Fail(ctx, 400, error);
    var lkey = Query(ctx, "lkey");
    if (lkey != null && FindActivity(s, lkey.Value) == null) return Fail(ctx, 404, "Activity to link not found.");

    issue.IssueKey = isNew ? 0 : id;
    store.SaveIssue(issue, s);
    if (lkey != null && !store.Links.Any(l => l.ActivityKey == lkey && l.IssueKey == issue.IssueKey))
    {
        store.Links.Add(new Link { ActivityKey = lkey.Value, IssueKey = issue.IssueKey });
    }

    return Json(store.Out(issue));
}
secured.MapPut("/issues/index/{id:int}", (HttpContext ctx, int id) => SaveIssue(ctx, id, false));
secured.MapPost("/issues/index/{id:int}", (HttpContext ctx, int id) => SaveIssue(ctx, id, true));

secured.MapGet("/issues/audit/{id:int}", (HttpContext ctx, int id) =>
    FindIssue(S(ctx), id) == null ? Fail(ctx, 404, "Issue not found.")
        : Json(store.IssueResponses.Where(r => r.IssueKey == id).OrderByDescending(r => r.DateLogged).ToList()));

secured.MapGet("/issues/activities/{id:int}", (HttpContext ctx, int id) =>
    FindIssue(S(ctx), id) == null ? Fail(ctx, 404, "Issue not found.")
        : Json(OutActivities(store.Activities.Where(a => store.Links.Any(l => l.IssueKey == id && l.ActivityKey == a.ActivityKey)
            && Store.Matches(Search(ctx), a.Title, a.Description, a.GroupName)))));
secured.MapPost("/issues/activities/{id:int}", (HttpContext ctx, int id) => Relink(ctx, Query(ctx, "activityKey") ?? 0, id, true));
secured.MapDelete("/issues/activities/{id:int}", (HttpContext ctx, int id) => Relink(ctx, Query(ctx, "activityKey") ?? 0, id, false));

#endregion

#region assets

secured.MapPost("/assets/index", async (HttpContext ctx) =>
{
    var s = S(ctx);
    var sync = await Body<XvmAssetSync>(ctx);
    if (sync == null) return Fail(ctx, 400, "No sync posted.");
    if (sync.PropertyKey != s.Property.PL1Key) return Fail(ctx, 400, "The sync is for another property.");
    return Json(store.SyncAssets(sync, s));
});

#endregion

#region XRestService: form posts with hh = the API key and data = the JSON model

// The user and property the older client names by GUID, or the status that refuses it.
(Session, SyncStatus) Caller(IFormCollection form)
{
    if (form["hh"] != apiKey) return (null, SyncStatus.Invalid_SecurityCode);
    var user = store.Users.FirstOrDefault(u => u.IsActive && u.GUID != null && string.Equals(u.GUID, form["userGuid"], StringComparison.OrdinalIgnoreCase));
    var property = user == null || !Guid.TryParse(form["propertyGuid"], out var guid) ? null : store.PropertiesOf(user).FirstOrDefault(p => p.GUID == guid);
    return property == null ? (null, SyncStatus.Invalid_PropertyForUser) : (new Session(user, property), SyncStatus.Ok);
}

void Basic(XvmBasicInfo data, Session s)
{
    var p = s.Property;
    data.Suppliers = store.SuppliersOf(p);
    data.Statuses = store.Statuses;
    data.IssueCategories = store.IssueCategories.Where(c => c.PropertyKey == p.PL1Key).ToList();
    data.Users = store.UsersOf(p).Select(u => store.PublicUser(u, p)).ToList();
    data.MultiProperties = store.UserPropertyLinks.Where(l => l.UserKey == s.User.UserKey).ToList();
    data.IssueCategory_UserLinks = store.IssueCategoryUserLinks.Where(l => data.IssueCategories.Any(c => c.CategoryKey == l.IssueCategoryKey)).ToList();
    data.Properties = store.PropertiesOf(s.User).Select(Store.Plain).ToList();
    data.UserPropertyLinks = store.UserPropertyLinks.Where(l => l.PropertyKey == p.PL1Key).ToList();
}

// Data.User.Password comes Base64 encoded.
api.MapPost("/User/Login", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    var model = Parse<XvmSyncLogin>(form["data"]) ?? new XvmSyncLogin { Status = SyncStatus.Invalid_SyncData };
    model.ServerTime = DateTime.Now;
    if (model.Status == SyncStatus.Invalid_SyncData) return Json(model);
    if (form["hh"] != apiKey)
    {
        model.Status = SyncStatus.Invalid_SecurityCode;
        model.Data = new XvmLogin();
        return Json(model);
    }

    var user = store.Users.FirstOrDefault(u => string.Equals(u.Email, model.Data?.User?.Email, StringComparison.OrdinalIgnoreCase));
    string password = null;
    try { password = ZENRIREN.XRest.Utils.Base64Decode(model.Data?.User?.Password ?? ""); } catch (FormatException) { }
    model.Status = user == null || password != user.Password ? SyncStatus.Invalid_Password : !user.IsActive ? SyncStatus.User_Not_Active : SyncStatus.Ok;
    model.Data = new XvmLogin();
    if (model.Status == SyncStatus.Ok)
    {
        model.UserKey = user.UserKey;
        model.PropertyKey = store.DefaultProperty(user)?.PL1Key ?? 0;
        model.Data.User = store.PublicUser(user, store.DefaultProperty(user));
        model.Data.Properties = store.PropertiesOf(user).Select(Store.Plain).ToList();
        model.Data.UserPropertyLinks = store.UserPropertyLinks.Where(l => l.UserKey == user.UserKey).ToList();
    }

    return Json(model);
});

api.MapPost("/Data/GetBasicInfo", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    var model = Parse<XvmSyncBasic>(form["data"]) ?? new XvmSyncBasic { Status = SyncStatus.Invalid_SyncData };
    model.ServerTime = DateTime.Now;
    if (model.Status == SyncStatus.Invalid_SyncData) return Json(model);
    var (s, status) = Caller(form);
    model.Status = status;
    model.Data = new XvmBasicInfo();
    if (s != null) Basic(model.Data, s);
    return Json(model);
});

// Stores the posted issues (each checked, with its audit row) and answers with the property's
// issues amended since the previous sync, their audit rows and the basic lists.
api.MapPost("/Data/Sync", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    var model = Parse<XvmSyncMain>(form["data"]) ?? new XvmSyncMain { Status = SyncStatus.Invalid_SyncData };
    model.ServerTime = DateTime.Now;
    if (model.Status == SyncStatus.Invalid_SyncData) return Json(model);
    var (s, status) = Caller(form);
    model.Status = status;
    var posted = model.Data?.Issues ?? new List<XIssue>();
    model.Data = new XvmMain();
    if (s == null) return Json(model);

    foreach (var issue in posted.Where(i => store.Check(i, s, i.IssueKey <= 0 || FindIssue(s, i.IssueKey) == null) == null))
    {
        store.SaveIssue(issue, s);
    }

    store.Record(model.Errors, s);

    Basic(model.Data, s);
    model.Data.Issues = store.Issues.Where(i => i.PropertyKey == s.Property.PL1Key && (model.PreviousSyncServerTime == null || i.DateAmended >= model.PreviousSyncServerTime))
        .Select(store.Out).ToList();
    model.Data.IssueResponses = store.IssueResponses.Where(r => model.Data.Issues.Any(i => i.IssueKey == r.IssueKey)).ToList();
    model.Errors = new List<XError>();
    return Json(model);
});

#endregion

app.Run();
