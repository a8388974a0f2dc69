/*
 * Shows the activities already linked to the issue whose key is ItemKey and lets the user remove
 * each link. GetData fetches the linked list, filtered by the search text, and updates ItemsList
 * and the count label. SetListViewSource shows the list or an empty-state footer. Removing a link
 * calls the delete endpoint and, on success, starts a list refresh instead of editing the list
 * directly. The refresh command reloads using the current search bar text unless a search is
 * running, which IsSearching marks.
 */
namespace RenriTec.Pages.Online.Issues
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Acr.UserDialogs;
    using Newtonsoft.Json;
    using Plugin.Iconize;
    using PriveRa;
    using PriveRa.Online.Models;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// LinkedActivities page.
    /// </summary>
    public partial class LinkedActivities : ContentPage
    {
        /// <summary>
        /// True only while SearchBar_OnTextChanged runs; the refresh command then skips its reload.
        /// </summary>
        private bool IsSearching;
        private bool _isRefreshing;
        private List<XActivityType> _itemsList;
        private int _itemKey;
        private string _itemTitle;

        /// <summary>
        /// Gets or sets a value indicating whether IsRefreshing.
        /// </summary>
        public bool IsRefreshing
        {
            get
            {
                return this._isRefreshing;
            }

            set
            {
                this._isRefreshing = value;
                this.OnPropertyChanged("IsRefreshing");
            }
        }

        /// <summary>
        /// Gets or sets the Activity Items list.
        /// </summary>
        public List<XActivityType> ItemsList
        {
            get
            {
                return this._itemsList;
            }

            set
            {
                this._itemsList = value;
                this.OnPropertyChanged("ItemsList");
            }
        }

        /// <summary>
        /// Gets or sets the item key.
        /// </summary>
        public int ItemKey
        {
            get
            {
                return this._itemKey;
            }

            set
            {
                this._itemKey = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LinkedActivities"/> class.
        /// </summary>
        /// <param name="itemKey">Item key.</param>
        /// <param name="itemTitle">Item title.</param>
        public LinkedActivities(int itemKey, string itemTitle)
        {
            this.ItemKey = itemKey;
            this._itemTitle = itemTitle;
            
            this.InitializeComponent();
            // ItemsList is null at construction, so "No linked activities yet." shows until data
            // loads.
            this.SetListViewSource(this.ItemsList);
            // The toolbar receives the issue key and title.
            Utils.SetToolBarOnlineIssueToActivityLink(this, itemKey, itemTitle);
            this.lblTitle.Text = $"linked activities to \"{itemTitle}\" issue";
        }

        /// <summary>
        /// Called when OnAppearing.
        /// </summary>
        protected override async void OnAppearing()
        {
            // The first load of each appearance is unfiltered, and each appearance replaces the
            // refresh command.
            this.SetListViewSource(await this.GetData());

            this.listView.RefreshCommand = new Command(async () =>
            {
                this.listView.IsRefreshing = true;

                if (!this.IsSearching)
                {
                    // Keeps the current search filter. It assigns ItemsSource directly, so the
                    // footer stays as the last SetListViewSource call left it.
                    this.listView.ItemsSource = await this.GetData(this.searchBar.Text);
                }

                this.listView.IsRefreshing = false;
            });
        }

        /// <summary>
        /// Get data async.
        /// </summary>
        /// <param name="search">Search.</param>
        /// <returns>List.</returns>
        public async Task<List<XActivityType>> GetData(string search = null)
        {
            // A null search is URL-encoded to an empty value, which sends "search=" with nothing
            // after it.
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"issues/activities/{this.ItemKey}?search={WebUtility.UrlEncode(search)}"), HttpMethod.Get, this);

            // On any other status, ItemsList and the count are unchanged and the loading indicator
            // stays visible.
            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                this.ItemsList = JsonConvert.DeserializeObject<List<XActivityType>>(response.ResponseContent);
                this.UpdateItemsCountLabels(this.ItemsList);
                this.indicatorLogin.IsVisible = false;
                this.indicatorLogin.IsRunning = false;
            }

            // A failed call returns the previous list, or null before the first success.
            return this.ItemsList;
        }

        /// <summary>
        /// Set list view source.
        /// </summary>
        /// <param name="items">Items to show.</param>
        protected void SetListViewSource(List<XActivityType> items)
        {
            this.listView.ItemsSource = items;

            // A null list and an empty list both show the empty-state footer.
            if (items != null && items.Count > 0)
            {
                this.listView.Footer = string.Empty;
                this.listView.FooterTemplate = null;
            }
            else
            {
                this.listView.Footer = "No linked activities yet.";
                this.listView.FooterTemplate = null;
            }
        }

        public async void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            ((IconButton)sender).IsEnabled = false;
            var button = (IconButton)sender;
            // The HTML-encoded CommandParameter text is decoded before it is shown.
            await this.DisplayAlert("Info", WebUtility.HtmlDecode(button.CommandParameter.ToString()), "OK");
            ((IconButton)sender).IsEnabled = true;
        }

        public async void OnDeleteClicked(object sender, EventArgs e)
        {
            var btnDeleteAssignment = (Button)sender;
            btnDeleteAssignment.IsEnabled = false;
            // CommandParameter must parse as an integer activity key, or int.Parse throws.
            var actkey = int.Parse(btnDeleteAssignment.CommandParameter.ToString());
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"issues/activities/{this.ItemKey}?activityKey={actkey}&fordelete=true"), HttpMethod.Delete, this);

            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                // On success, the list refresh reloads the list rather than removing the row here.
                // On failure the list is left as it was.
                this.listView.BeginRefresh();
            }

            // Enabled again whatever the status.
            btnDeleteAssignment.IsEnabled = true;
        }

        /// <summary>
        /// Handles the OnTextChanged event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">TextChangedEventArgs.</param>
        private async void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            this.IsSearching = true;
            
            try
            {
                // IsSearching was set first, so the refresh command does not reload over this
                // search.
                this.listView.BeginRefresh();
                var items = await this.GetData(e.NewTextValue);
                // A search that ends after a newer one has started keeps the newer one's list and
                // count.
                if (e.NewTextValue != this.searchBar.Text)
                {
                    // GetData has already overwritten ItemsList with this stale result; only the
                    // view keeps the newer list.
                    items = (List<XActivityType>)this.listView.ItemsSource;
                }
                this.SetListViewSource(items);
                this.UpdateItemsCountLabels(items);
                this.listView.EndRefresh();
            }
            finally
            {
                // Cleared even when GetData throws.
                this.IsSearching = false;
            }
        }

        /// <summary>
        /// Update Items Count Labels.
        /// </summary>
        /// <param name="items">Items.</param>
        protected void UpdateItemsCountLabels(List<XActivityType> items)
        {
            // A null list shows "(0)".
            this.lblResultsCount.Text = $"({items?.Count ?? 0})";
        }
    }
}
