/*
 * Shows weekly activities. Each appearance fetches them from the web service, replaces the local
 * database cache with the result and shows the cached rows that match the search text. Search text
 * changes and the Complete button read only the cache, while pull-to-refresh fetches again.
 * Selecting a row or pressing Edit opens the edit page with the activity key and title, and
 * Complete opens the completion page with the cached activity. GetData fills the list and the
 * count label itself on success, and SetListViewSource sets the footer for an empty list.
 */
using Acr.UserDialogs;
using Newtonsoft.Json;
using PriveRa.Online.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Plugin.Connectivity;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Net.Mobile.Forms;
using PriveRa.Offline;
using PriveRa.Offline.Models;

namespace RenriTec.Pages.Online.Activities
{
    public partial class Weekly : ContentPage
    {
        private int countMessageHandled;
        /// <summary>
        /// True while SearchBar_OnTextChanged runs; the refresh command checks it to skip fetching.
        /// </summary>
        private bool IsSearching;

        public Weekly()
        {
            countMessageHandled = 0;
            this.InitializeComponent();

            this.BindingContext = new List<XActivityType>();
            this.lblResultsCount.IsVisible = true;
        }

        /// <summary>
        /// Each appearance reloads the cached activities from the web service, filtered by the
        /// current search text.
        /// </summary>
        protected async override void OnAppearing()
        {
            UserDialogs.Instance.HideLoading();
            UserDialogs.Instance.ShowLoading("loading...");

            // On success GetData has already set the list and the label, and this sets the list
            // again. On failure the empty list shows the "No weekly activities." footer.
            List<XActivityType> activities = await GetData(search: searchBar.Text);

            this.SetListViewSource(activities);
            UserDialogs.Instance.HideLoading();

            // A new command is created on each appearance, replacing the previous one. It passes
            // no search text to GetData.
            listView.RefreshCommand = new Command(async () => {
                listView.IsRefreshing = true;
                if (!IsSearching)
                {
                    this.SetListViewSource(await GetData());
                }
                listView.IsRefreshing = false;
            });
        }

        protected override void OnDisappearing()
        {
        }

        async void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            UserDialogs.Instance.ShowLoading("loading...");
            XActivityType eSelectedActivityType = (XActivityType)e.SelectedItem;

            await this.Navigation.PushAsync(new Edit(eSelectedActivityType.ActivityKey, eSelectedActivityType.Title));
        }

        private async void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            this.IsSearching = true;

            try
            {
                listView.BeginRefresh();
                // Reads the cache synchronously, so typing never triggers a web call.
                List<XActivityType> searchResults = App.Database.ActivityType_Search(search: e.NewTextValue);

                SetListViewSource(searchResults);
                // Needed here because SetListViewSource does not update the count label.
                this.UpdateItemsCountLabels(searchResults);

                listView.EndRefresh();
            }
            finally
            {
                // In finally so an exception in the search does not block later refreshes.
                this.IsSearching = false;
            }
        }

        public async void OnEdit(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading("loading...");
            Button button = (Button)sender;
            button.IsEnabled = false;

            // Here the command parameter is the activity object itself, whereas OnComplete expects
            // its key as integer text.
            XActivityType eSelectedActivityType = (XActivityType)button.CommandParameter;

            await this.Navigation.PushAsync(new Edit(eSelectedActivityType.ActivityKey, eSelectedActivityType.Title));
            button.IsEnabled = true;
        }

        public async void OnComplete(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            button.IsEnabled = false;

            var activityKey = int.Parse(((Button)sender).CommandParameter.ToString());
            // The activity comes from the local cache, so it reflects the last successful fetch.
            XActivityType eSelectedActivityType = App.Database.ActivityType_Get(activityKey);

            await this.Navigation.PushAsync(new Complete(eSelectedActivityType));
            button.IsEnabled = true;
        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            Plugin.Iconize.IconButton btnComplete = (Plugin.Iconize.IconButton)sender;
            btnComplete.IsEnabled = false;

            // The parameter is HTML-decoded before display, so "&amp;" shows as "&".
            await this.DisplayAlert("Info", WebUtility.HtmlDecode(btnComplete.CommandParameter.ToString()), "OK");
            btnComplete.IsEnabled = true;
        }

        /// <summary>
        /// With cachedItemsOnly set, only the local database is read. Otherwise the cache is
        /// replaced only when the call succeeds, so a failed call returns an empty list and leaves
        /// the cache for searching.
        /// </summary>
        public async Task<List<XActivityType>> GetData(String search = null, bool cachedItemsOnly = false)
        {
            if (cachedItemsOnly)
            {
                return App.Database.ActivityType_Search(search);
            }

            List<XActivityType> activities = new List<XActivityType>();
            WebApiResponse response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri("activities/weekly"), HttpMethod.Post, this);

            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                activities = JsonConvert.DeserializeObject<List<XActivityType>>(value: response.ResponseContent);
                // The old cache is deleted before the new list is saved, so it is replaced rather
                // than merged.
                App.Database.ActivityType_DeleteAll();
                App.Database.ActivityType_SaveAll(activities);

                // The returned list is re-read from the database with the search filter, not the
                // raw server list, so only the cached rows the search matches are shown and
                // returned.
                activities = App.Database.ActivityType_Search(search);
                SetListViewSource(activities);
                this.UpdateItemsCountLabels(activities);

                // The loading indicator is hidden only after a successful fetch.
                this.indicatorLogin.IsVisible = false;
                this.indicatorLogin.IsRunning = false;
            }

            // The list stays empty for any status other than Ok.
            return activities;
        }

        protected void SetListViewSource(List<XActivityType> activities)
        {
            listView.ItemsSource = activities;

            if (activities != null && activities.Count > 0)
            {
                listView.Footer = string.Empty;
            }
            else
            {
                listView.Footer = "No weekly activities.";
            }
        }

        protected void UpdateItemsCountLabels(List<XActivityType> activities)
        {
            // The label shows the count in brackets, for example "(3)" for three activities.
            this.lblResultsCount.Text = string.Format("({0})", activities.Count);
        }
    }
}
