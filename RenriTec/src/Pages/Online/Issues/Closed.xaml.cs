/*
 * Lists closed issues. Each appearance and each pull-to-refresh fetches them from the web API,
 * replaces the local issue table with the result and shows the stored issues newest-amended first.
 * Typing in the search bar filters only the local table, and IsSearching makes a refresh command
 * run during a search skip the server fetch. Selecting a row or pressing its edit button opens
 * Edit for that issue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.Iconize;
using PriveRa.Online;
using ZENRIREN.XRest.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;
using ToolbarItem = Xamarin.Forms.ToolbarItem;

namespace RenriTec.Pages.Online.Issues
{
    public partial class Closed : ContentPage
    {
        private XvmIssuesList _model;
        /// <summary>
        /// When nothing has loaded, the getter hands out a fresh empty list model without storing
        /// it, so Model.Issues can be read before any successful fetch.
        /// </summary>
        protected XvmIssuesList Model { get { return _model ?? new XvmIssuesList(); } set { _model = value; } }
            
        private bool IsSearching = false;

        public Closed()
        {
            InitializeComponent();

            BindingContext = new List<XIssue>();
            lblResultsCount.IsVisible = true;

            listView.RefreshCommand = new Command(async () => {
                listView.IsRefreshing = true;
                // A refresh while a search is running leaves the search results in place instead
                // of refetching.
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
            UserDialogs.Instance.HideLoading();
            // The page fetches from the server every time it appears, including when it returns
            // from Edit.
            UserDialogs.Instance.ShowLoading("loading...");

            var items = await GetData();
            SetListViewSource(items);

            UserDialogs.Instance.HideLoading();
        }

        protected override void OnDisappearing()
        {
        }

        private void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, and that change is ignored.
            if (e.SelectedItem == null) return;
            UserDialogs.Instance.ShowLoading("loading...");
            var item = (XIssue)e.SelectedItem;
            Navigation.PushAsync(new Edit(item.IssueKey, item.Title));
        }

        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            IsSearching = true;
            try
            {
                listView.BeginRefresh();

                // Searches only the local table, newest DateAmended first, without calling the
                // server.
                var items = App.Database.Issues_Search(e.NewTextValue).OrderByDescending(s => s.DateAmended).ToList();
                SetListViewSource(items);
                UpdateItemsCountLabels(items);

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
            var btnEdit = (Button)sender;
            btnEdit.IsEnabled = false;
            var item = (XIssue)btnEdit.CommandParameter;
            await Navigation.PushAsync(new Edit(item.IssueKey, item.Title));
            btnEdit.IsEnabled = true;
        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            var btnComplete = (IconButton)sender;
            btnComplete.IsEnabled = false;

            // ReSharper disable once AsyncConverter.AsyncWait
            await DisplayAlert("Info", WebUtility.HtmlDecode(btnComplete.CommandParameter.ToString()), "OK");
            btnComplete.IsEnabled = true;
        }
        
        public async Task<List<XIssue>> GetData(string search=null, bool cachedItemsOnly=false )
        {
            // With cachedItemsOnly set, the local table is searched and the server is not called.
            if (cachedItemsOnly)
            {
                return App.Database.Issues_Search(search).OrderByDescending(s => s.DateAmended).ToList();
            }
            
            var apiName = "issues/closed";
            // Users whose admin level is IssuesOnly get the closed issue log endpoint instead of
            // issues/closed.
            if (App.CurrentSettings.CurrentUserAdminLevel == (int)XRest.Settings.AdminLevel.IssuesOnly)
            {
                apiName = "issues/ClosedIssueLog";
            }
            var uri = App.WebApi.GenerateUri(apiName);
            var apiResult = await App.WebApi.MakeApiCall(uri, HttpMethod.Get, this, null, false);
            if (apiResult.Status == WebApiResponse.Statuses.Ok)
            {
                Model = JsonConvert.DeserializeObject<XvmIssuesList>(apiResult.ResponseContent);

                // The local table is wiped and refilled with the server result, then read back
                // through the search filter, so the list returned always reflects the stored table
                // and the search term.
                App.Database.Issues_DeleteAll();
                App.Database.Issues_SaveAll(Model.Issues);

                Model.Issues = App.Database.Issues_Search(search).OrderByDescending(s => s.DateAmended).ToList();

                SetListViewSource(Model.Issues);
                UpdateItemsCountLabels(Model.Issues);

                indicatorLogin.IsVisible = false;
                indicatorLogin.IsRunning = false;
            }
            // After a failed call this returns the issues from the last successful load, or the
            // empty model's list if none has loaded yet.
            return Model.Issues;
        }

        protected void SetListViewSource(List<XIssue> items)
        {
            listView.ItemsSource = items;

            // A null or empty list shows the "No issues." footer.
            if (items != null && items.Count > 0)
            {
                listView.Footer = string.Empty;
            }
            else
            {
                listView.Footer = $"No issues.";
            }
        }

        protected void UpdateItemsCountLabels(List<XIssue> items)
        {
            lblResultsCount.Text = $"({items.Count})";
        }
    }
}
