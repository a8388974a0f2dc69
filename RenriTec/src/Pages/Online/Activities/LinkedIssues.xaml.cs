/*
 * Shows the issues already linked to one activity and lets the user unlink them. OnAppearing loads
 * the list through GetData and installs the pull-to-refresh command, the search bar reloads with
 * its text, and SetListViewSource binds a list and picks the footer. Utils sets up the toolbar
 * with this activity's key and title. After a successful unlink the page refreshes the whole list
 * instead of editing the row.
 */
using RenriTec.Pages.Online.Issues;
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using ZENRIREN.XRest.Models;

namespace RenriTec.Pages.Online.Activities
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LinkedIssues : ContentPage
    {
        /// <summary>
        /// Set while a search is running, so the refresh command skips reloading and does not
        /// replace the search results.
        /// </summary>
        private bool IsSearching = false;
        bool _isRefreshing;       
        private List<XIssue> _itemsList;        
        private int _itemKey;
        string _activityTypeTitle;

        public bool IsRefreshing
        {
            get
            {
                return _isRefreshing;
            }

            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }

        public List<XIssue> ItemsList
        {
            get
            {
                return _itemsList;
            }

            set
            {
                _itemsList = value;
                OnPropertyChanged("ItemsList");
            }
        }

        public int ItemKey
        {
            get
            {
                return _itemKey;
            }
            set
            {
                _itemKey = value;
            }
        }

        public LinkedIssues(int itemKey, string itemTitle)
        {
            ItemKey = itemKey;
            _activityTypeTitle = itemTitle;
            InitializeComponent();
            
            // ItemsList is null at this point, so the list starts with the no-linked-issues
            // footer.
            SetListViewSource(ItemsList);

            Utils.SetToolBarOnlineActivityToIssueLink(this, itemKey, itemTitle);

            lblTitle.Text = $"Linked issues to \"{itemTitle}\" activity";
        }

        protected override async void OnAppearing()
        {
            var items = await GetData();
            SetListViewSource(items);

            // Recreated each time the page appears; it reloads with the current search text.
            listView.RefreshCommand = new Command(async () =>
            {
                listView.IsRefreshing = true;

                if (!IsSearching)
                {
                    var refreshedItems = await GetData(searchBar.Text);
                    SetListViewSource(refreshedItems);
                }

                listView.IsRefreshing = false;
            });
        }


        public async Task<List<XIssue>> GetData(string search = null)
        {            
            List<XIssue> elements = new List<XIssue>();

            // The search text is URL-encoded into the query string, and a null search gives an
            // empty value. On a failed call ItemsList keeps its previous value, which may still be
            // null.
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"activities/issues/{ItemKey}?search={WebUtility.UrlEncode(search)}"), HttpMethod.Get, this);
            if (response.Status == WebApiResponse.Statuses.Ok)
            {                
                // The response body is a plain JSON array of issues, unlike the wrapped list that
                // the picker page reads.
                ItemsList = JsonConvert.DeserializeObject<List<XIssue>>(response.ResponseContent);
                UpdateItemsCountLabels(ItemsList);

                // The indicator is hidden only on success; after a failure it stays visible.
                indicatorLogin.IsVisible = false;
                indicatorLogin.IsRunning = false;
            }

            return ItemsList;
        }

        protected void SetListViewSource(List<XIssue> items)
        {
            listView.ItemsSource = items;
            // A null list and an empty list both show the footer text.
            if (items != null && items.Count > 0)
            {
                listView.Footer = string.Empty;
                listView.FooterTemplate = null;
            }
            else
            {
                listView.Footer = "No linked issues.";
                listView.FooterTemplate = null;
            }
        }

        public async void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            ((Plugin.Iconize.IconButton)sender).IsEnabled = false;
            var button = (Plugin.Iconize.IconButton)sender;
            await DisplayAlert("Info", WebUtility.HtmlDecode(button.CommandParameter.ToString()), "OK");
            ((Plugin.Iconize.IconButton)sender).IsEnabled = true;
        }

        public async void OnDeleteClicked(object sender, EventArgs e)
        {
            var btnDeleteAssignment = (Button)sender;
            ((Button)sender).IsEnabled = false;
            // CommandParameter holds the issue key as text, and Int32.Parse throws if it is not a
            // number.
            int key = Int32.Parse(btnDeleteAssignment.CommandParameter.ToString());
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"activities/issues/{ItemKey}?issueKey={key}&fordelete=true"), HttpMethod.Delete, this);
            // On success BeginRefresh runs the refresh command, which reloads the list with the
            // current search text.
            if (response.Status == WebApiResponse.Statuses.Ok)
                listView.BeginRefresh();
            ((Button)sender).IsEnabled = true;
        }

        private async void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting this before BeginRefresh makes the refresh command it triggers skip its
            // reload, so only this search fetches data.
            IsSearching = true;

            try
            {
                listView.BeginRefresh();
                var queryResult = await GetData(e.NewTextValue);
                // A search that ends after a newer one has started keeps the newer one's list and
                // count.
                if (e.NewTextValue != searchBar.Text)
                {
                    queryResult = (List<XIssue>)listView.ItemsSource;
                }
                SetListViewSource(queryResult);
                UpdateItemsCountLabels(queryResult);
                // EndRefresh is skipped if GetData throws, but the finally block still clears
                // IsSearching.
                listView.EndRefresh();
            }
            finally
            {
                IsSearching = false;
            }
        }

        protected void UpdateItemsCountLabels(List<XIssue> items)
        {
            // Shows the count in parentheses; a null list shows (0).
            lblResultsCount.Text = $"({(items != null ? items.Count : 0)})";
        }
    }
}
