/*
 * Lists activities so the user can link them to, or unlink them from, the issue whose key is
 * ItemKey. GetData posts the search text to the server and replaces ItemsList. It then flags each
 * activity already linked to this issue and updates the count label. SetListViewSource shows the
 * list, or a footer when there is nothing to show. The pull-to-refresh command and the search bar
 * both reload through GetData, and IsSearching keeps a refresh from reloading while a search runs.
 * The add and delete buttons in each row call the link endpoints, then swap which of the two
 * buttons is visible.
 */
namespace RenriTec.Pages.Online.Issues
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using Acr.UserDialogs;
    using Newtonsoft.Json;
    using Plugin.Iconize;
    using PriveRa;
    using PriveRa.Online.Models;
    using Xamarin.Forms;
    using Xamarin.Forms.Internals;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// LinkActivitiesPicker page.
    /// </summary>
    public partial class LinkActivitiesPicker : ContentPage
    {
        /// <summary>
        /// Set only inside SearchBar_OnTextChanged; while true, the refresh command skips its
        /// reload.
        /// </summary>
        private bool IsSearching;
        private bool _isRefreshing;
        private List<XActivityType> _itemsList;
        /// <summary>
        /// The issue key, sent in every request this page makes.
        /// </summary>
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
        /// Initializes a new instance of the <see cref="LinkActivitiesPicker"/> class.
        /// </summary>
        /// <param name="itemKey">Item key.</param>
        /// <param name="itemTitle">Item title.</param>
        public LinkActivitiesPicker(int itemKey, string itemTitle)
        {
            this.ItemKey = itemKey;
            this._itemTitle = itemTitle;

            this.InitializeComponent();
            // ItemsList is still null here, so the page starts with the empty footer until
            // OnAppearing loads data.
            this.SetListViewSource(this.ItemsList);
            this.lblTitle.Text = $"link existing to \"{itemTitle}\" issue"; 
        }

        /// <summary>
        /// Called when OnAppearing.
        /// </summary>
        protected override async void OnAppearing()
        {
            // Each appearance reloads without a filter and replaces the refresh command with a new
            // one.
            this.SetListViewSource(await this.GetData());

            this.listView.RefreshCommand = new Command(async () =>
            {
                this.listView.IsRefreshing = true;

                // A pull-to-refresh reloads with no search filter, whatever text is in the search
                // bar.
                if (!this.IsSearching)
                {
                    this.SetListViewSource(await this.GetData());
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
            // A null search becomes an empty search value in the query string; the text is
            // URL-encoded.
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"activities/all?lkey={this.ItemKey}&search={WebUtility.UrlEncode(search)}"), System.Net.Http.HttpMethod.Post, this);

            // On any other status, ItemsList keeps its previous value, which is null before the
            // first success, and the loading indicator stays visible.
            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                this.ItemsList = JsonConvert.DeserializeObject<List<XActivityType>>(response.ResponseContent);
                foreach (var at in this.ItemsList)
                {
                    // Example: IssuesLinked [3, 7] with ItemKey 7 gives true; a null IssuesLinked
                    // gives false.
                    at.IsLinkedToIssue = at.IssuesLinked == null ? false : at.IssuesLinked.Any(s => s == this.ItemKey);
                }

                this.UpdateItemsCountLabels(this.ItemsList);
                this.indicatorLogin.IsVisible = false;
                this.indicatorLogin.IsRunning = false;
            }

            // Returns the field, so a failed call returns the last list that loaded successfully.
            return this.ItemsList;
        }

        /// <summary>
        /// Set list view source.
        /// </summary>
        /// <param name="items">Items to show.</param>
        protected void SetListViewSource(List<XActivityType> items)
        {
            this.listView.ItemsSource = items;

            // A null list and an empty list both show the "nothing to link" footer.
            if (items != null && items.Count > 0)
            {
                this.listView.Footer = string.Empty;
                this.listView.FooterTemplate = null;
            }
            else
            {
                this.listView.Footer = "No existing activities to link.";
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
            // CommandParameter holds HTML-encoded text, which is decoded before it is shown.
            await this.DisplayAlert("Info", WebUtility.HtmlDecode(button.CommandParameter.ToString()), "OK");
            ((IconButton)sender).IsEnabled = true;
        }

        public async void OnDeleteClicked(object sender, EventArgs e)
        {
            var btnDeleteAssignment = (Button)sender;
            btnDeleteAssignment.IsEnabled = false;
            // CommandParameter must be an integer activity key; int.Parse throws on anything else.
            var actkey = int.Parse(btnDeleteAssignment.CommandParameter.ToString());
            // DELETE with fordelete=true removes this activity's link to the issue.
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"issues/activities/{this.ItemKey}?activityKey={actkey}&fordelete=true"), System.Net.Http.HttpMethod.Delete, this);

            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                // On success, the row's add button is found by name through the shared parent and
                // shown in place of this one. On failure the row is left as it was.
                btnDeleteAssignment.Parent.FindByName<Button>("btnAddLink").IsVisible = true;
                btnDeleteAssignment.IsVisible = false;
            }

            // The button is enabled again whatever the response status.
            btnDeleteAssignment.IsEnabled = true;
        }

        public async void OnAddActivityLinkClicked(object sender, EventArgs e)
        {
            var btnAddLink = (Button)sender;
            btnAddLink.IsEnabled = false;
            var actkey = int.Parse(btnAddLink.CommandParameter.ToString());
            // POST to the same endpoint without fordelete creates the link.
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"issues/activities/{this.ItemKey}?activityKey={actkey}"), System.Net.Http.HttpMethod.Post, this);

            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                // Mirrors OnDeleteClicked: the row's delete button replaces the add button once
                // the link exists.
                btnAddLink.Parent.FindByName<Button>("btnDeleteAssignment").IsVisible = true;
                btnAddLink.IsVisible = false;
            }

            btnAddLink.IsEnabled = true;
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
                // IsSearching is already true, so the refresh command does not start its own
                // reload during this search.
                this.listView.BeginRefresh();
                var items = await this.GetData(e.NewTextValue);
                // A search that ends after a newer one has started keeps the newer one's list and
                // count.
                if (e.NewTextValue != this.searchBar.Text)
                {
                    // GetData has already stored the stale result in ItemsList; only the view
                    // keeps the newer list. The cast assumes ItemsSource holds a
                    // List<XActivityType>.
                    items = (List<XActivityType>)this.listView.ItemsSource;
                }
                this.SetListViewSource(items);
                this.UpdateItemsCountLabels(items);
                this.listView.EndRefresh();
            }
            finally
            {
                // The flag is cleared even when GetData throws.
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
