/*
 * Talks to the OAuth2-protected web API through one HttpClient, created on first use with the
 * proxy returned by IProxyInfoProvider. DoAuthenticate gets tokens with a password grant and
 * stores them in the saved settings. MakeApiCall is the main entry point: it checks connectivity
 * and sends through SendApiCall, which sets the shared headers and turns socket failures into
 * synthetic responses. On a 401 it exchanges the refresh token through DoIssueAccessToken, saves
 * the new access token, refreshes the user settings and retries once. Login failures end in
 * App.Instance.Logoff; other failures are shown as alerts on the given page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Plugin.DeviceInfo;
using PriveRa.Offline.Models;
using PriveRa.Online.Models;
using ZENRIREN.XRest.Models;
using Microsoft.AppCenter.Crashes;
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RenriTec
{
    public class XWebApiService
    {
        /// <summary>
        /// Null until the Client property is first read; after that one instance, with its default
        /// headers, is shared by every call on this service.
        /// </summary>
        private HttpClient _client = null;

        public XWebApiService()
        {
        }

        /// <summary>
        /// Any failure while getting the connection, the proxy or the handler is rethrown as a new
        /// exception that keeps the original as InnerException.
        /// </summary>
        private void InitClient()
        {
            try
            {
                var sqlite = DependencyService.Get<ISQLite>();
                sqlite.GetConnection();

                var proxyProvider = DependencyService.Get<IProxyInfoProvider>();
                WebProxy proxy = proxyProvider.GetProxySettings();

                HttpClientHandler handler = new HttpClientHandler()
                {
                    Proxy = proxy
                };
                _client = new HttpClient(handler);
                // 1024 * 1024 * 1024 bytes, i.e. 1 GiB, so large responses can be buffered.
                _client.MaxResponseContentBufferSize = 1024 * 1024 * 1024;
            }
            catch (Exception ex)
            {
                throw new Exception("not able to inintialize http client", ex);
            }
        }

        private HttpClient Client
        {
            get
            {
                if (_client == null)
                {
                    InitClient();
                }

                return _client;
            }
        }

        /// <summary>
        /// Status stays Ok only when the token endpoint answers with a success code and both tokens
        /// were stored. A network exception, a non-success code or a failure while parsing or
        /// saving gives Error with RequireLogin set.
        /// </summary>
        public async Task<WebApiResponse> DoAuthenticate(string username, string password, ContentPage page)
        {
            var webResponseObj = new WebApiResponse();

            var values = new[]
            {
                new KeyValuePair<string, string>("username", username),
                new KeyValuePair<string, string>("password", password),
                new KeyValuePair<string, string>("grant_type", "password")
            };
            var content = new FormUrlEncodedContent(values);

            // HttpHeaders.Add appends a value instead of replacing one, so the old header is
            // removed first to keep a single value on the shared client.
            if (Client.DefaultRequestHeaders.Any(s => s.Key == "app_id"))
            {
                Client.DefaultRequestHeaders.Remove("app_id");
            }

            Client.DefaultRequestHeaders.Add("app_id", ((int)ERestfulApp.GTArk).ToString());

            if (Client.DefaultRequestHeaders.Any(s => s.Key == "device_id"))
            {
                Client.DefaultRequestHeaders.Remove("device_id");
            }

            Client.DefaultRequestHeaders.Add("device_id", CrossDeviceInfo.Current.Id);

            try
            {
                // On an exception the user sees the message, Response stays null, and the null
                // branch below reports Error.
                webResponseObj.Response = await Client.PostAsync(GenerateUri("oauth2/token"), content);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                await page.DisplayAlert("Error", ex.Message, "Ok");
            }

            if (webResponseObj.Response != null)
            {
                // The body is read whatever the status code, so callers can inspect an error reply
                // from the token endpoint.
                webResponseObj.ResponseContent = await webResponseObj.Response.Content.ReadAsStringAsync();

                if (webResponseObj.Response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Fields absent from the reply deserialize as null, so missing tokens are
                        // saved as null rather than rejected.
                        var oAuth2Ticket =
                            JsonConvert.DeserializeObject<WebApiOauth2Ticket>(webResponseObj.ResponseContent);

                        //save :
                        var storedUserSettings = App.Database.Settings_Get();

                        storedUserSettings.RefreshToken = oAuth2Ticket.refresh_token;
                        storedUserSettings.AccessToken = oAuth2Ticket.access_token;

                        App.Database.Settings_Save(storedUserSettings);
                    }
                    catch (Exception ex)
                    {
                        webResponseObj.Status = WebApiResponse.Statuses.Error;
                        webResponseObj.RequireLogin = true;

                        Crashes.TrackError(ex);
                    }
                }
                else
                {
                    webResponseObj.Status = WebApiResponse.Statuses.Error;
                    webResponseObj.RequireLogin = true;                    
                }
            }
            else
            {
                webResponseObj.Status = WebApiResponse.Statuses.Error;
                webResponseObj.RequireLogin = true;
            }

            return webResponseObj;
        }

        /// <summary>
        /// Exchanges a refresh token for a new access token. On an exception the default
        /// HttpResponseMessage created here is returned: status 200 OK with no useful body.
        /// MakeApiCall cannot parse that body, so its catch asks for a new login.
        /// </summary>
        protected async Task<HttpResponseMessage> DoIssueAccessToken(string refreshToken, Page page)
        {
            var values = new[]
            {
               new KeyValuePair<string, string>("refresh_token", refreshToken),
               new KeyValuePair<string, string>("grant_type", "refresh_token")
            };
            var content = new FormUrlEncodedContent(values);

            if (Client.DefaultRequestHeaders.Any(s => s.Key == "app_id"))
            {
                Client.DefaultRequestHeaders.Remove("app_id");
            }

            Client.DefaultRequestHeaders.Add("app_id", ((int)ERestfulApp.GTArk).ToString());

            if (Client.DefaultRequestHeaders.Any(s => s.Key == "device_id"))
            {
                Client.DefaultRequestHeaders.Remove("device_id");
            }
            Client.DefaultRequestHeaders.Add("device_id", CrossDeviceInfo.Current.Id);

            HttpResponseMessage response = new HttpResponseMessage();
            try
            {
                response = await Client.PostAsync(GenerateUri("oauth2/token"), content);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                await page.DisplayAlert("Error", ex.Message, "Ok");
            }

            return response;
        }

        /// <summary>
        /// Sets the ppk, app_id and device_id headers and a Bearer authorization on the shared
        /// client, then sends the request. Without an access token the Bearer value is an empty
        /// string. Exceptions are not thrown: they come back as synthetic responses, so MakeApiCall
        /// always receives a response.
        /// </summary>
        protected async Task<HttpResponseMessage> SendApiCall(Uri uri, HttpMethod action, XSettings settings, HttpContent formContent)
        {
            HttpResponseMessage response = null;

            if (Client.DefaultRequestHeaders.Any(s => s.Key == "ppk"))
            {
                Client.DefaultRequestHeaders.Remove("ppk");
            }

            Client.DefaultRequestHeaders.Add("ppk", settings.CurrentPropertyKey.ToString());

            if (Client.DefaultRequestHeaders.Any(s => s.Key == "app_id"))
            {
                Client.DefaultRequestHeaders.Remove("app_id");
            }

            Client.DefaultRequestHeaders.Add("app_id", ((int)ERestfulApp.GTArk).ToString());

            if (Client.DefaultRequestHeaders.Any(s => s.Key == "device_id"))
            {
                Client.DefaultRequestHeaders.Remove("device_id");
            }

            Client.DefaultRequestHeaders.Add("device_id", CrossDeviceInfo.Current.Id);

            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (settings.AccessToken ?? string.Empty));

            try
            {
                // Any method other than GET, DELETE and PUT is sent as POST. The form content is
                // ignored for GET and DELETE.
                if (action == HttpMethod.Get)
                {
                    response = await Client.GetAsync(uri);
                }
                else if (action == HttpMethod.Delete)
                {
                    response = await Client.DeleteAsync(uri);
                }
                else if (action == HttpMethod.Put)
                {
                    response = await Client.PutAsync(uri, formContent);
                }
                else
                {
                    response = await Client.PostAsync(uri, formContent);
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                // Only a SocketException wrapped one level deep, as inside an
                // HttpRequestException, is mapped. The cases listed below become 408 with a fixed
                // reason text.
                var socketException = ex.InnerException as SocketException;
                if (socketException != null)
                {
                    switch (socketException.SocketErrorCode)
                    {
                        case SocketError.NetworkUnreachable:
                        case SocketError.NetworkReset:
                        case SocketError.ConnectionReset:
                        case SocketError.NotConnected:
                        case SocketError.TimedOut:
                        case SocketError.HostDown:
                        case SocketError.HostUnreachable:
                        case SocketError.HostNotFound:
                        case SocketError.Fault:
                            return new HttpResponseMessage()
                            {
                                StatusCode = HttpStatusCode.RequestTimeout,
                                ReasonPhrase = "Unable to establish connection to the Contoso server."
                            };

                        case SocketError.AccessDenied:
                        case SocketError.ConnectionRefused:
                            // Refused or denied connections are network failures too, so they
                            // are reported as 408 and do not end the login.
                            return new HttpResponseMessage()
                            {
                                StatusCode = HttpStatusCode.RequestTimeout,
                                ReasonPhrase = "Access to the Contoso server denied."
                            };
                    }
                }
                // Any other exception becomes 400 with the exception message as ReasonPhrase.
                // MakeApiCall treats that as Error and shows the message in an alert.
                return new HttpResponseMessage()
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    ReasonPhrase = ex.Message
                };
            }

            return response;
        }

        public async Task<bool> HasConnection()
        {
            // Connected means the device reports a network and the API domain answers on port 80
            // within 5000 ms.
            return CrossConnectivity.Current.IsConnected &&
                   await CrossConnectivity.Current.IsRemoteReachable(App.RestfulApiDomain, 80, 5000);
        }

        /// <summary>
        /// Returns null when the device is offline, the server is unreachable or the call status is
        /// not Ok. MakeApiCall has already shown any alert to the user.
        /// </summary>
        public async Task<XRelease> GetVersionInfo(Page page, XvmVersion model)
        {
            if (await App.WebApi.HasConnection())
            {
                var webResponse = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri("versions/index"), HttpMethod.Post, page, model);
                if (webResponse.Status == WebApiResponse.Statuses.Ok)
                {
                    return JsonConvert.DeserializeObject<XRelease>(webResponse.ResponseContent);
                }
            }

            return null;
        }

        /// <summary>
        /// isRecursiveCall marks the single retry after a token refresh, and also the user fetch
        /// made during that refresh. When it is set, a 401 leads straight to RequireLogin instead
        /// of another refresh, so a call refreshes at most once.
        /// </summary>
        public async Task<WebApiResponse> MakeApiCall(Uri uri, HttpMethod action, Page page,
            object formContent = null, bool isRecursiveCall = false)
        {
            var settings = App.Database.Settings_Get();
            //obj is used to inform the caller of result achieved.
            var webResponseObj = new WebApiResponse() { Status = WebApiResponse.Statuses.Ok };

            string jsonFormContent = string.Empty;
            if (formContent != null)
            {
                // A null formContent gives an empty body. Serialization runs on the thread pool to
                // keep large objects off the UI thread.
                jsonFormContent = await Task.Run(() => JsonConvert.SerializeObject(formContent));
            }

            // Built for every method, but SendApiCall only sends it for PUT and POST.
            var httpContent = new StringContent(jsonFormContent, Encoding.UTF8, "application/json");

            if (CrossConnectivity.Current.IsConnected)
            {
                if (await CrossConnectivity.Current.IsRemoteReachable(App.RestfulApiDomain, 80, 5000))
                {
                    webResponseObj.Response = await this.SendApiCall(uri, action, settings, httpContent);
                    string content = null;

                    if (webResponseObj.Response.IsSuccessStatusCode)
                    {
                        content = await webResponseObj.Response.Content.ReadAsStringAsync();

                        webResponseObj.ResponseContent = content;
                    }
                    else if (webResponseObj.Response.StatusCode ==
                             HttpStatusCode.Unauthorized)
                    {
                        // The refresh is tried only on the first attempt and only with a non-empty
                        // stored refresh token; otherwise the 401 means a new login.
                        if (!isRecursiveCall && settings.RefreshToken != null && settings.RefreshToken.Length > 0)
                        {
                            var responseRefresh = await this.DoIssueAccessToken(settings.RefreshToken, page);
                            var responseStringRefresh = responseRefresh.Content == null ? null : await responseRefresh.Content.ReadAsStringAsync();

                            try
                            {
                                var result = JsonConvert.DeserializeObject<WebApiOauth2Ticket>(responseStringRefresh);

                                // The token endpoint answering 400 with error "invalid_grant"
                                // means the refresh token itself was rejected.
                                if (responseRefresh.StatusCode == HttpStatusCode.BadRequest &&
                                    result.error != null &&
                                    result.error == WebApiOauth2Ticket.invalidRefreshTokenErr)
                                {
                                    webResponseObj.RequireLogin = true;
                                    webResponseObj.Status = WebApiResponse.Statuses.RequireLogin;
                                }
                                else if (result.access_token != null && result.access_token.Length > 0)
                                {
                                    // Saved before the retry because the recursive MakeApiCall
                                    // reloads settings from the database, and SendApiCall takes
                                    // the Bearer token from those settings.
                                    settings.AccessToken = result.access_token;

                                    App.Database.Settings_Save(settings);

                                    try
                                    {
                                        // The user is fetched with isRecursiveCall true, so a 401
                                        // here cannot start another refresh. Any failure in this
                                        // block is swallowed, so the retry still runs.
                                        var resultUser = await App.WebApi.MakeApiCall(
                                        App.WebApi.GenerateUri("account/getuser?ppk=" + settings.CurrentPropertyKey.ToString()),
                                        HttpMethod.Get, page, null, true);

                                        if (resultUser.RequireLogin == false && resultUser.Status == WebApiResponse.Statuses.Ok)
                                        {
                                            var xUser = JsonConvert.DeserializeObject<XUser>(resultUser.ResponseContent);

                                            var storedUserSettings = App.Database.Settings_Get();

                                            storedUserSettings.UpdateFromXUserSettings(xUser);

                                            App.Database.Settings_Save(storedUserSettings);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                    }

                                    // The retry's whole result replaces this one, including its
                                    // status, response and content.
                                    webResponseObj =
                                        await this.MakeApiCall(uri, action, page, formContent, true);
                                }
                                else
                                {
                                    // A reply with neither invalid_grant nor an access token also
                                    // counts as a lost session.
                                    webResponseObj.RequireLogin = true;
                                    webResponseObj.Status = WebApiResponse.Statuses.RequireLogin;
                                }
                            }
                            catch (Exception ex)
                            {
                                webResponseObj.RequireLogin = true;
                                webResponseObj.Status = WebApiResponse.Statuses.RequireLogin;

                                Crashes.TrackError(ex);
                            }
                        }
                        else
                        {
                            webResponseObj.RequireLogin = true;
                            webResponseObj.Status = WebApiResponse.Statuses.RequireLogin;
                        }
                    }
                    else
                    {
                        // Any other non-success code is an Error, and its ReasonPhrase is shown
                        // below. For example, a 408 from SendApiCall shows its fixed connection
                        // text.
                        webResponseObj.Status = WebApiResponse.Statuses.Error;
                    }

                    if (webResponseObj.Status == WebApiResponse.Statuses.RequireLogin)
                    {
                        // A RequireLogin status always logs the user off, whichever path set it.
                        await App.Instance.Logoff(page);
                    }
                    else if ( webResponseObj.Status != WebApiResponse.Statuses.Ok )
                    {
                        await page.DisplayAlert("Error", webResponseObj.Response.ReasonPhrase, "Ok");
                    }
                }
                else
                {
                    // The device has a network, but the API domain did not answer on port 80
                    // within 5000 ms.
                    webResponseObj.Status = WebApiResponse.Statuses.Error;
                    await page.DisplayAlert("Unable to connect to the server",
                        "Please check your internet connection and try again", "OK");
                }
            }
            else
            {
                webResponseObj.Status = WebApiResponse.Statuses.Error;
                await page.DisplayAlert("No internet connection",
                    "Please check your internet connection and try again", "OK");
            }
            return webResponseObj;
        }

        /// <summary>
        /// For example, "versions/index" becomes RestfulApiUrl + "/versions/index". The path may
        /// carry a query string, as the account/getuser?ppk= call does.
        /// </summary>
        public Uri GenerateUri(string apiPath)
        {
            return new Uri(string.Format("{0}/{1}", App.RestfulApiUrl, apiPath));
        }
    }
}
