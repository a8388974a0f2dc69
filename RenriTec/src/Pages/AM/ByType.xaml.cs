/*
 * Shows the current property's assets from the local database in a list that can be narrowed by
 * search text, by asset type chosen in a picker, or by a scanned code. OnAppearing builds a fresh
 * Model with the property's asset types, fills the picker only on the first appearance, and loads
 * the list. Every reload goes through GetData, which reads the picker and search text and stores
 * the query result in Model.Assets, and then through SetListViewSource, which updates the list,
 * count label and footer. Tapping a row or an edit button opens the Edit page for that asset key.
 */
using Acr.UserDialogs;
using PriveRa.Offline;
using RenriTec.ViewModels;
using RenriTec.ViewModels.AM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace RenriTec.Pages.AM
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ByType : ContentPage, IScannablePage
    {
        public ByType()
        {
            InitializeComponent();

            if (Xamarin.Essentials.DeviceInfo.Platform == Xamarin.Essentials.DevicePlatform.iOS)
            {
                IconImageSource = null;
            }

            Utils.SetToolBarAssetsIndex(this);

            // The binding context is a separate XvmAssetsList from Model; the list is filled
            // through ItemsSource rather than through bindings.
            this.BindingContext = new XvmAssetsList();

            // Pull-to-refresh reloads with the current search text unless a text-change reload is
            // already running.
            listView.RefreshCommand = new Command(() =>
            {
                listView.IsRefreshing = true;

                // BeginRefresh in SearchBar_OnTextChanged runs this command, so the flag stops the
                // same query from running twice.
                if (!IsSearching)
                {
                    XvmAssetsList model = this.GetData(searchBar.Text);
                    this.SetListViewSource(model.Assets);
                }

                listView.IsRefreshing = false;
            });
        }

        private bool _IsComeFromScan;

        private bool IsSearching;

        #region Public

        public bool IsComeFromScan
        {
            get { return _IsComeFromScan; }
            set { _IsComeFromScan = value; }
        }

        private XvmAssetsList _model;

        public XvmAssetsList Model
        {
            get { return _model; }
            set { _model = value; }
        }

        #endregion

        #region Overrides

        protected override void OnAppearing()
        {
            Utils.SetToolBarAssetsIndex(this);

            // Model is rebuilt on every appearance, so GetData expects the page to have appeared
            // at least once before any reload.
            this.Model = new XvmAssetsList();
            this.Model.AssetTypes = App.Database.AssetTypes_GetAll(App.CurrentSettings.CurrentPropertyKey);

            XvmAssetsList model = this.GetData(searchBar.Text);
            // The picker is filled only once, so a type chosen earlier stays selected when the
            // page reappears.
            if (pkrSelector.Items.Count <= 0)
            {
                this.SetList(Model.AssetTypes, null);
            }

            this.SetListViewSource(model.Assets);
        }

        protected override void OnDisappearing()
        {
        }

        #endregion

        #region Events

        private void OnSelect(Object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            UserDialogs.Instance.ShowLoading("loading...");

            var selectedItem = (XAsset)e.SelectedItem;
            Navigation.PushAsync(new Edit(selectedItem.AssetKey));
        }

        void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            this.IsSearching = true;

            try
            {
                listView.BeginRefresh();

                XvmAssetsList model = this.GetData(e.NewTextValue);
                this.SetListViewSource(model.Assets);

                listView.EndRefresh();
            }
            finally
            {
                this.IsSearching = false;
            }
        }

        public async void OnEdit(Object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading("loading...");

            Button btnComplete = (Button)sender;
            // The button stays disabled until the Edit page has been pushed, so repeated taps
            // cannot open several pages.
            btnComplete.IsEnabled = false;

            // CommandParameter must hold an integer asset key, or Int32.Parse throws before
            // navigation.
            var id = Int32.Parse(((Button)sender).CommandParameter.ToString());
            await Navigation.PushAsync(new Edit(id));

            btnComplete.IsEnabled = true;
        }

        public async void OnInfoClicked(Object sender, EventArgs e)
        {
            Plugin.Iconize.IconButton btnComplete = (Plugin.Iconize.IconButton)sender;
            btnComplete.IsEnabled = false;

            // A null parameter shows an empty message; otherwise HTML entities in the text are
            // decoded before display.
            await DisplayAlert("Info", System.Net.WebUtility.HtmlDecode(btnComplete.CommandParameter == null ? String.Empty : btnComplete.CommandParameter.ToString()), "OK");

            btnComplete.IsEnabled = true;
        }

        void OnAssetTypeIndexChanged(object sender, EventArgs e)
        {
            // Index 0 is the "please select..." placeholder, so choosing it leaves the current
            // list as it is.
            if (((Picker)sender).SelectedIndex > 0)
            {
                XvmAssetsList model = this.GetData(searchBar.Text);
                this.SetListViewSource(model.Assets);

                pnlDesc.IsVisible = true;
            }
        }

        #endregion

        #region Methods

        public XvmAssetsList GetData(string search = null)
        {
            List<Int32> inIDs = new List<Int32>();

            // Picker entries are shifted by one because of the placeholder, e.g. SelectedIndex 3
            // maps to AssetTypes[2]; with no type chosen, inIDs stays empty.
            if (this.Model.AssetTypes != null && this.Model.AssetTypes.Count > 0 && (this.Model.AssetTypes.Count >= pkrSelector.SelectedIndex) && (pkrSelector.SelectedIndex > 0))
            {
                Int32? assetTypeKey = this.Model.AssetTypes.ToArray()[pkrSelector.SelectedIndex - 1].AssetTypeKey;
                XAssetType assetType = App.Database.AssetTypes_GetByID(assetTypeKey.Value);

                lblSelectedItem.Text = App.Database.AssetTypes_BuildFullName(assetType);

                // The search is limited to the key list returned for the chosen type.
                inIDs = App.Database.AssetTypes_GetIDsRecursiveByID(assetType.AssetTypeKey);
            }

            // An empty search string is turned into null before it reaches the query.
            if (search == null || String.IsNullOrEmpty(search))
            {
                search = null;
            }

            // Results are sorted by Title and stored in Model, which is also the return value.
            this.Model.Assets = App.Database.Assets_Search(search, App.CurrentSettings.CurrentPropertyKey, null, inIDs).OrderBy(s => s.Title).ToList();

            // Clean-Up
            indicatorLogin.IsVisible = false;
            indicatorLogin.IsRunning = false;

            return this.Model;
        }

        protected void SetListViewSource(List<XAsset> items)
        {
            listView.ItemsSource = items;

            // A null list counts as zero items, so the label shows "(0)" and the footer shows "No
            // assets.".
            UpdateItemsCountLabels(items == null ? new List<XAsset>() : items);

            if (items != null && items.Count() > 0)
            {
                listView.Footer = String.Empty;
            }
            else
            {
                listView.Footer = "No assets.";
            }

        }

        protected void SetList(List<XAssetType> items, Int32? assetTypeKey)
        {
            pkrSelector.Items.Clear();

            List<XAssetType> lstItems = items;

            // The placeholder occupies index 0, so each type i is added at picker index i + 1.
            pkrSelector.Items.Add("please select...");

            // Index 0 fires OnAssetTypeIndexChanged, which ignores it, so filling the picker does
            // not reload the list.
            pkrSelector.SelectedIndex = 0; // Select the default value.

            // Get the name.
            lstItems = App.Database.AssetTypes_BuildFullNames(lstItems);

            for (Int32 i = 0; i < lstItems.Count; i++)
            {
                XAssetType item = lstItems[i];

                pkrSelector.Items.Add(item.FullTitle);

                // Select item
                if (item.AssetTypeKey == assetTypeKey)
                {
                    // Matching keeps the placeholder offset, e.g. a match at i = 2 selects picker
                    // entry 3.
                    pkrSelector.SelectedIndex = i + 1;
                }
            }  // for.
        }

        protected void UpdateItemsCountLabels(List<XAsset> items)
        {
            this.lblResultsCount.Text = String.Format("({0})", items.Count);
        }

        /// <summary>
        /// A scanned code is handled like typed search text, and the method returns true.
        /// </summary>
        public async Task<Boolean> SetAssetVisibleID(String scannedCode)
        {
            searchBar.Text = scannedCode;
            // Set Value

            XvmAssetsList model = this.GetData(searchBar.Text);
            this.SetListViewSource(model.Assets);

            return true;
        }

        public async Task<Boolean> SetSerialNumber(String scannedCode)
        {
            throw new Exception("SetSerialNumber");
        }

        #endregion
    }
}
