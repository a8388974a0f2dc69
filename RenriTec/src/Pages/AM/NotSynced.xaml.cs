/*
 * Lists the current property's records from the not-synced asset search and lets the user filter
 * them, refresh, read an info text or open the matching asset in Edit. Loads go through GetData
 * and SetListViewSource, as in ForSync. IsSearching keeps pull-to-refresh from reloading during a
 * text search. Data is loaded only on first appearance.
 */
using Acr.UserDialogs;
using PriveRa.Offline;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace RenriTec.Pages.AM
{
    public partial class NotSynced : ContentPage
    {
        /// <summary>
        /// Set after the first load, so later appearances keep the current list.
        /// </summary>
        public bool _isAppearanceLoaded = false;
        private bool IsSearching = false;

        #region Constructor and Presenter
        public NotSynced()
        {
            InitializeComponent();

            BindingContext = new List<XAssetNotSynced>();

            lblResultsCount.IsVisible = true;
            // The refresh command reloads using the current search text, unless a text search is
            // already loading.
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
        /// Disables the search bar, so the list stays filtered to the given text.
        /// </summary>
        public NotSynced(string search)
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

                var data = await GetData(searchBar.Text);
                App.Database.Sync_GetLastSyncServerTimeByProperty(App.CurrentSettings.CurrentPropertyKey.Value);
                App.Database.Sync_GetAll(App.CurrentSettings.CurrentUserKey.GetValueOrDefault());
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
                // Whatever list this search returns replaces the current ItemsSource.
                SetListViewSource(await GetData(e.NewTextValue));
                listView.EndRefresh();
            }
            finally
            {
                // Cleared even if loading fails, so refresh works again.
                IsSearching = false;
            }
        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            Plugin.Iconize.IconButton btnComplete = (Plugin.Iconize.IconButton)sender;
            btnComplete.IsEnabled = false;

            // A null CommandParameter shows an empty message; otherwise the text is HTML-decoded.
            await DisplayAlert("Info", System.Net.WebUtility.HtmlDecode(btnComplete.CommandParameter == null ? string.Empty : btnComplete.CommandParameter.ToString()), "OK");

            btnComplete.IsEnabled = true;
        }

        void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection gives a null item, which is ignored.
            if (e.SelectedItem == null) return;
            UserDialogs.Instance.ShowLoading("loading...");

            XAssetNotSynced item = (XAssetNotSynced)e.SelectedItem;

            // Opens the asset editor using the key stored on the not-synced record;
            // Edit.OnAppearing hides the loading dialog.
            Navigation.PushAsync(new Edit(item.AssetKey));
        }

        #region SQLite Methods
        public async Task<List<XAssetNotSynced>> GetData(string search = null)
        {
            var data = new List<XAssetNotSynced>();

            // The three null arguments leave those search filters unset; the results are limited
            // to the current property.
            data = await App.Database.AssetsNotSynced_SearchAsync(search, App.CurrentSettings.CurrentPropertyKey
                                                               , null
                                                               , null
                                                               , null);
            indicatorLogin.IsVisible = false;
            indicatorLogin.IsRunning = false;
            return data;
        }

        protected void SetListViewSource(List<XAssetNotSynced> items)
        {
            listView.ItemsSource = items;

            if (items != null
             && items.Count > 0)
            {
                listView.Footer = string.Empty;
            }
            else
            {
                listView.Footer = "No assets.";
            }

            // A null result is counted as zero.
            UpdateItemsCountLabels(items ?? new List<XAssetNotSynced>());
        }

        protected void UpdateItemsCountLabels(List<XAssetNotSynced> items)
        {
            lblResultsCount.Text = $"({items.Count})";
        }

        #endregion SQLite Methods
    }
}
