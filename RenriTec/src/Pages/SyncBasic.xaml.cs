/*
 * Greets the current user and runs a basic data sync each time the page appears. OnSync first
 * checks for a network connection, then checks whether the API domain answers on port 80 within
 * 5000 ms, then downloads data through XRestService. On success it stores a sync record, saves the
 * users, issue categories, category-user links and suppliers, and replaces itself with the Main
 * page. Otherwise it stays open and shows the reason in the status label and in an alert.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Connectivity;
using ZENRIREN.XRest.Models;
using static ZENRIREN.XRest.Settings;
using PriveRa.Offline.Models;

namespace RenriTec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SyncBasic : ContentPage
    {
        public SyncBasic()
        {
            BackgroundColor = Color.FromHex("#E2E2DF");
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The greeting is set only for a user with a positive key; null names print as empty
            // text.
            if (App.CurrentUser != null && App.CurrentUser.UserKey > 0)
            {
                lblWelcomeUser.Text = string.Format("Welcome {0} from {1}", App.CurrentUser.FullName ?? string.Empty, App.CurrentProperty.PL1Name ?? string.Empty);
            }

            await OnSync();
        }

        protected async Task<int> OnSync()
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                var accessible = await CrossConnectivity.Current.IsRemoteReachable(App.RestfulApiDomain, 80, 5000);

                if (accessible)
                {
                    lblStatus.Text = "Downloading data...";
                    var api = new XRestService();
                    var result = await api.SyncBasicDataAsync();

                    // Statuses other than Success and InvalidToken leave the label at "Downloading
                    // data..." and show no alert.
                    if (result.Status == SyncStatus.Success)
                    {
                        App.Database.Sync_Save(new XSync(result));

                        lblStatus.Text = "Saving data...";
                        App.Database.Users_SaveAll(result.Data.Users);
                        App.Database.IssueCategories_SaveAll(result.Data.IssueCategories);
                        App.Database.IssueCategory_UserLink_SaveAll(result.Data.IssueCategory_UserLinks);
                        App.Database.SupplierRoot_SaveAll(result.Data.Suppliers);

                        lblStatus.Text = "Sync completed successful!";
                        await Navigation.PushAsync(new Main());
                        // The page removes itself after pushing Main, so going back does not
                        // repeat the sync.
                        Navigation.RemovePage(this);
                    }
                    else if (result.Status == SyncStatus.InvalidToken)
                    {
                        lblStatus.Text = "Invalid token!";
                        await DisplayAlert("Sync error!", "Invalid token!", "OK");
                    }
                }
                else
                {
                    lblStatus.Text = "The server is offline or not accessible. Please try again later";
                    await DisplayAlert("Server not available", "The server is offline. Please try again later", "OK");
                }
            }
            else
            {
                lblStatus.Text = "You are not connected to internet. Please connect in order to login to the app";
                await DisplayAlert("No connection", "You are not connected to internet. Please connect in order to login to the app", "OK");
            }
            // Returns 1 on every path, so the value says nothing about the outcome; OnAppearing
            // discards it.
            return 1;
        }
    }
}
