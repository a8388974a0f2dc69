/*
 * Shows the issue list for the current user. Each appearance and pull-to-refresh fetches issues
 * from the web API, replaces the local issue cache with them, and binds the cached rows to the
 * list view, newest due date first. Typing in the search bar filters the local cache only and
 * makes no network call. Row buttons open Edit or Close pages for an issue, or show its decoded
 * description in an alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RenriTec.Pages;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Acr.UserDialogs;
using PriveRa.Online;
using ZENRIREN.XRest.Models;
using Button = Xamarin.Forms.Button;
using Newtonsoft.Json;
using WebUtility = System.Net.WebUtility;

// ReSharper disable once CheckNamespace
namespace RenriTec.Pages.Online.Issues
{
    public partial class All
    {
        private XvmIssuesList _model;
        /// <summary>
        /// Reading returns a new empty XvmIssuesList whenever nothing has been stored, so callers
        /// never get null. That instance is not kept, so any changes made to it are lost.
        /// </summary>
        protected XvmIssuesList Model
        {
            get { return _model ?? new XvmIssuesList(); }
            set { _model = value; }
        }

        private int countAppearanceLoaded;
        /// <summary>
        /// Set while a search runs. BeginRefresh triggers the refresh command, and the command
        /// checks this flag so it skips the network reload and does not overwrite the filtered
        /// results.
        /// </summary>
        private bool IsSearching;

        #region Constructor

        public All()
        {
            countAppearanceLoaded = 0;
            InitializeComponent();
            var empty_issues = new List<XIssue>();
            this.BindingContext = empty_issues;
            lblResultsCount.IsVisible = true;

            listView.RefreshCommand = new Command(async () =>
            {
                listView.IsRefreshing = true;

                if (!IsSearching)
                {
                    var items = await GetData();
                    SetListViewSource(items);
                }

                listView.IsRefreshing = false;
            });
        }

        protected override async void OnAppearing()
        {
            // Hides any loading dialog left open by OnSelect, OnEdit or OnCloseIssue before
            // showing a fresh one for this load.
            UserDialogs.Instance.HideLoading();
            UserDialogs.Instance.ShowLoading("loading...");

            var items = await GetData();
            SetListViewSource(items);

            UserDialogs.Instance.HideLoading();
        }

        protected override void OnDisappearing()
        {
        }
        #endregion

        #region Events

        private void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            // Nothing in this method hides the dialog. It stays open until OnAppearing runs again
            // when the user returns to this page.
            UserDialogs.Instance.ShowLoading("loading...");

            var item = (XIssue)e.SelectedItem;

            Navigation.PushAsync(new Edit(item.IssueKey, item.Title));
        }

        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            IsSearching = true;

            try
            {
                //Show Loader
                listView.BeginRefresh();

                // Searches the local cache, so the results reflect the last successful GetData,
                // not the server.
                var response = App.Database.Issues_Search(e.NewTextValue).OrderByDescending(s => s.DateDue).ToList();

                //Display new list
                SetListViewSource(response);
                UpdateItemsCountLabels(response);

                //Hide Loader
                listView.EndRefresh();
            }
            finally
            {
                IsSearching = false;
            }
        }

        public async void OnEdit(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading("loading...");

            var btn = (Button)sender;
            // The button stays disabled while the push is awaited, so a second tap cannot open
            // another page. OnCloseIssue and OnInfoClicked do the same.
            btn.IsEnabled = false;
            var item = (XIssue)btn.CommandParameter;

            await Navigation.PushAsync(new Edit(item.IssueKey, item.Title));

            btn.IsEnabled = true;
        }

        public async void OnCloseIssue(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading("loading...");

            var btn = (Button)sender;
            btn.IsEnabled = false;
            var item = (XIssue)btn.CommandParameter;

            await Navigation.PushAsync(new Close(item, Model));

            btn.IsEnabled = true;

        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            var btnComplete = (Plugin.Iconize.IconButton)sender;
            btnComplete.IsEnabled = false;

            // The parameter holds HTML-encoded text. Decoding turns entities such as &amp; back
            // into plain characters before they are shown.
            await DisplayAlert("Info", WebUtility.HtmlDecode(btnComplete.CommandParameter.ToString()), "OK");

            btnComplete.IsEnabled = true;

        }

        #endregion

        #region Others


        public async Task<List<XIssue>> GetData(string search = null, bool cachedItemsOnly = false)
        {
            // Cache-only path: it sends no request, leaves the cache as it is and binds nothing to
            // the list. The caller gets the filtered cache rows.
            if (cachedItemsOnly)
            {
                return App.Database.Issues_Search(search).OrderByDescending(s => s.DateDue).ToList();
            }


            // The cache is replaced only after a successful call, so a failed request leaves
            // searches with the cached issues.

            

            //Retrieve Issues data from the webservice
            var issuesListUri = "issues/all";

            // Users limited to issues get their list from a different endpoint.
            if (App.CurrentSettings.CurrentUserAdminLevel == (int)XRest.Settings.AdminLevel.IssuesOnly)
            {
                issuesListUri = "issues/AllIssueLog";
            }




            var uri = App.WebApi.GenerateUri(issuesListUri);

            var response = await App.WebApi.MakeApiCall(uri, System.Net.Http.HttpMethod.Get, this);

            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                //Save to the variable.
                Model = JsonConvert.DeserializeObject<XvmIssuesList>(response.ResponseContent);

                App.Database.Issues_DeleteAll();
                App.Database.Issues_SaveAll(Model.Issues);

                // Re-reads the cache with the search term, so the list is filtered and sorted the
                // same way as a local search. Model.Issues then holds only the filtered rows.
                Model.Issues = App.Database.Issues_Search(search).OrderByDescending(s => s.DateDue).ToList();

                //Display new list
                SetListViewSource(Model.Issues);
                UpdateItemsCountLabels(Model.Issues);

                // The loading indicator is hidden only after a successful call; on failure it is
                // left running.
                indicatorLogin.IsVisible = false;
                indicatorLogin.IsRunning = false;
            }

            // After a failed call this is what the previous successful call stored, or the issues
            // of a fresh empty model.
            return Model.Issues;
        }

        protected void SetListViewSource(List<XIssue> items)
        {
            listView.ItemsSource = items;

            // A null list and an empty list both show the "No issues." footer.
            if (items != null && items.Count > 0)
                listView.Footer = string.Empty;
            else
                listView.Footer = "No issues.";
        }

        protected void UpdateItemsCountLabels(List<XIssue> items)
        {
            // For example, three issues give "(3)".
            lblResultsCount.Text = $"({items.Count})";
        }
        #endregion
    }
}
