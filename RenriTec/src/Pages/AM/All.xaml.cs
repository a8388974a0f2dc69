/*
 * Lists assets from the local database for the current property, filtered by the search bar text,
 * and opens the edit page for a chosen asset. Data is loaded on each appearance, on
 * pull-to-refresh, on every search text change and on a scanned code. Each load goes through
 * GetData and then SetListViewSource, which fills the list, the footer and the count label. The
 * IsSearching flag is shared between the text-change handler and the refresh command, so a
 * pull-to-refresh does not load while a search is running. A scanned code opens an existing asset,
 * starts a new one or shows the matches.
 */
using Acr.UserDialogs;
using Newtonsoft.Json;
using PriveRa.Offline;
using PriveRa.Offline.Models;
using Plugin.Connectivity;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace RenriTec.Pages.AM
{
    public partial class All : ContentPage, IScannablePage
    {
        private bool _IsComeFromScan;
        private int countAppearanceLoaded;
        /// <summary>
        /// True only while SearchBar_OnTextChanged runs; the refresh command reads it to skip its
        /// own load.
        /// </summary>
        private bool IsSearching;

        public bool IsComeFromScan { get => this._IsComeFromScan; set => this._IsComeFromScan = value; }

        public All()
        {
            countAppearanceLoaded = 0;
            this.InitializeComponent();

            this.BindingContext = new List<XAsset>();
            this.lblResultsCount.IsVisible = true;

            // The refresh command uses the current search bar text, so a refresh keeps the active
            // filter.
            listView.RefreshCommand = new Command(async () => {
                listView.IsRefreshing = true;
                if (!IsSearching)
                {
                    this.SetListViewSource(await GetData(search: searchBar.Text));
                }
                listView.IsRefreshing = false;
            });
        }

        /// <summary>
        /// Opens the list already filtered to one code. The search bar is disabled so the filter
        /// cannot be changed, which also makes OnAppearing skip the assets toolbar.
        /// </summary>
        public All(string search) : this()
        {
            this.Title = "Duplicate codes";
            this.searchBar.Text = search;
            this.searchBar.IsEnabled = false;
        }

        protected async override void OnAppearing()
        {
            this.countAppearanceLoaded++;
            
            UserDialogs.Instance.ShowLoading("loading...");

            // Only the normal, searchable list gets the assets toolbar; the locked duplicate-codes
            // view built by the second constructor does not.
            if (searchBar.IsEnabled)
            {
                Utils.SetToolBarAssetsIndex(this);
            }
            List<XAsset> assets = await GetData(search: searchBar.Text);
            this.SetListViewSource(assets);
            UserDialogs.Instance.HideLoading();
        }

        protected override void OnDisappearing()
        {
        }

        void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            UserDialogs.Instance.ShowLoading("loading...");
            XAsset eSelectedAsset = (XAsset)e.SelectedItem;

            // The push is not awaited, so the handler returns at once.
            _ = this.Navigation.PushAsync(new Edit(eSelectedAsset.AssetKey));
        }

        private async void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            this.IsSearching = true;

            try
            {
                // Shows the refresh indicator while the search results load, which is the same
                // span in which IsSearching blocks the refresh command.
                listView.BeginRefresh();
                this.SetListViewSource(await GetData(search: e.NewTextValue));
                listView.EndRefresh();
            }
            finally
            {
                // In finally so a failed search does not leave refreshes blocked.
                this.IsSearching = false;
            }
        }

        public async void OnEdit(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading("loading...");
            Button button = (Button)sender;
            button.IsEnabled = false;

            // The command parameter must be the text of an integer asset key; other text makes
            // int.Parse throw.
            int assetKey = int.Parse(button.CommandParameter.ToString());

            // The button stays disabled until the push completes, so repeated taps do not open
            // several edit pages.
            await this.Navigation.PushAsync(new Edit(assetKey: assetKey));
            button.IsEnabled = true;
        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            Plugin.Iconize.IconButton btnComplete = (Plugin.Iconize.IconButton)sender;
            btnComplete.IsEnabled = false;

            // A null parameter shows an empty message; otherwise HTML entities are decoded, so
            // "&amp;" shows as "&".
            await this.DisplayAlert("Info", WebUtility.HtmlDecode(btnComplete.CommandParameter == null ? string.Empty : btnComplete.CommandParameter.ToString()), "OK");
            btnComplete.IsEnabled = true;
        }

        /// <summary>
        /// Reads only the local database, scoped to the current property key; search may be null.
        /// </summary>
        public async Task<List<XAsset>> GetData(string search = null)
        {
            List<XAsset> assets = await App.Database.Assets_SearchAsync(
                                search: search,
                                propertyKey: App.CurrentSettings.CurrentPropertyKey
                                );

            // Hides the indicator after every load, whatever the result.
            this.indicatorLogin.IsVisible = false;
            this.indicatorLogin.IsRunning = false;

            return assets;
        }

        protected void SetListViewSource(List<XAsset> items)
        {
            listView.ItemsSource = items;

            if (items != null && items.Count > 0)
            {
                listView.Footer = string.Empty;
            }
            else
            {
                listView.Footer = "No assets.";
            }

            // A null list counts as empty, giving the footer "No assets." and the label "(0)".
            this.UpdateItemsCountLabels(items ?? new List<XAsset>());
        }

        protected void UpdateItemsCountLabels(List<XAsset> items)
        {
            this.lblResultsCount.Text = string.Format("({0})", items.Count);
        }

        /// <summary>
        /// No match opens Edit to create an asset with the scanned visible ID, exactly one match
        /// opens that asset, and two or more are shown in the list for the user to choose. Returns
        /// true once navigation or display is done.
        /// </summary>
        public async Task<bool> SetAssetVisibleID(string scannedCode)
        {
            this.searchBar.Text = scannedCode;
            List<XAsset> assets = await GetData(search: this.searchBar.Text);

            if (assets.Count == 0)
            {
                await this.Navigation.PushAsync(new Edit(assetVisibleID: scannedCode));
            }
            else if (assets.Count == 1)
            {
                await this.Navigation.PushAsync(new Edit(assetKey: assets[0].AssetKey));
            }
            else
            {
                this.SetListViewSource(assets);
            }

            return true;
        }

        public async Task<bool> SetSerialNumber(string scannedCode)
        {
            throw new Exception("SetSerialNumber");
        }
    }
}
