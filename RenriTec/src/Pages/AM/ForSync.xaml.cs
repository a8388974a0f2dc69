/*
 * Lists assets of the current property that the database search returns with forSynced set, and
 * lets the user filter them, refresh, read an item's info text or open an item in Edit. Every load
 * goes through GetData and then SetListViewSource, which sets the list, its footer and the count
 * label. IsSearching is shared between the text-changed handler and the pull-to-refresh command,
 * so a refresh does not reload while a search is running. The list is loaded only on first
 * appearance; returning from Edit keeps the current list.
 */
using Acr.UserDialogs;
using PriveRa.Offline;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;

using Xamarin.Essentials;
using Xamarin.Forms;
using Plugin.Iconize;

namespace RenriTec.Pages.AM
{
    public partial class ForSync : ContentPage
    {
        /// <summary>
        /// Set after the first load, so later OnAppearing calls keep the list as it is.
        /// </summary>
        public bool _isAppearanceLoaded = false;
        /// <summary>
        /// True while SearchBar_OnTextChanged is loading results; the refresh command checks it.
        /// </summary>
        private bool IsSearching = false;

        #region Constructor and Presenter
        public ForSync()
        {
            InitializeComponent();

            BindingContext = new List<XAsset>();

            lblResultsCount.IsVisible = true;
            // Pull-to-refresh reloads using the current search text, unless a text search is
            // already loading results.
            listView.RefreshCommand = new Command(async () =>
            {
                // get refreshed items
                listView.IsRefreshing = true;
                if (!IsSearching)
                {
                    SetListViewSource(await GetData(searchBar.Text));
                }
                listView.IsRefreshing = false;
            });
        }

        /// <summary>
        /// Fixes the filter to the given text and disables the search bar, so the list stays
        /// limited to that search.
        /// </summary>
        public ForSync(string search)
            : this()
        {
            Title = "Duplicate codes";

            searchBar.Text = search;
            searchBar.IsEnabled = false;
        }

        protected override async void OnAppearing()
        {
            if (!_isAppearanceLoaded)
            {
                UserDialogs.Instance.ShowLoading("loading...");

                // The search text is empty here unless the search constructor set it, so the first
                // load is either unfiltered or uses that fixed search.
                var data = await GetData(searchBar.Text);

                SetListViewSource(data);

                _isAppearanceLoaded = true;

                UserDialogs.Instance.HideLoading();
            }
        }

        protected override void OnDisappearing()
        {
        }

        #endregion Constructor and Presenter

        private async void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            IsSearching = true;
            try
            {
                // update the results
                listView.BeginRefresh();
                // e.NewTextValue is the text at the time of the event, which the check below
                // compares with the search bar's current text.
                var items = await GetData(e.NewTextValue);
                // A search that ends after a newer one has started keeps the newer one's list.
                if (e.NewTextValue != searchBar.Text)
                {
                    items = (List<XAsset>)listView.ItemsSource;
                }
                SetListViewSource(items);
                listView.EndRefresh();
            }
            finally
            {
                // Clears the flag even if GetData throws, so pull-to-refresh is not blocked for
                // good.
                IsSearching = false;
            }
        }

        public async void OnEdit(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading("loading...");

            ((Button)sender).IsEnabled = false;
            // The button's CommandParameter holds the asset key; a parameter that is not an
            // integer makes int.Parse throw.
            var assetKey = int.Parse(((Button)sender).CommandParameter.ToString());
            // The button stays disabled until the push completes, so a double tap does not open
            // two editors.
            await Navigation.PushAsync(new Edit(assetKey));

            ((Button)sender).IsEnabled = true;
        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            IconButton btnComplete = (IconButton)sender;
            btnComplete.IsEnabled = false;

            // The parameter is HTML-decoded before it is shown; a null parameter shows an empty
            // message.
            await DisplayAlert("Info", WebUtility.HtmlDecode(btnComplete.CommandParameter == null ? string.Empty : btnComplete.CommandParameter.ToString()), "OK");

            btnComplete.IsEnabled = true;
        }

        void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection raises this event with a null item, which is ignored.
            if (e.SelectedItem == null) return;
            // The loading dialog is closed by Edit.OnAppearing.
            UserDialogs.Instance.ShowLoading("loading...");

            XAsset item = (XAsset)e.SelectedItem;

            Navigation.PushAsync(new Edit(item.AssetKey));
        }

        #region SQLite Methods
        public async Task<List<XAsset>> GetData(string search = null)
        {
            var data = new List<XAsset>();

            // Filters by the search text and the current property key; the three null arguments
            // leave those filters unset.
            data = await App.Database.Assets_SearchAsync(search, App.CurrentSettings.CurrentPropertyKey
                                                               , null
                                                               , null
                                                               , null
                                                               , forSynced: true);
            indicatorLogin.IsVisible = false;
            indicatorLogin.IsRunning = false;
            return data;
        }

        protected void SetListViewSource(List<XAsset> items)
        {
            listView.ItemsSource = items;

            // A null or empty list shows the "No assets." footer.
            if (items != null
             && items.Count > 0)
            {
                listView.Footer = string.Empty;
            }
            else
            {
                listView.Footer = "No assets.";
            }

            // A null list is treated as empty, so the label reads "(0)".
            UpdateItemsCountLabels(items ?? new List<XAsset>());
        }

        protected void UpdateItemsCountLabels(List<XAsset> items)
        {
            lblResultsCount.Text = $"({items.Count})";
        }

        #endregion SQLite Methods
    }
}
