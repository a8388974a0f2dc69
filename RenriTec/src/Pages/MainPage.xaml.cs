/*
 * Home page after sign-in. It greets the current user and property, opens the issue, scan and
 * other pages, and starts a data sync. Each time it appears it checks App.CurrentUser and
 * App.CurrentProperty and sends the user to Login if either is missing. The constructor prepares a
 * default issue for the toolbar, with the first stored category of the current property. OnSync
 * checks the connection and the API host. It needs a current user and property with positive keys,
 * calls SyncDataAsync, and on success writes a sync record and five data sets into the local
 * database.
 */
using PriveRa.Offline;
using PriveRa.Offline.Models;
using ZENRIREN.XRest.Models;
using static ZENRIREN.XRest.Settings;
using Plugin.Connectivity;
using System;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;

namespace RenriTec.Pages
{
    public partial class Main : ContentPage
    {
        #region CTOR
        /// <summary>
        /// Default Constructor               
        /// </summary>
        public Main()
        {
            InitializeComponent();
            this.BackgroundColor = Color.FromHex("#E2E2DF");

            // Default issue for the toolbar items. Its category is left unset when there is no
            // current property or that property has no categories.
            XIssue emptyIssue = new XIssue();

            // A key of 0 or less counts as no property, so no category lookup is made and the
            // issue keeps its default category.
            if (App.CurrentProperty != null && App.CurrentProperty.PL1Key > 0)
            {
                var issuecat = App.Database.IssueCategories_GetFirstByPropertyKey(App.CurrentProperty.PL1Key);
                if (issuecat != null)
                {
                    emptyIssue.CategoryKey = issuecat.CategoryKey;
                }
            }

            // Toolbar items are built around this issue, so its category is the one they start
            // from.
            Utils.SetToolBarItemsDefault(this, emptyIssue);
        }

        #endregion

        #region EVENTS

        protected override void OnAppearing()
        {

            //return to login screen
            if(App.CurrentUser == null || App.CurrentProperty == null)
            {
                // Login is pushed on top of this page, so this page stays beneath it in the
                // navigation stack.
                this.Navigation.PushAsync(new Login());
            }
            else
            {
                // A missing name becomes an empty string, e.g. a null FullName gives "Welcome
                // from …" instead of failing.
                lblWelcomeUser.Text = $"Welcome {App.CurrentUser.FullName ?? string.Empty} from {App.CurrentProperty.PL1Name ?? string.Empty}";
            }

            

            base.OnAppearing();
        }

        private async void OnSwitch(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new SwitchUser());
        }
        private async void OnLogout(object sender, EventArgs e)
        {
            // The page is passed along so that Logoff can act on this page.
            await App.Instance.Logoff(this);
        }

        private async void OnNavigateUsersList(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new Main());
        }

        #region Issues page navigation
        private async void OnViewIssues(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new Issues.All());

        }

        private async void OnViewMyIssues(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new Issues.My());
            
        }

        private async void OnViewIssuesIndex(object sender, EventArgs e)
        {
            Issues.Index issues = new Issues.Index();
           
            await this.Navigation.PushAsync(issues);
        }
        #endregion

        #region Assets page navigation
        private async void OnAddAsset(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new Main());
        }

        private async void OnViewAssets(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new Main());
        }
        #endregion


        #region Log an Issue - button handler
        private async void OnLogIssues(object sender, EventArgs e)
        {
            // With no categories stored yet the new issue has no category (key 0) to preselect.
            await this.Navigation.PushAsync(new Issues.Details(new XIssue(App.Database.IssueCategories_All().FirstOrDefault()?.CategoryKey ?? 0)));
        }
        #endregion

        private async void OnScan(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new Scan());
        }

        /// <summary>
        /// Sync runs only when the device is online, the API host answers on port 80 within 5000
        /// ms, and both current records are present with positive keys.
        /// </summary>
        private async void OnSync(object sender, EventArgs e)
        {
            this.indicator.IsRunning = true;
            if (CrossConnectivity.Current.IsConnected)
            {
                if (await CrossConnectivity.Current.IsRemoteReachable(App.RestfulApiDomain, 80, 5000))
                {
                    // Both objects must exist and both keys must be above 0; e.g. a user with
                    // UserKey 0 goes to the else branch.
                    if(App.CurrentUser != null && App.CurrentProperty != null && App.CurrentUser.UserKey > 0 && App.CurrentProperty.PL1Key > 0)
                    {
                        // Shows the user and property GUIDs in an alert and waits for OK before
                        // the sync call starts.
                        await this.DisplayAlert("Api Call...",$"userGuid:{App.CurrentUser.GUID}, propertyGuid:{App.CurrentProperty.GUID.ToString()}", "OK");
                    }
                    else
                    {
                        await this.DisplayAlert("Current is empty...", $"no user and property", "OK");
                        this.indicator.IsRunning = false;
                        // This early return skips the final line that stops the indicator, so the
                        // indicator is stopped just above.
                        return;
                    }

                   this.indicator.IsRunning = true;

                    XRestService api = new XRestService();

                    // The call takes no arguments here; the user and property checked above are
                    // not passed to it.
                    XvmSyncMain sync = await api.SyncDataAsync();
                    
                    // Only Success and NotSecure lead to an alert; any other status ends without a
                    // message and only stops the indicator.
                    if (sync.Status == SyncStatus.Success)
                    {
                        // The sync record built from the result is saved before the five data sets
                        // below.
                        App.Database.Sync_Save(new XSync(sync));

                        App.Database.Issues_SaveAll(sync.Data.Issues);
                        App.Database.IssueResponses_SaveAll(sync.Data.IssueResponses);
                        App.Database.IssueCategories_SaveAll(sync.Data.IssueCategories);
                        App.Database.IssueCategory_UserLink_SaveAll(sync.Data.IssueCategory_UserLinks);
                        App.Database.SupplierRoot_SaveAll(sync.Data.Suppliers);

                        await this.DisplayAlert("Sync completed!", "Success", "OK");
                    }
                    else if (sync.Status == SyncStatus.NotSecure)
                    {
                        await this.DisplayAlert("Sync error!", "Invalid token!", "OK");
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

            // Stops the indicator on every path that reaches the end.
            this.indicator.IsRunning = false;
        }
        #endregion
    }
}
