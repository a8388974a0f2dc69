/*
 * Sign-in page that first checks that the device is online and that the API host answers on port
 * 80 within 5000 ms, and only then sends the typed credentials. Two sign-in calls run in turn:
 * XWebApiService.DoAuthenticate, then XRestService.AuthenticateAsync. Only the second call's
 * status decides what happens next. On an Ok status the returned user, property links and
 * properties go into the local database, App.CurrentUser and App.CurrentProperty are set, and
 * SwitchProperty opens in place of this page. Any other status shows the incorrect-password label.
 * The busy indicator is shown for the whole attempt.
 */
using System;
using ZENRIREN.XRest.Models;
using PriveRa.Offline.Models;
using Plugin.Connectivity;

namespace RenriTec.Pages
{
    public partial class Login : Xamarin.Forms.ContentPage
    {
        #region CTOR
        /// <summary>
        /// Default Constructor               
        /// </summary>
        public Login()
        {
            InitializeComponent();
            Utils.SetToolBar(this);
        }
        #endregion

        #region EVENTS

        private async void OnNewsClicked(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new News());
        }

        /// <summary>
        /// On Login
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OnLogin(object sender, EventArgs e)
        {
            // Clears the error left by a previous failed attempt before the new one starts.
            lblIncoorectPassword.IsVisible = false;
            this.indicatorLogin.IsRunning = this.indicatorLogin.IsVisible = true;
            if (CrossConnectivity.Current.IsConnected)
            {
                // Port 80 and a 5000 ms timeout; when the host does not answer in time, the user
                // gets the server-offline alert and no credentials are sent.
                if (await CrossConnectivity.Current.IsRemoteReachable(App.RestfulApiDomain, 80, 5000))
                {
                    XWebApiService api = new XWebApiService();

                    await api.DoAuthenticate(txtUserName.Text, txtUserPass.Text, this);

                    // The older sign-in: the user, its property links and properties are stored,
                    // with the user's own property marked current.
                    var login = await new XRestService().AuthenticateAsync(txtUserName.Text, txtUserPass.Text ?? string.Empty);
                    if (login.Status == XRest.Settings.SyncStatus.Ok)
                    {
                        login.Data.User.CurrentlyLoggedIn = true;
                        App.CurrentUser = login.Data.User;
                        App.Database.Users_Save(login.Data.User);
                        App.Database.UserPropertyLinks_SaveAll(login.Data.UserPropertyLinks);
                        // The whole property table is emptied before saving, so properties from an
                        // earlier sign-in do not stay behind next to the new ones.
                        App.Database.Property_DeleteAll();
                        // Marks at most one property as current, the one whose PL1Key equals the
                        // user's PropertyKey; all others get false.
                        login.Data.Properties.ForEach(p => p.CurrentlyLoggedIn = p.PL1Key == login.Data.User.PropertyKey);
                        App.Database.Property_SaveAll(login.Data.Properties);
                        // Reads the current property back from the database by key; it is null if
                        // no returned property had that key.
                        App.CurrentProperty = App.Database.Property_GetByID(login.Data.User.PropertyKey);

                        await Navigation.PushAsync(new SwitchProperty());
                        // Removed after the push, so the back button on SwitchProperty does not
                        // lead back to the sign-in form.
                        Navigation.RemovePage(this);
                    }
                    else
                    {
                        lblIncoorectPassword.IsVisible = true;
                    }
                }
                else
                {
                    await this.DisplayAlert("Server not available", "The server is offline. Please try again later", "OK");
                }
            }
            else
            {
                await this.DisplayAlert("No connection", "You are not connected to internet. Please connect in order to login to the app", "OK");
            }

            // Reached on every path, including failed sign-in and both alerts, so the indicator
            // always stops.
            this.indicatorLogin.IsRunning = this.indicatorLogin.IsVisible = false;
        }
        #endregion



    }
}
