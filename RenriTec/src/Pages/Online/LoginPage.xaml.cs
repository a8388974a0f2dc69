/*
 * Signs a user in from the login page. The login handler checks that the device is online and that
 * the API host answers on port 80 within 5000 ms. It then authenticates and fetches the current
 * user, and copies the user's property and settings into the stored settings record. After that it
 * either refuses access by admin level, or saves the settings and has the master page rebuild its
 * menu with a chosen start page. The busy indicator is shown at the start and hidden when the
 * handler finishes. OnAppearing hides any loading dialog left open by the page that navigated
 * here.
 */
using System;
using Plugin.Connectivity;
using Xamarin.Forms;
using Newtonsoft.Json;
using ZENRIREN.XRest.Models;
using PriveRa.Online.Models;
using System.Net.Http;
using Microsoft.AppCenter.Crashes;
using System.Text.RegularExpressions;
using Acr.UserDialogs;

namespace RenriTec.Pages.Online
{
    public partial class Login : ContentPage
	{
		public Login ()
		{
			InitializeComponent ();
            // With no specific app name (None) the title stays as defined in the page markup;
            // otherwise the app name is appended, so the same page serves every build.
            if (App.AppName != XRest.Settings.AppNames.None)
            {
                Title += App.AppName;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            UserDialogs.Instance.HideLoading();
        }

        async void OnNewsClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new News());
        }

        async void OnLogin(object sender, EventArgs e)
        {
            lblIncoorectPassword.IsVisible = false;
            indicatorLogin.IsRunning = indicatorLogin.IsVisible = true;

            if (CrossConnectivity.Current.IsConnected)
            {
                // Any outcome other than reachable goes to the "Unable to connect" branch, which
                // also reports the failure to App Center.
                if (await CrossConnectivity.Current.IsRemoteReachable(App.RestfulApiDomain, 80, 5000))
                {
                    var apiResponse = await App.WebApi.DoAuthenticate(txtUserName.Text, txtUserPass.Text, this);
                    // Both conditions must hold; any other authentication result is shown as
                    // invalid credentials and the password box is cleared.
                    if (!apiResponse.RequireLogin && apiResponse.Status == WebApiResponse.Statuses.Ok)
                    {
                        var userResponse = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri("account/getuser"), HttpMethod.Get, this);
                        if (!userResponse.RequireLogin && userResponse.Status == WebApiResponse.Statuses.Ok)
                        {
                            var model = JsonConvert.DeserializeObject<XUser>(userResponse.ResponseContent);
                            
                            // The settings record is only changed in memory here; it is written
                            // back only in the permitted branch, so a refused user leaves the
                            // stored settings as they were.
                            var settingsModel = App.Database.Settings_Get();
                            settingsModel.CurrentPropertyKey = model.PropertyKey;
                            settingsModel.UpdateFromXUserSettings(model);
                            settingsModel.CurrentPropertyName = model.PropertyName;

                            // Refusal rule: an IssuesOnly admin level is refused only in the
                            // Activities app, while a Supplier level is refused in every app.
                            if ((model.AdminLevel == (int)XRest.Settings.AdminLevel.IssuesOnly && App.AppName == XRest.Settings.AppNames.Activities) ||
                                model.AdminLevel == (int)XRest.Settings.AdminLevel.Supplier)
                            {
                                lblIncoorectPassword.IsVisible = true;
                                lblIncoorectPassword.Text = $"You do not have permission to access this App. Please contact your System Administrator for more information or Support on {App.TeamTelephone}, {App.TeamEmail}.";
                                txtUserPass.Text = string.Empty;
                            }
                            else
                            {
                                App.Database.Settings_Save(settingsModel);

                                // The cast requires the application's main page to be a
                                // MasterPage; any other main page throws InvalidCastException
                                // here.
                                var masterPage = (MasterPage) Application.Current.MainPage;

                                // The multisite check comes before the app-name checks, so a
                                // multisite user always starts on SwitchProperty whatever the app.
                                if (settingsModel.CurrentUserIsMultisite)
                                {
                                    masterPage.RenderMenu(typeof(SwitchProperty));
                                }
                                else if (App.AppName == XRest.Settings.AppNames.Activities)
                                {
                                    masterPage.RenderMenu(typeof(Activities.Index));
                                }
                                else if (App.AppName == XRest.Settings.AppNames.Issues)
                                {
                                    masterPage.RenderMenu(typeof(Issues.Index));
                                }
                                else if (App.AppName == XRest.Settings.AppNames.Assets)
                                {
                                    // After login the Assets app always opens Sync, whereas
                                    // MasterPage startup opens the asset index when no initial
                                    // sync is needed.
                                    masterPage.RenderMenu(typeof(RenriTec.Pages.AM.Sync));
                                }                                
                                else
                                {
                                    masterPage.RenderMenu(typeof(Switchboard));
                                }
                            }
                        }
                        else
                        {
                            await DisplayAlert("Not able to retrieve user details",
                                "Not able to retrieve user details. Please try again later",
                                "OK");
                        }
                    }
                    else
                    {
                        lblIncoorectPassword.IsVisible = true;
                        lblIncoorectPassword.Text = "Invalid credentials!";
                        txtUserPass.Text = string.Empty;
                    }
                }
                else
                {
                    var host = Regex.Replace(App.RestfulApiDomain, @"http[s]?\://", string.Empty);
                    var msg = "Please check your internet connection and try again. Failed to PING " + host + ".";
                    await DisplayAlert("Unable to connect to the server", msg, "OK");
                    // Recorded in App Center as a handled error so unreachable-server cases show
                    // up without a crash.
                    Crashes.TrackError(new ApplicationException(msg));
                }
            }
            else
            {
                await DisplayAlert("No internet connection", "Please check your internet connection and try again",
                    "OK");
            }

            // Reached after every branch that completes normally, so the indicator is not left
            // spinning after an alert or a refusal.
            indicatorLogin.IsRunning = indicatorLogin.IsVisible = false;
        }
    }
}
