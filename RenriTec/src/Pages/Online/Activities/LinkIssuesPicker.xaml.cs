/*
 * Lists issues that can be linked to one activity, identified by ItemKey, and lets the user link
 * or unlink each one through the web API. OnAppearing loads the list through GetData and installs
 * the pull-to-refresh command, and the search bar reloads it with its text. GetData stores the
 * result in ItemsList, marks each issue as linked or not, and updates the count label, while
 * SetListViewSource binds a list and picks the footer. The add and delete handlers swap the two
 * buttons in the row after a successful call, without reloading the list.
 */
using RenriTec.Pages.Online.Issues;
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using ZENRIREN.XRest.Models;

namespace RenriTec.Pages.Online.Activities
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LinkIssuesPicker : ContentPage
    {
        /// <summary>
        /// Set while a search is running, so the pull-to-refresh command skips its own reload and
        /// does not overwrite the search results.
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

        public LinkIssuesPicker(int itemKey, string itemTitle)
        {
            ItemKey = itemKey;
            _activityTypeTitle = itemTitle;
            InitializeComponent();
            
            // ItemsList is still null here, so the list starts empty with the no-issues footer
            // until OnAppearing loads data.
            SetListViewSource(ItemsList);

            lblTitle.Text = $"link existing to \"{itemTitle}\" activity";
        }

        protected override async void OnAppearing()
        {
            var items = await GetData();
            SetListViewSource(items);

            // The command is created again on each appearance and reloads with the current search
            // text, so a refresh keeps the filter.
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

            // The activity key is sent as lkey and the search text is URL-encoded, so a null
            // search gives an empty value. A failed call leaves ItemsList as it was, possibly
            // null, and the busy indicator stays visible.
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"issues/all?lkey={ItemKey}&search={WebUtility.UrlEncode(search)}"), HttpMethod.Get, this);
            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                var result = JsonConvert.DeserializeObject<PriveRa.Online.XvmIssuesList>(response.ResponseContent);
                ItemsList = result.Issues;

                // An issue counts as linked when ActivitiesLinked contains this ItemKey, and a
                // null ActivitiesLinked means not linked. For example, ActivitiesLinked [3, 7]
                // with ItemKey 7 gives true.
                foreach (var item in ItemsList)
                    item.IsLinkedToActivities = item.ActivitiesLinked != null ? item.ActivitiesLinked.Any(s => s == ItemKey) : false;

                UpdateItemsCountLabels(ItemsList);

                indicatorLogin.IsVisible = false;
                indicatorLogin.IsRunning = false;
            }

            return ItemsList;
        }

        protected void SetListViewSource(List<XIssue> items)
        {
            listView.ItemsSource = items;
            // A null or empty list shows the footer message, and a non-empty list clears it.
            if (items != null && items.Count > 0)
            {
                listView.Footer = string.Empty;
                listView.FooterTemplate = null;
            }
            else
            {
                listView.Footer = "No existing issues to link.";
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
            // whole number.
            int key = Int32.Parse(btnDeleteAssignment.CommandParameter.ToString());
            // The unlink call carries fordelete=true. On success the row's add button is found by
            // name in the same parent and shown in place of this one.
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"activities/issues/{ItemKey}?issueKey={key}&fordelete=true"), HttpMethod.Delete, this);
            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                btnDeleteAssignment.Parent.FindByName<Button>("btnAddLink").IsVisible = true;
                btnDeleteAssignment.IsVisible = false;
            }
            ((Button)sender).IsEnabled = true;
        }

        public async void OnAddLinkClicked(object sender, EventArgs e)
        {
            var btnAddLink = (Button)sender;
            ((Button)sender).IsEnabled = false;
            int key = Int32.Parse(btnAddLink.CommandParameter.ToString());
            // On success the row's delete button, found by name in the same parent, replaces this
            // one; on failure the row stays as it was.
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"activities/issues/{ItemKey}?issueKey={key}"), HttpMethod.Post, this);
            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                btnAddLink.Parent.FindByName<Button>("btnDeleteAssignment").IsVisible = true;
                btnAddLink.IsVisible = false;
            }
            ((Button)sender).IsEnabled = true;
        }

        private async void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            IsSearching = true;

            try
            {
                // BeginRefresh runs the refresh command when one is set, and that command skips
                // its reload because IsSearching is already true.
                listView.BeginRefresh();

                // Show activity indicator UI
                indicatorLogin.IsRunning = true;

                var queryResult = await GetData(e.NewTextValue);                
                // A search that ends after a newer one has started keeps the newer one's list and
                // count.
                if (e.NewTextValue != searchBar.Text)
                {
                    queryResult = (List<XIssue>)listView.ItemsSource;
                }
                SetListViewSource(queryResult);
                UpdateItemsCountLabels(queryResult);

                indicatorLogin.IsRunning = false;

                listView.EndRefresh();
            }
            finally
            {
                // The finally block clears IsSearching even if GetData throws, so later
                // pull-to-refresh reloads work again.
                IsSearching = false;
            }
        }

        protected void UpdateItemsCountLabels(List<XIssue> items)
        {
            // Shows the count in parentheses, for example (12); a null list shows (0).
            lblResultsCount.Text = $"({(items != null ? items.Count : 0)})";
        }
    }
}
