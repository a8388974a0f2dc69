/*
 * Shows the assets of the current property, filtered by search text and by a location picked from
 * a picker, and in audit mode splits them into audited and planned lists. Each trigger (appearing,
 * pull to refresh, search text, picker change, audit switch or a scan result) calls GetData, which
 * queries App.Database and sets the location panel and label. SetListViewSource then sends that
 * result either to the single list or to the two audit lists. Picker entry 0 is a placeholder, so
 * CurrentLocation reads Locations at SelectedIndex minus one. In audit mode a scan lazily creates
 * CurrentAuditSession before HandleAuditMode runs, because HandleAuditMode writes entries under
 * that session's key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acr.UserDialogs;
using Plugin.Iconize;
using PriveRa.Offline;
using RenriTec.ViewModels.AM;
using Xamarin.Essentials;
using Xamarin.Forms;
using Result = ZXing.Result;

namespace RenriTec.Pages.AM
{
    public partial class ByLocation : ContentPage, IScannablePage
    {
        #region IScannablePage
        public bool IsComeFromScan { get; set; } = false;

        /// <summary>
        /// Set by SearchBar_OnTextChanged only while it reloads, so the pull-to-refresh command
        /// skips its own reload during that time.
        /// </summary>
        public bool IsSearching { get; set; } = false;

        /// <summary>
        /// Chooses both the split in GetData and the layout in SetListViewSource; OnToggled sets it
        /// only after the user confirms turning audit mode on.
        /// </summary>
        public bool IsAuditMode { get; set; } = false;

        /// <summary>
        /// When true, HandleAuditMode opens a fresh scanner page after each scan that matched
        /// exactly one asset.
        /// </summary>
        public bool IsContinuesScanning { get; set; } = false;

        /// <summary>
        /// Cutoff between audited and planned assets; GetData reads .Value whenever IsAuditMode is
        /// true, so OnToggled assigns it before setting IsAuditMode.
        /// </summary>
        public DateTime? AuditStartDate { get; set; } = null;

        /// <summary>
        /// Loaded once in OnAppearing and kept for the life of the page, matching the picker that
        /// is filled only when empty.
        /// </summary>
        public List<XLocation> Locations { get; set; } = null;

        /// <summary>
        /// Created on the first scan in audit mode and cleared when audit mode is turned off.
        /// </summary>
        public XAssetAuditSessions CurrentAuditSession { get; set; } = null;

        public XLocation CurrentLocation
        {
            get
            {
                // Subtracts one for the placeholder entry, e.g. SelectedIndex 3 returns
                // Locations[2]; GetData only reads this after checking SelectedIndex > 0.
                if (Locations != null && Locations.Count > 0 && Locations.Count >= pkrLocations.SelectedIndex) return Locations.ToArray()[pkrLocations.SelectedIndex - 1];

                return null;
            }
        }

        public ByLocation()
        {
            InitializeComponent();

            if (DeviceInfo.Platform == DevicePlatform.iOS)
                IconImageSource = null;

            Utils.SetToolBarAssetsIndex(this);
            // Lists are filled by assigning ItemsSource in PopulateData, so this starting model
            // holds no loaded data.
            BindingContext = new XvmAssetsList();

            // Pull to refresh reloads with the current search text and the current picker
            // location.
            listView.RefreshCommand = new Command(() =>
            {
                listView.IsRefreshing = true;

                if (!IsSearching)
                {
                    var model = GetData(searchBar.Text);
                    SetListViewSource(model);
                }

                listView.IsRefreshing = false;
            });
        }

        /// <summary>
        /// Runs on every appearance, so changes saved on a pushed Edit page show up when the user
        /// navigates back.
        /// </summary>
        protected override void OnAppearing()
        {
            Utils.SetToolBarAssetsIndex(this);

            // On first appearance Locations is still null here, so this query has no location
            // filter and GetData leaves the audit panel untouched.
            var model = GetData(searchBar.Text);

            // Read once, like the picker that CurrentLocation maps onto it.
            Locations = Locations ?? App.Database.XLocation_GetAll(App.CurrentSettings.CurrentPropertyKey);

            // Filling the picker only when it is empty keeps the chosen location across later
            // appearances.
            if (pkrLocations.Items.Count <= 0)
                SetLocationsList(Locations);
            
            SetListViewSource(model);
        }

        protected override void OnDisappearing()
        {
        }
        #endregion

        #region View Methods
        private void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            // A null item arrives when the selection is cleared, which needs no navigation.
            if (e.SelectedItem == null) return;
            UserDialogs.Instance.ShowLoading("loading...");
            var asset = (XAsset)e.SelectedItem;
            Navigation.PushAsync(new Edit(asset.AssetKey));
        }

        //binded from .xaml
        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Flag is reset in finally so a failing query cannot leave the refresh command
            // disabled.
            IsSearching = true;
            try
            {
                listView.BeginRefresh();

                var model = GetData(e.NewTextValue);
                SetListViewSource(model);

                listView.EndRefresh();
            }
            finally
            {
                IsSearching = false;
            }
        }

        //DataTemplate, button Edit
        public async void OnEdit(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading("loading...");

            // Disabling the button while the Edit page is pushed blocks a second tap from pushing
            // it twice.
            var btnComplete = (Button)sender;
            btnComplete.IsEnabled = false;
            // CommandParameter carries the asset key as text; Int32.Parse throws if it is not a
            // whole number.
            var assetKey = Int32.Parse(btnComplete.CommandParameter.ToString());
            await Navigation.PushAsync(new Edit(assetKey));
            btnComplete.IsEnabled = true;
        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            var btnComplete = (IconButton)sender;
            btnComplete.IsEnabled = false;

            // The parameter text is HTML-decoded before it is shown; a null parameter shows an
            // empty message.
            await DisplayAlert("Info"
                , System.Net.WebUtility.HtmlDecode(btnComplete.CommandParameter == null
                                                        ? string.Empty
                                                        : btnComplete.CommandParameter.ToString())
                , "OK");

            btnComplete.IsEnabled = true;
        }

        private async void OnInfoTapped(object sender, EventArgs e)
        {
            await DisplayAlert("Info"
                , "tag recognizer"
                , "OK");
        }

        private void OnLocationSelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 is the placeholder, so selecting it leaves the list filtered as it was.
            if (((Picker)sender).SelectedIndex > 0)
            {
                var model = GetData(searchBar.Text);
                SetListViewSource(model);
            }
        }

        private async void OnCSToggled(object sender, ToggledEventArgs e)
        {
            // Turning the switch on opens the scanner, which reports back through this page's
            // IScannablePage methods; turning it off only clears the flag.
            IsContinuesScanning = e.Value;

            if (IsContinuesScanning)
            {
                ScanCustom customScanPage = new ScanCustom(this, ScanModes.AssetVisibleID);
                await Navigation.PushAsync(customScanPage);
            }
        }

        private async void OnToggled(object sender, ToggledEventArgs e)
        {
            if (e.Value)
            {
                if (await DisplayAlert(string.Format("Enter Audit Mode?"), string.Format("In Audit mode you can do the following:"), "Turn On", "Cancel"))
                {
                    // Picker and search panel are locked so the location and filter stay fixed for
                    // the whole audit.
                    pkrLocations.IsEnabled = false;
                    pnlSearch.IsVisible = false;

                    AuditStartDate = DateTime.Now;

                    // If the bar held text, this raises SearchBar_OnTextChanged, which reloads
                    // once more before IsAuditMode is set.
                    searchBar.Text = null;

                    IsAuditMode = e.Value;
                }
            }
            else
            {
                pkrLocations.IsEnabled = true;
                pnlSearch.IsVisible = true;

                AuditStartDate = null;
                // The next audit starts its own session, for the location chosen then.
                CurrentAuditSession = null;

                IsAuditMode = e.Value;
            }

            // Reload runs whether the user confirmed or cancelled, so the layout always matches
            // IsAuditMode.
            var model = GetData(searchBar.Text);
            SetListViewSource(model);
        }
        #endregion

        #region Data Methods
        /// <summary>
        /// search by (Title or Code) or by SerialNumber or AssetID and Filter by CurrentUserKey and Location
        /// </summary>
        /// <param name="search"></param>
        public XvmAssetsList GetData(string search = null)
        {
            // Stays empty when no real location is chosen, so the search is then not limited to a
            // location.
            var locationKeys = new List<int>();

            if (Locations != null && Locations.Count > 0 && Locations.Count >= pkrLocations.SelectedIndex)
            {
                // The audit panel is shown only for a real location, since audit mode needs
                // CurrentLocation.
                pnlAuditMode.IsVisible = (pkrLocations.SelectedIndex > 0);

                if (pnlAuditMode.IsVisible)
                {
                    var currentLocationKey = CurrentLocation.LocationKey;
                    var currentLocation = App.Database.XLocation_GetByID(currentLocationKey);
                    lblSelectedItem.Text = App.Database.XLocation_BuildFullName(currentLocation);
                    // Fills locationKeys from the chosen location's key; this list is what filters
                    // the search below.
                    App.Database.XLocation_GetIDsRecursiveByID(currentLocation.LocationKey, locationKeys);
                }
            }

            // Empty text becomes null so the search treats it as no search term.
            if (search == null || string.IsNullOrEmpty(search))
                search = null;

            var model = new XvmAssetsList();
            var assets = App.Database.Assets_Search(search, App.CurrentSettings.CurrentPropertyKey, locationKeys)
                            .OrderBy(s => s.Title).ToList();

            if (IsAuditMode)
            {
                //Assets that are audited: have a LastChecked date greater than the Start Date that user selected 
                var start = AuditStartDate.Value; //make only once
                // Example with start 10:00: LastChecked 10:05 is audited, LastChecked 09:00 is
                // planned, and LastChecked null with DOE 10:30 (created during the audit) is
                // audited; a null LastChecked makes the first comparison false, so DOE decides.
                model.AssetsAudited = assets.Where(s => s.LastChecked > start || (s.LastChecked == null && s.DOE > start)).ToList();

                //Planned Assets: LastChecked equal-less than the Start Date that user selected
                model.Assets = assets.Where(s => s.LastChecked <= start || (s.LastChecked == null && s.DOE <= start)).ToList();
            }
            else
            {
                model.Assets = assets;
            }

            // The loading indicator is hidden once any query has finished.
            indicatorLogin.IsVisible = false;
            indicatorLogin.IsRunning = false;

            return model;
        }

        protected void SetListViewSource(XvmAssetsList model)
        {
            // Normal mode shows only listView; audit mode shows the two audit panels instead.
            listView.IsVisible = !IsAuditMode;
            pnlAudit.IsVisible = pnlAll.IsVisible = IsAuditMode;

            if (!IsAuditMode)
            {
                //default/original mode
                PopulateData(model.Assets, listView);
                UpdateItemsCountLabels(model);

            }
            else
            {
                //AuditMode, planned assets "pnlAll" and AuditedAssets "pnlAudit"
                pnlAudit.IsVisible = model.AssetsAudited.Count > 0;

                // Height grows by 55 per audited asset up to five, e.g. 3 assets give 165; above
                // five the height keeps its previous value.
                if (model.AssetsAudited.Count <= 5) pnlAudit.HeightRequest = 55 * model.AssetsAudited.Count;

                lblAssetsAuditedCount.Text = model.AssetsAudited.Count.ToString();
                lblAssetsCount.Text = model.Assets.Count.ToString();

                PopulateData(model.AssetsAudited, listViewAudit);
                PopulateData(model.Assets, listViewAll);

            }

        }

        private void PopulateData(List<XAsset> assets, ListView listView)
        {
            // Footer text tells the user why a list is empty, with wording that depends on the
            // mode.
            listView.ItemsSource = assets;

            if (assets != null && assets.Count > 0)
            {
                listView.Footer = string.Empty; // clear footer                    
            }
            else
            {
                if (IsAuditMode)
                    listView.Footer = "Nothing more to audit.";
                else
                    listView.Footer = "No assets.";
            }
        }

        protected void SetLocationsList(List<XLocation> items, int? locationKey = null)
        {
            // Rebuilding from scratch keeps entry i+1 lined up with item i of the built list, with
            // the placeholder at index 0.
            pkrLocations.Items.Clear();

            var locations = items;

            pkrLocations.Items.Add("please select...");
            pkrLocations.SelectedIndex = 0;

            // Full names are built here so the picker shows each location's full name.
            locations = App.Database.XLocation_BuildFullNames(locations);

            for (int index = 0; index < locations.Count; index++)
            {
                var item = locations[index];
                pkrLocations.Items.Add(item.FullName);

                // A match at list index 2 selects picker entry 3 because of the placeholder;
                // callers in this file pass no key, so the placeholder stays selected.
                if (item.LocationKey == locationKey)
                    pkrLocations.SelectedIndex = index + 1;
            }
        }

        protected void UpdateItemsCountLabels(XvmAssetsList model)
        {
            // Only the normal-mode count label is updated here; audit counts are set in
            // SetListViewSource.
            lblResultsCount.Text = $"({model.Assets.Count})";
        }
        #endregion 

        #region IScannablePage
        /// <summary>
        /// Callback used by the scanner page; in normal mode the scanned code simply becomes the
        /// search text.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SetAssetVisibleID(String scannedCode)
        {
            if (IsAuditMode)
            {
                // start a new session if just started an Audit
                var newSession = false;
                // The session is created lazily on the first scan in audit mode and then reused
                // until audit mode is turned off. It is saved first so its generated key is
                // available for the entries.
                if (CurrentAuditSession == null)
                {
                    CurrentAuditSession = new XAssetAuditSessions()
                    {
                        StartedOn = DateTime.Now
                        ,
                        PropertyKey = App.CurrentSettings.CurrentPropertyKey.Value
                        ,
                        UserKey = App.CurrentSettings.CurrentUserKey.Value
                        ,
                        LocationKey = CurrentLocation.LocationKey
                    };

                    // Saving first returns the generated key that every entry for this session
                    // refers to.
                    CurrentAuditSession.AuditSessionKey = App.Database.AssetAuditSessions_Save(CurrentAuditSession);
                    newSession = true;
                }

                await HandleAuditMode(scannedCode);

                // Reloads without a search term, since audit mode hides and clears the search bar.
                var model = GetData(null);
                SetListViewSource(model);

                if (newSession)
                {
                    // Runs after the first scan was handled, so an asset just marked as checked is
                    // already in the audited list and gets no InAudit entry.
                    foreach (var asset in model.Assets)
                    {
                        var auditSessionEntry = new XAssetAuditSessionEntries()
                        {
                            AssetKey = asset.AssetKey
                            ,
                            AuditSessionKey = CurrentAuditSession.AuditSessionKey
                            ,
                            IsUpdated = true
                            ,
                            LastUpdated = DateTime.Now
                            ,
                            TypeOfAction = AssetAuditSessionStatuses.InAudit
                        };
                        App.Database.AssetAuditSessionEntries_Save(auditSessionEntry);
                    }
                }
            }
            else
            {
                // Setting the text also raises SearchBar_OnTextChanged, so the list is reloaded
                // before the explicit reload below.
                searchBar.Text = scannedCode;

                var model = GetData(searchBar.Text);
                SetListViewSource(model);
            }

            return true;
        }

        /// <summary>
        /// Looks the code up across the whole property, not only the chosen location, and branches
        /// on how many assets match: none, one or several.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> HandleAuditMode(String scannedCode)
        {
            var assets = App.Database.Assets_Scan(scannedCode, App.CurrentSettings.CurrentPropertyKey)
                    .OrderBy(s => s.Title).ToList();

            if (assets.Count == 0)
            {
                if (await DisplayAlert("New Asset?", string.Format("Asset with code '{0}' was not found. Create new asset in this location?", scannedCode), "Create", "Ignore"))
                {
                    // The new asset is opened with the scanned code, the current location and the
                    // session so the Edit page can link it.
                    await Navigation.PushAsync(new Edit(scannedCode, CurrentLocation.LocationKey, CurrentAuditSession));
                }
            }
            else if (assets.Count == 1)
            {
                var currentAsset = assets[0];
                var noteText = string.Empty;

                // An asset with no location also takes this branch, because its null key never
                // equals the chosen location key.
                if (currentAsset.LocationKey != CurrentLocation.LocationKey)
                {
                    //Otherwise if the record that's found is NOT in the currently selected location, show prompt "Asset XXXX - {get name of asset} found in another location ( {get name of current location} ) Change this asset location to {get the selected location}  YES/NO (default YES)

                    var otherLocation = App.Database.XLocation_GetByID(assets[0].LocationKey ?? 0);
                    // otherLocation is null when the asset has no location, and its name then
                    // shows as empty in the prompt.
                    if (await DisplayAlert("Asset location changed?", string.Format("Asset with code {0} - '{3}' was found in another location({1}). Change this asset location to {2}?", scannedCode, otherLocation?.FullName, CurrentLocation.FullName, currentAsset.Title), "Change", "Ignore"))
                    {
                        // Moving the asset also counts as checking it, so it lands in the audited
                        // list on the next reload.
                        currentAsset.LocationKey = CurrentLocation.LocationKey;
                        currentAsset.IsUpdated = true;
                        currentAsset.LastChecked = DateTime.Now;

                        noteText = $"Audited. Location changed to {CurrentLocation.Name}";
                        var assetNote = new XAssetNotes()
                        {
                            AssetKey = currentAsset.AssetKey
                            ,
                            DOE = DateTime.Now
                            ,
                            IsUpdated = true
                            ,
                            Text = noteText
                            ,
                            UserKey = App.CurrentSettings.CurrentUserKey.Value
                            ,
                            UserFullName = App.CurrentSettings.CurrentUserFullName
                            ,
                            PropertyKey = App.CurrentSettings.CurrentPropertyKey.Value
                        };

                        // Asset, note and session entry are each saved with IsUpdated set.
                        App.Database.Assets_Save(currentAsset);
                        App.Database.AssetNotes_Save(assetNote);

                        var auditSessionEntry = new XAssetAuditSessionEntries()
                        {
                            AssetKey = currentAsset.AssetKey
                            ,
                            AuditSessionKey = CurrentAuditSession.AuditSessionKey
                            ,
                            IsUpdated = true
                            ,
                            LastUpdated = DateTime.Now
                            ,
                            TypeOfAction = AssetAuditSessionStatuses.LocationChanged // moved
                        };

                        App.Database.AssetAuditSessionEntries_Save(auditSessionEntry);
                    }
                    // Opens the next scan whether the user chose Change or Ignore.
                    if (IsContinuesScanning)
                    {
                        ScanCustom customScanPage = new ScanCustom(this, ScanModes.AssetVisibleID);
                        await Navigation.PushAsync(customScanPage);
                    }
                }
                else
                {
                    //Otherwise if the record that's found IS in the currently selected location, show prompt "Asset XXXX - {get name of asset} Mark as checked? OK/Cancel"
                    if (await DisplayAlert("Asset mark as checked?", string.Format("Mark Asset with code {0} - '{1}' as checked?", scannedCode, currentAsset.Title), "OK", "Ignore"))
                    {
                        // Marking as checked sets LastChecked after AuditStartDate, which moves
                        // the asset into the audited list.
                        currentAsset.LastChecked = DateTime.Now;
                        currentAsset.IsUpdated = true;

                        noteText = $"Audited.";
                        var assetNote = new XAssetNotes()
                        {
                            AssetKey = currentAsset.AssetKey
                            ,
                            DOE = DateTime.Now
                            ,
                            IsUpdated = true
                            ,
                            Text = noteText
                            ,
                            UserKey = App.CurrentSettings.CurrentUserKey.Value
                            ,
                            UserFullName = App.CurrentSettings.CurrentUserFullName
                            ,
                            PropertyKey = App.CurrentSettings.CurrentPropertyKey.Value
                        };

                        App.Database.Assets_Save(currentAsset);
                        App.Database.AssetNotes_Save(assetNote);

                        var auditSessionEntry = new XAssetAuditSessionEntries()
                        {
                            AssetKey = currentAsset.AssetKey
                            ,
                            AuditSessionKey = CurrentAuditSession.AuditSessionKey
                            ,
                            IsUpdated = true
                            ,
                            LastUpdated = DateTime.Now
                            ,
                            TypeOfAction = AssetAuditSessionStatuses.Verified // checked
                        };

                        App.Database.AssetAuditSessionEntries_Save(auditSessionEntry);
                    }
                    // Same continuation as the location-change branch; the no-match and
                    // multiple-match cases open no new scanner.
                    if (IsContinuesScanning)
                    {
                        ScanCustom customScanPage = new ScanCustom(this, ScanModes.AssetVisibleID);
                        await Navigation.PushAsync(customScanPage);
                    }
                }

            }
            else
            {
                if (await DisplayAlert(string.Format("{0} multiple assets with same code found!", assets.Count), string.Format("Preview those {0} assets?", assets.Count), "Preview", "Ignore"))
                {
                    // Several matches are shown on the All page filtered by the scanned code
                    // instead of being changed here.
                    await Navigation.PushAsync(new All(scannedCode));
                }
            }

            return true;
        }

        public async System.Threading.Tasks.Task<bool> SetSerialNumber(String scannedCode)
        {
            throw new Exception("SetSerialNumber");
        }
        #endregion
    }
}
