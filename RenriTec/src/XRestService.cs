/*
 * Posts form-encoded requests to the REST API for login, basic data and full data sync. Each
 * public method first fills a new XSync record through GenerateSyncObj and saves it to the local
 * database, then wraps it in a request model. A protected Do method posts that model as JSON in
 * the "data" field, next to the "hh" API key and, for data calls, the user and property GUIDs. On
 * a success status the server's JSON reply replaces the model; otherwise the locally built model
 * is returned. Exceptions from PostAsync are not caught and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PriveRa.Offline.Models;
using static ZENRIREN.XRest.Settings;
using Plugin.Connectivity;
using Plugin.DeviceInfo;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RenriTec
{
    public class XRestService
    {
        private HttpClient client;

        public XRestService()
        {
            try
            {
                client = new HttpClient();
                // HttpClient fails any response whose buffered body exceeds 256000 bytes, so large
                // sync replies need this limit raised.
                client.MaxResponseContentBufferSize = 256000;
            }
            catch (Exception ex)
            {
            }
        }

        protected async Task<HttpResponseMessage> DoAuthenticate(XvmSyncLogin model)
        {
            // Set before serialization, so the JSON sent in "data" carries Processing; if the call
            // fails, the caller gets the model back with this status.
            model.Status = SyncStatus.Processing;
            var values = new[]
            {
                new KeyValuePair<string, string>("data", JsonConvert.SerializeObject(model)),
                new KeyValuePair<string, string>("hh", App.RestfulApiKey)
            };
            var content = new FormUrlEncodedContent(values);
            var uri = new Uri(string.Format("{0}/User/Login", App.RestfulApiUrl));
            return await client.PostAsync(uri, content);
        }

        protected async Task<HttpResponseMessage> DoBasicSync(XvmSyncBasic model, String userGuid, Guid propertyGuid)
        {
            model.Status = SyncStatus.Processing;
            var values = new[]
            {
                new KeyValuePair<string, string>("userGuid", userGuid),
                new KeyValuePair<string, string>("propertyGuid", propertyGuid.ToString()),
                new KeyValuePair<string, string>("hh", App.RestfulApiKey),
                new KeyValuePair<string, string>("data", JsonConvert.SerializeObject(model))
            };
            var content = new FormUrlEncodedContent(values);
            var uri = new Uri(string.Format("{0}/Data/GetBasicInfo", App.RestfulApiUrl));
            return await client.PostAsync(uri, content);
        }

        protected async Task<HttpResponseMessage> DoSync(XvmSyncMain model, string userGuid, Guid propertyGuid)
        {
            var values = new[]
            {
                new KeyValuePair<string, string>("userGuid", userGuid),
                new KeyValuePair<string, string>("propertyGuid", propertyGuid.ToString()),
                new KeyValuePair<string, string>("hh", App.RestfulApiKey),
                new KeyValuePair<string, string>("data", JsonConvert.SerializeObject(model))
            };
            var content = new FormUrlEncodedContent(values);
            var uri = new Uri(string.Format("{0}/Data/Sync", App.RestfulApiUrl));
            return await client.PostAsync(uri, content);
        }

        public async Task<HttpResponseMessage> AuthenticateOAuth2Async(string login, string password)
        {
            // Resource-owner password grant: the credentials travel as plain form fields to the
            // token endpoint.
            var values = new[]
            {
                new KeyValuePair<string, string>("username", login),
                new KeyValuePair<string, string>("password", password),
                new KeyValuePair<string, string>("grant_type", "password")
            };
            var content = new FormUrlEncodedContent(values);
            var uri = new Uri(string.Format("https://api.contoso.example/oauth2/token", App.RestfulApiUrl));
            return await client.PostAsync(uri, content);
        }

        public async Task<XvmSyncLogin> AuthenticateAsync(string login, string password)
        {
            XSync sync = new XSync();
            XRestService.GenerateSyncObj(sync, SyncType.Login);

            // Saved before the request, so the sync record remains in the database even when the
            // post throws or fails.
            App.Database.Sync_Save(sync);

            var model = new XvmSyncLogin(sync);
            model.Data.User.Email = login;
            model.Data.User.Password = Utils.Base64Encode(password);
            var response = await this.DoAuthenticate(model);
            // A non-success status raises no exception; the caller receives the original model and
            // must check its contents or status.
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                model = JsonConvert.DeserializeObject<XvmSyncLogin>(content);
            }

            return model;
        }

        public async Task<XvmSyncBasic> SyncBasicDataAsync()
        {
            XSync sync = new XSync();
            XRestService.GenerateSyncObj(sync, SyncType.BasicInfo);

            App.Database.Sync_Save(sync);
            var model = new XvmSyncBasic(sync);
            // App.CurrentUser and App.CurrentProperty must already be set, or this line throws
            // before any request is made.
            var response = await this.DoBasicSync(model, App.CurrentUser.GUID, App.CurrentProperty.GUID);
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                model = JsonConvert.DeserializeObject<XvmSyncBasic>(content);
            }

            return model;
        }

        public async Task<XvmSyncMain> SyncDataAsync()
        {
            XSync sync = new XSync();
            // Value throws when no current property key is set. The returned time, possibly null,
            // becomes the sync's PreviousSyncServerTime.
            DateTime? previousSyncTime = App.Database.Sync_GetLastSyncServerTimeByProperty(App.CurrentSettings.CurrentPropertyKey.Value );

            XRestService.GenerateSyncObj(sync, SyncType.FullSync, previousSyncTime);

            App.Database.Sync_Save(sync);
            var model = new XvmSyncMain(sync);
            // Issues and errors are attached before DoSync serializes the model, so they go to the
            // server inside the "data" field.
            model.Data.Issues = App.Database.Issue_GetAllForSyncByUserKey(App.CurrentUser.UserKey);
            model.Errors = App.Database.Errors_GetAllByUserIDandDate(App.CurrentUser.UserKey, model.PreviousSyncServerTime);
            var response = await this.DoSync(model, App.CurrentUser.GUID, App.CurrentProperty.GUID);
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                model = JsonConvert.DeserializeObject<XvmSyncMain>(content);
            }

            return model;
        }

        /// <summary>
        /// Fills a caller-supplied sync record in place with device data, a new GUID, Processing
        /// status, the type, the local clock and the optional previous server time.
        /// </summary>
        public static void GenerateSyncObj(XSync syncBase, SyncType type, DateTime? previousSyncServerTime = null)
        {
            syncBase.DeviceInfo = JsonConvert.SerializeObject(CrossDeviceInfo.Current);
            syncBase.DeviceId = CrossDeviceInfo.Current.Id;
            syncBase.SyncKey = App.Database.Sync_GetLastInsertedID();
            syncBase.SyncGuid = Guid.NewGuid();
            syncBase.Status = SyncStatus.Processing;
            syncBase.Type = type;
            // A missing user or a key of 0 or below gives null. For example, UserKey 17 gives 17,
            // and UserKey 0 gives null.
            syncBase.UserKey = App.CurrentUser?.UserKey > 0 ? (int?)App.CurrentUser.UserKey : null;

            // PropertyKey is set only when the current property has a positive PL1Key; otherwise
            // it keeps the record's existing value. The cast throws if CurrentPropertyKey has no
            // value.
            if (App.CurrentProperty != null && App.CurrentProperty.PL1Key > 0)
            {
                syncBase.PropertyKey = (int)App.CurrentSettings.CurrentPropertyKey;
            }
            // Local device time, not server time, unlike PreviousSyncServerTime.
            syncBase.ClientTime = DateTime.Now;
            syncBase.PreviousSyncServerTime = previousSyncServerTime;
        }
    }
}
