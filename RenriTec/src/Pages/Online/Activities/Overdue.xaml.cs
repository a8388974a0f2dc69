/*
 * Lists overdue activities fetched from the web API and keeps a copy in the local database, which
 * backs searching and the Complete action. Each appearance shows a loading dialog, fetches with
 * the search bar's text and binds the result, while pull-to-refresh fetches again with a null
 * search. Typing in the search bar queries only the local copy, so no network call is made.
 * Selecting a row or tapping edit opens the Edit page, and complete reads the activity back from
 * the database by key.
 */
using Plugin.Iconize;
using PriveRa.Online.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;

namespace RenriTec.Pages.Online.Activities
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Overdue : ContentPage
    {
        private int countAppearanceLoaded;
        /// <summary>
        /// Set during a search so that the refresh command BeginRefresh may trigger does not reload
        /// and replace the search results.
        /// </summary>
        private bool IsSearching = false;

        public Overdue()
        {
            countAppearanceLoaded = 0;
            InitializeComponent();
            BindingContext = new List<XActivityType>();

            lblResultsCount.IsVisible = true;

            listView.RefreshCommand = new Command(async () =>
            {                 
                listView.IsRefreshing = true;

                if (!IsSearching)
                {
                    // Pull-to-refresh passes a null search instead of the search bar's text.
                    var items = await GetData(null, false);
                    SetListViewSource(items);
                }

                listView.IsRefreshing = false;
            });
        }
        protected override async void OnAppearing()
        {           
            countAppearanceLoaded++;
            // A loading dialog left open by OnSelect, OnEdit or OnComplete before they navigate
            // away is hidden before a new one is shown.
            Acr.UserDialogs.UserDialogs.Instance.HideLoading();
            Acr.UserDialogs.UserDialogs.Instance.ShowLoading("loading...");

            var items = await GetData(searchBar.Text, false);
            SetListViewSource(items);

            Acr.UserDialogs.UserDialogs.Instance.HideLoading();
        }
        protected override void OnDisappearing()
        {
           
        }

        private async void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            // Returns early on a null selection, which happens when the selection is cleared.
            if (e.SelectedItem == null) return;
            Acr.UserDialogs.UserDialogs.Instance.ShowLoading("loading...");
            var activity = (XActivityType)e.SelectedItem;
            // The loading dialog shown above is hidden by OnAppearing when this page shows again,
            // if nothing hides it sooner.
            await Navigation.PushAsync(new Pages.Online.Activities.Edit(activity.ActivityKey, activity.Title, null, null));
        }
        
        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            IsSearching = true;

            try
            {
                listView.BeginRefresh();
                // Searches run synchronously against the local database filled by the last
                // successful GetData, not against the web API.
                var queryResult = App.Database.ActivityType_Search(e.NewTextValue);
                SetListViewSource(queryResult);
                UpdateItemsCountLabels(queryResult);
                listView.EndRefresh();
            }
            finally
            {
                IsSearching = false;
            }
        }

        public async void OnEdit(object sender, EventArgs e)
        {
            Acr.UserDialogs.UserDialogs.Instance.ShowLoading("loading...");
            ((Button)sender).IsEnabled = false;
            var activity = (XActivityType)((Button)sender).CommandParameter;

            await Navigation.PushAsync(new Pages.Online.Activities.Edit(activity.ActivityKey, activity.Title, null, null));
            ((Button)sender).IsEnabled = true;
        }

        public async void OnComplete(object sender, EventArgs e)
        {
            Acr.UserDialogs.UserDialogs.Instance.ShowLoading("loading...");
            ((Button)sender).IsEnabled = false;
            // CommandParameter holds the activity key as text, and Int32.Parse throws if it is not
            // a number. The activity is then read from the local cache.
            int id = Int32.Parse(((Button)sender).CommandParameter.ToString());
            var activity = App.Database.ActivityType_Get(id);

            await Navigation.PushAsync(new Pages.Online.Activities.Complete(activity));
            ((Button)sender).IsEnabled = true;
        }
        public async void OnInfoClicked(object sender, EventArgs e)
        {
            ((IconButton)sender).IsEnabled = false;
            var button = (IconButton)sender;
            await DisplayAlert("Info", WebUtility.HtmlDecode(button.CommandParameter.ToString()), "OK");
            ((IconButton)sender).IsEnabled = true;
        }

        public async Task<List<XActivityType>> GetData(string search = null, bool cachedItemsOnly = false)
        {
            // With cachedItemsOnly the web API is skipped and only the local copy is searched.
            if (cachedItemsOnly)
            {
                List<XActivityType> elements2 = new List<XActivityType>();
                return App.Database.ActivityType_Search(search);
            }

            // The cache is replaced only when the call succeeds. If it fails, the method returns an
            // empty list and a later search still finds the cached activities.
            List<XActivityType> elements = new List<XActivityType>();
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri("activities/overdue"), HttpMethod.Post, this);                       
                if (response.Status == WebApiResponse.Statuses.Ok)
                {
                    elements = JsonConvert.DeserializeObject<List<XActivityType>>(response.ResponseContent);
                    var elements2 = JsonConvert.DeserializeObject<List<XActivityType>>(response.ResponseContent);
                    
                    // Deleting everything before saving makes the local copy match the latest
                    // server list exactly.
                    App.Database.ActivityType_DeleteAll();
                    App.Database.ActivityType_SaveAll(elements);
                    // The fresh rows are read back through the database search, so the returned
                    // list applies the search text.
                    elements = App.Database.ActivityType_Search(search);
                    SetListViewSource(elements);
                    UpdateItemsCountLabels(elements);

                    indicatorLogin.IsVisible = false;
                    indicatorLogin.IsRunning = false;
                }

            return elements;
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
                listView.Footer = "No upcoming activities.";
            }
        }

        protected void UpdateItemsCountLabels(List<XActivityType> activities)
        {
            // Expects a non-null list and shows its count in parentheses, for example (5) for five
            // activities.
            lblResultsCount.Text = $"({activities.Count})";
        }
    }
}
