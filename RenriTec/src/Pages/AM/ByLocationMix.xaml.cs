/*
 * Shows a drill-down of locations and their assets for the current property, with a search bar,
 * barcode scanning and an audit mode. Tapping a location adds a breadcrumb and sets ParentKey.
 * GetModel then rebuilds a fresh XvmAssetsMixMode from App.Database, and SetListViewSource binds
 * it either to the single mixed list or, in audit mode, to the audited and remaining lists.
 * Scanned codes arrive through SetAssetVisibleID. In audit mode it opens an audit session on the
 * first scan and hands the code to HandleAuditMode; otherwise it searches for the code and opens
 * Edit for zero or one match. ParentKey, IsAuditMode and AuditStartDate are the shared state that
 * every reload reads.
 */
using Acr.UserDialogs;
using Plugin.Iconize;
using PriveRa.Offline;
using RenriTec.ViewModels.AM;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RenriTec.Pages.AM
{
    public partial class ByLocationMix : ContentPage, IScannablePage
    {
        /// <summary>
        /// Row height used to size the audited list: with five or fewer audited assets its
        /// HeightRequest is this times the count, e.g. 3 rows give 165.
        /// </summary>
        const double LISTVIEWITEMHEIGHT = 55;

        /// <summary>
        /// SetAssetVisibleID sets this to true, and the end of OnAppearing sets it back to false.
        /// </summary>
        private bool _IsComeFromScan = false;
        public bool IsComeFromScan
        {
            get { return _IsComeFromScan; }
            set
            {
                _IsComeFromScan = value;
            }
        }

        /// <summary>
        /// True while SearchBar_OnTextChanged runs. Its BeginRefresh call also fires the refresh
        /// command, which checks this flag and skips a second, overlapping reload.
        /// </summary>
        bool IsSearching = false;
        /// <summary>
        /// Null means the "Home" level, where no location is chosen.
        /// </summary>
        int? _ParentKey = null;
        /// <summary>
        /// Keys of the locations below ParentKey. GetModel fills this list the first time it
        /// searches below a location and passes it to Assets_SearchAsync. It stays null at Home.
        /// </summary>
        List<int> ChildrenKeys;

        public int? ParentKey
        {
            get => _ParentKey;
            // Clearing ChildrenKeys on each change makes the next search rebuild the descendant
            // list for the new location instead of reusing the previous one.
            set
            {
                _ParentKey = value;
                ChildrenKeys = null;
            }

        }

        /// <summary>
        /// Switched by OnToggled. While true, GetModel ignores locations and search text and fills
        /// the audited/remaining split instead.
        /// </summary>
        public bool IsAuditMode { get; set; }
        public bool IsContinuesScanning { get; set; }
        /// <summary>
        /// Moment audit mode was turned on. GetModel compares each asset's LastChecked, or DOE when
        /// the asset was never checked, against it to pick the asset's list.
        /// </summary>
        DateTime? _AuditStartDate = null;
        public DateTime? AuditStartDate { get => _AuditStartDate; set => _AuditStartDate = value; }
        /// <summary>
        /// Created on the first scan in audit mode and set to null when audit mode is turned off.
        /// </summary>
        public XAssetAuditSessions CurrentAuditSession { get; set; }

        /// <summary>
        /// Reads the location row for ParentKey on every access, so each use in HandleAuditMode
        /// queries the database again. Returns null at Home.
        /// </summary>
        public XLocation CurrentLocation
        {
            get
            {
                if (ParentKey.HasValue)
                    return App.Database.XLocation_GetByID(ParentKey.Value);
                else
                    return null;
            }
        }

        /// <summary>
        /// Replaced by a new instance on every GetModel call, so it always holds the result of the
        /// latest load.
        /// </summary>
        public XvmAssetsMixMode _model;
        public XvmAssetsMixMode Model
        {
            get { return _model; }
            set
            {

                _model = value;
            }
        }

        public ByLocationMix()
        {
            InitializeComponent();

            Model = new XvmAssetsMixMode();
            // Seeds the trail with a "Home" crumb whose ItemKey is null, so tapping it sets
            // ParentKey back to the top level.
            AddNewBreadcrumb(new AssetsMixModeItem() { ItemKey = null, Title = "Home", Type = AssetFilterTypes.Location });

            BindingContext = new XvmAssetsMixMode();

            // Runs on pull-to-refresh and on every BeginRefresh call. It reloads with the current
            // search text unless a text-change handler is already loading, and it turns the
            // spinner off itself when done.
            listView.RefreshCommand = new Command(async () =>
            {
                listView.IsRefreshing = true;

                if (!IsSearching) await GetModel(searchBar.Text);

                listView.IsRefreshing = false;
            });
        }

        /// <summary>
        /// Runs each time the page shows, including on return from Edit or a scanner page.
        /// BeginRefresh fires the refresh command so the list reloads; EndRefresh follows at once
        /// because the command manages IsRefreshing itself.
        /// </summary>
        protected override async void OnAppearing()
        {
            UserDialogs.Instance.ShowLoading("loading...");

            //preventing race condition crashes;
            await Task.Delay(500);

            Utils.SetToolBarAssetsIndex(this);

            listView.BeginRefresh();
            listView.EndRefresh();
            _IsComeFromScan = false;

            UserDialogs.Instance.HideLoading();
        }

        protected override void OnDisappearing()
        {
        }

        /// <summary>
        /// Reloads only when the text is cleared, grows to three or more characters, or shrinks but
        /// stays above two. Shrinking to one or two characters clears the box instead. For example,
        /// "ab" to "abc" loads, "a" to "ab" does nothing, and "abc" to "ab" blanks the box.
        /// </summary>
        async void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            IsSearching = true;

            try
            {
                listView.BeginRefresh();

                if ((e.NewTextValue ?? string.Empty).Length == 0 && (e.OldTextValue ?? string.Empty).Length > 0)
                {
                    //adding
                    await GetModel(e.NewTextValue);
                }
                else if ((e.OldTextValue ?? string.Empty).Length < (e.NewTextValue ?? string.Empty).Length && (e.NewTextValue ?? string.Empty).Length >= 3)
                {
                    //adding
                    await GetModel(e.NewTextValue);
                }
                else if ((e.OldTextValue ?? string.Empty).Length > (e.NewTextValue ?? string.Empty).Length)
                {
                    //reducing
                    if ((e.NewTextValue ?? string.Empty).Length <= 2)
                    {
                        if ((e.NewTextValue ?? string.Empty).Length > 0)
                        {
                            // Assigning the text raises this handler again with empty new text,
                            // which takes the first branch and reloads the unfiltered list.
                            searchBar.Text = string.Empty;
                        }

                    }
                    else
                    {
                        await GetModel(e.NewTextValue);
                    }
                }

                listView.EndRefresh();
            }
            finally
            {
                // Reset in finally so that a failed load doesn't leave the refresh command
                // skipping every reload.
                IsSearching = false;
            }
        }

        /// <summary>
        /// Asset rows open Edit for that asset. Location rows drill in: they add a crumb, make the
        /// row the new ParentKey, clear the search and reload the children of that location.
        /// </summary>
        async void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            var myItem = (AssetsMixModeItem)e.SelectedItem; // get SelectedItem

            if (myItem.Type == AssetFilterTypes.Asset)
            {
                UserDialogs.Instance.ShowLoading("loading...");
                await Navigation.PushAsync(new Edit(myItem.ItemKey.Value));
            }
            else
            {
                UserDialogs.Instance.ShowLoading("loading...");
                AddNewBreadcrumb(myItem);

                ParentKey = myItem.ItemKey;
                searchBar.Text = string.Empty;
                this.pnlAuditMode.IsVisible = true;

                await GetModel();
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Casts the selection to XAsset, the row type that PopulateData binds to the two audit
        /// lists.
        /// </summary>
        async void OnSelectAsset(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            var myItem = (XAsset)e.SelectedItem; // get SelectedItem
            UserDialogs.Instance.ShowLoading("loading...");
            await Navigation.PushAsync(new Edit(myItem.AssetKey));
        }

        /// <summary>
        /// The button's CommandParameter is HTML-decoded and shown; a null parameter shows an empty
        /// message. The button stays disabled while the alert is open, so repeated taps don't stack
        /// alerts.
        /// </summary>
        public async void OnInfoClicked(object sender, EventArgs e)
        {
            var btnComplete = (IconButton)sender;
            btnComplete.IsEnabled = false;

            await this.DisplayAlert("Info", WebUtility.HtmlDecode(btnComplete.CommandParameter == null ? string.Empty : btnComplete.CommandParameter.ToString()), "OK");
            btnComplete.IsEnabled = true;
        }

        /// <summary>
        /// Rebuilds Model from the database and binds it. With no search text, it lists the child
        /// locations of ParentKey (skipped in audit mode), then the assets placed directly in
        /// ParentKey. With search text, it searches assets of the current property, limited to
        /// ChildrenKeys below a location. Locations come before assets, and each group is sorted by
        /// title.
        /// </summary>
        public async Task<bool> GetModel(string search = null)
        {
            Model = new XvmAssetsMixMode();
            List<XLocation> lstLocations = null;
            List<XAsset> lstAssets = null;

            // Audit mode drops any search, so the split below covers the whole location. Clearing
            // searchBar.Text also raises the text-changed handler.
            if (IsAuditMode) searchBar.Text = search = null; //just in case...

            if (string.IsNullOrEmpty(search))
            {
                lstLocations = await App.Database.XLocation_GetAllByParentIDAsync(ParentKey, App.CurrentSettings.CurrentPropertyKey);

                if (lstLocations != null && lstLocations.Count > 0 && !IsAuditMode)
                    Model.Items.AddRange(lstLocations.Select(x => new AssetsMixModeItem()
                    {
                        ItemKey = x.LocationKey,
                        Title = x.Name,
                        Type = AssetFilterTypes.Location,
                    }).OrderBy(s => s.Title).ToList());

                lstAssets = await App.Database.Assets_GetAllByLocationByPropertyKeyAsync(ParentKey, App.CurrentSettings.CurrentPropertyKey);
            }
            else
            {
                // The descendant keys are collected only once per ParentKey. At Home, ChildrenKeys
                // stays null and the search is not limited by location.
                if (ParentKey != null && ChildrenKeys == null)
                {
                    ChildrenKeys = new List<int>();

                    // Fills the list passed in with the keys of locations below ParentKey.
                    await App.Database.XLocation_GetIDsRecursiveByIDAsync(ParentKey.Value, ChildrenKeys);
                }

                lstAssets = (await App.Database.Assets_SearchAsync(search, App.CurrentSettings.CurrentPropertyKey, ChildrenKeys)).OrderBy(s => s.Title).ToList();
            }

            if (lstAssets != null && lstAssets.Count > 0)
            {
                Model.Items.AddRange(lstAssets.Select(x => new AssetsMixModeItem()
                {
                    ItemKey = x.AssetKey,
                    Title = x.Title,
                    Type = AssetFilterTypes.Asset,
                    Barcode = x.AssetVisibleID,
                }).OrderBy(s => s.Title).ToList());
            }

            // An asset counts as audited if it was checked after the audit began, or never checked
            // but entered after it began. With the audit started at T, LastChecked T+5 minutes is
            // audited. LastChecked T−1 hour remains, and so does an asset with no LastChecked and
            // a DOE of T−1 hour.
            if (IsAuditMode)
            {
                var auditStart = AuditStartDate.Value;
                Model.AssetsAudited = lstAssets.Where(s => (s.LastChecked > auditStart) || (!s.LastChecked.HasValue && s.DOE > auditStart)).ToList();
                Model.Assets = lstAssets.Where(s => (s.LastChecked <= auditStart) || (!s.LastChecked.HasValue && s.DOE <= auditStart)).ToList();
            }
            SetListViewSource();

            return true;
        }

        /// <summary>
        /// Chooses which lists are visible: the mixed list outside audit mode, the audited and
        /// remaining lists inside it. The audit-mode panel shows only when a location is chosen.
        /// </summary>
        protected void SetListViewSource()
        {
            listView.IsVisible = !IsAuditMode;
            pnlAudit.IsVisible = pnlAll.IsVisible = IsAuditMode;
            this.pnlAuditMode.IsVisible = ParentKey.HasValue;

            if (IsAuditMode)
            {
                pnlAudit.IsVisible = Model.AssetsAudited.Count > 0;
                // With up to five audited rows the list is sized to fit them exactly, e.g. 4 rows
                // give 220. Above five, the HeightRequest set earlier stays.
                if (Model.AssetsAudited.Count <= 5) pnlAudit.HeightRequest = LISTVIEWITEMHEIGHT * Model.AssetsAudited.Count;
                lblAssetsAuditedCount.Text = Model.AssetsAudited.Count.ToString();
                lblAssetsCount.Text = Model.Assets.Count.ToString();
                PopulateData(Model.AssetsAudited, listViewAudit);
                PopulateData(Model.Assets, listViewAll);
            }
            else
            {
                // Clearing the source before assigning makes the ListView drop its old rows and
                // bind the new list.
                listView.ItemsSource = null;
                listView.ItemsSource = Model.Items;
                if (Model.Items != null && Model.Items.Count > 0)
                {
                    listView.Footer = string.Empty;
                    lblResultsCount.Text = $"({Model.Items.Count})";
                }
                else
                {
                    listView.Footer = "No items.";
                    lblResultsCount.Text = $"(0)";
                }
            }


        }

        /// <summary>
        /// The parameter named listView hides the page's own listView field, so assignments here go
        /// to whichever audit list is passed in. The footer for an empty list depends on
        /// IsAuditMode.
        /// </summary>
        void PopulateData(List<XAsset> assets, ListView listView)
        {
            listView.ItemsSource = assets;

            if (assets != null && assets.Count > 0) listView.Footer = string.Empty;
            else
            {
                if (IsAuditMode) listView.Footer = "Nothing more to audit.";
                else listView.Footer = "No assets.";
            }
        }

        /// <summary>
        /// Slides each newly added child in from the right. TranslationX runs linearly from the
        /// page width to 0 over 400 ms in 16 ms steps, the same offset at which AddNewBreadcrumb
        /// places new labels.
        /// </summary>
        void AnimatedStack_ChildAdded(object sender, ElementEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                double width = Application.Current.MainPage.Width;
                Animation animation = new Animation();

                Animation steppedAnimation = new Animation(v => ((View)e.Element).TranslationX = v, width, 0, Easing.Linear);
                animation.Add(0, 1, steppedAnimation);

                animation.Commit((View)e.Element, "RightToLeftAnimation", 16, 400);
            });
        }

        /// <summary>
        /// Turns existing crumbs to plain dark gray and appends a bold black crumb for the item,
        /// storing the item key in ClassId. It then scrolls the trail to the end so the newest
        /// crumb is visible.
        /// </summary>
        void AddNewBreadcrumb(AssetsMixModeItem item)
        {
            var width = Application.Current.MainPage.Width;
            for (int j = 0; j < breadcrumbStackLayout.Children.Count; j++)
            {
                if (breadcrumbStackLayout.Children[j] is Label)
                {
                    var lbl = (Label)breadcrumbStackLayout.Children[j];
                    lbl.FontAttributes = FontAttributes.None;
                    lbl.TextColor = Color.DarkGray;
                }
            }

            Label newBreadcrumb = new Label()
            {
                Text = $"> {item.Title}",
                ClassId = item.ItemKey.ToString(),
                FontSize = 17,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Black,
                TranslationX = width,
            };
            var gesture = new TapGestureRecognizer();
            // Tapping a crumb bolds the crumb whose ClassId matches this item's key and removes
            // every label after it. It then reloads at that location, keeping the current search
            // text.
            gesture.Tapped += async (s, eA) =>
            {
                UserDialogs.Instance.ShowLoading("loading...");

                if (!IsAuditMode)
                {
                    bool doRemove = false;
                    for (int j = 0; j < breadcrumbStackLayout.Children.Count; j++)
                    {
                        if (breadcrumbStackLayout.Children[j] is Label)
                        {
                            var lbl = (Label)breadcrumbStackLayout.Children[j];
                            lbl.FontAttributes = FontAttributes.None;
                            if (doRemove)
                            {
                                breadcrumbStackLayout.Children.RemoveAt(j);
                                // Stepping j back after RemoveAt keeps the loop from skipping the
                                // label that moved into index j.
                                j--;
                            }
                            else if (!doRemove)
                            {
                                if (lbl.ClassId == item.ItemKey.ToString())
                                {
                                    doRemove = true;
                                    lbl.FontAttributes = FontAttributes.Bold;
                                    lbl.TextColor = Color.Black;
                                }
                            }
                        }
                    }

                    ParentKey = item.ItemKey;
                    await GetModel(searchBar.Text);
                }
                else
                {
                    // In audit mode the trail can't change location, because the audit split and
                    // the session belong to the current ParentKey.
                    await DisplayAlert("Warninng", "You must exit audit mode first and then navigate to new location", "OK");
                }

                UserDialogs.Instance.HideLoading();
            };
            newBreadcrumb.GestureRecognizers.Add(gesture);

            breadcrumbStackLayout.Children.Add(newBreadcrumb);
            breadCrumbsScrollView.ScrollToAsync(breadcrumbStackLayout, ScrollToPosition.End, true);
        }

        /// <summary>
        /// Turning the switch on records continuous scanning and opens the scanner at once.
        /// HandleAuditMode then reopens the scanner after each single-match scan while the flag
        /// stays set. Turning it off only clears the flag.
        /// </summary>
        async void OnCSToggled(object sender, ToggledEventArgs e)
        {
            IsContinuesScanning = e.Value;
            if (IsContinuesScanning)
            {
                ScanCustom customScanPage = new ScanCustom(this, ScanModes.AssetVisibleID);
                await Navigation.PushAsync(customScanPage);
                return;
            }
        }

        /// <summary>
        /// The button stays disabled until PushAsync completes, so a double tap doesn't push two
        /// scanner pages. The scanner page is given this page.
        /// </summary>
        async void OnScan(object sender, EventArgs e)
        {
            var myButton = (Button)sender;
            myButton.IsEnabled = false;

            ScanCustom customScanPage = new ScanCustom(this, ScanModes.AssetVisibleID);
            await Navigation.PushAsync(customScanPage);

            myButton.IsEnabled = true;
        }

        /// <summary>
        /// First resets the panels to the non-audit layout. Turning the switch on asks for
        /// confirmation, and only "Turn On" enters audit mode, with the scan controls shown and
        /// continuous scanning off.
        /// </summary>
        async void OnToggled(object sender, ToggledEventArgs e)
        {
            pnlContinuousScan.IsVisible = false;
            pnlSearch.IsVisible = true;
            btnScan.IsVisible = false;
            if (e.Value)
            {
                if (await DisplayAlert($"Enter Audit Mode?", $"In audit mode, you can quickly scan all assets in a location. All changes are captured and reflected in the asset audit reports.", "Turn On", "Cancel"))
                {
                    pnlSearch.IsVisible = false;
                    // Must be set before IsAuditMode and GetModel, because GetModel reads
                    // AuditStartDate.Value whenever IsAuditMode is true.
                    AuditStartDate = DateTime.Now;
                    searchBar.Text = null;
                    pnlContinuousScan.IsVisible = true;
                    chbContinuousScanning.IsToggled = false;
                    btnScan.IsVisible = true;
                    IsAuditMode = e.Value;
                    await GetModel(searchBar.Text);
                }
                else
                {
                    AuditStartDate = null;
                    // The handler is detached while the switch is reset, so the reset doesn't run
                    // OnToggled again.
                    chbAuditMode.Toggled -= OnToggled;
                    chbAuditMode.IsToggled = false;
                    chbAuditMode.Toggled += OnToggled;
                }
            }
            else
            {
                // AuditStartDate is cleared before IsAuditMode goes false, and GetModel reads it
                // only in audit mode.
                AuditStartDate = null;
                // The next audit starts its own session, for the location current then.
                CurrentAuditSession = null;
                IsAuditMode = e.Value;
                await GetModel(searchBar.Text);
            }
        }

        /// <summary>
        /// Looks up assets by the scanned code within the current property and acts on the match
        /// count. None: opens Edit to create an asset at the current location in this session. One:
        /// marks the asset as checked now, saving it with a note and a session entry. Several:
        /// offers a preview. Returns true on every path.
        /// </summary>
        public async Task<bool> HandleAuditMode(string scannedCode)
        {
            List<XAsset> lstScanned = App.Database.Assets_Scan(scannedCode, App.CurrentSettings.CurrentPropertyKey).OrderBy(s => s.Title).ToList();

            if (lstScanned.Count == 0)
            {
                await Navigation.PushAsync(new Edit(scannedCode, CurrentLocation.LocationKey, CurrentAuditSession));
            }
            else if (lstScanned.Count == 1)
            {
                var currentAsset = lstScanned[0];
                var userInfo = string.Empty;

                // An asset with no location is moved here like one from another location.
                if (currentAsset.LocationKey != CurrentLocation.LocationKey)
                {
                    var originalLocation = App.Database.XLocation_GetByID(lstScanned[0].LocationKey ?? 0);

                    currentAsset.LocationKey = CurrentLocation.LocationKey;
                    currentAsset.IsUpdated = true;
                    // A LastChecked of now falls after AuditStartDate, so the reload in
                    // SetAssetVisibleID moves this asset into the audited list.
                    currentAsset.LastChecked = DateTime.Now;

                    userInfo = $"Audited. Location changed to {CurrentLocation.Name}";
                    var assetNote = new XAssetNotes()
                    {
                        AssetKey = currentAsset.AssetKey,
                        DOE = DateTime.Now,
                        IsUpdated = true,
                        Text = userInfo,
                        UserKey = App.CurrentSettings.CurrentUserKey.Value,
                        UserFullName = App.CurrentSettings.CurrentUserFullName,
                        PropertyKey = App.CurrentSettings.CurrentPropertyKey.Value
                    };

                    // The asset is saved first, then its note, then the LocationChanged entry for
                    // this session.
                    App.Database.Assets_Save(currentAsset);
                    App.Database.AssetNotes_Save(assetNote);

                    var assetEntry = new XAssetAuditSessionEntries()
                    {
                        AssetKey = currentAsset.AssetKey,
                        AuditSessionKey = CurrentAuditSession.AuditSessionKey,
                        IsUpdated = true,
                        LastUpdated = DateTime.Now,
                        TypeOfAction = AssetAuditSessionStatuses.LocationChanged
                    };
                    App.Database.AssetAuditSessionEntries_Save(assetEntry);

                    // With continuous scanning on, the scanner reopens straight away for the next
                    // code.
                    if (IsContinuesScanning)
                    {
                        ScanCustom customScanPage = new ScanCustom(this, ScanModes.AssetVisibleID);
                        await Navigation.PushAsync(customScanPage);
                        return true;
                    }
                }
                else
                {
                    // The asset is already in this location, so only its check time changes and
                    // the session entry records Verified.
                    currentAsset.LastChecked = DateTime.Now;
                    currentAsset.IsUpdated = true;
                    userInfo = $"Audited.";

                    var assetNote = new XAssetNotes()
                    {
                        AssetKey = currentAsset.AssetKey,
                        DOE = DateTime.Now,
                        IsUpdated = true,
                        Text = userInfo,
                        UserKey = App.CurrentSettings.CurrentUserKey.Value,
                        UserFullName = App.CurrentSettings.CurrentUserFullName,
                        PropertyKey = App.CurrentSettings.CurrentPropertyKey.Value
                    };

                    App.Database.Assets_Save(currentAsset);
                    App.Database.AssetNotes_Save(assetNote);

                    var assetEntry = new XAssetAuditSessionEntries()
                    {
                        AssetKey = currentAsset.AssetKey,
                        AuditSessionKey = CurrentAuditSession.AuditSessionKey,
                        IsUpdated = true,
                        LastUpdated = DateTime.Now,
                        TypeOfAction = AssetAuditSessionStatuses.Verified
                    };
                    App.Database.AssetAuditSessionEntries_Save(assetEntry);

                    if (IsContinuesScanning)
                    {
                        ScanCustom customScanPage = new ScanCustom(this, ScanModes.AssetVisibleID);
                        await Navigation.PushAsync(customScanPage);
                        return true;
                    }
                }
            }
            else
            {
                // For several matches, "Preview" opens All filtered by the code. "Ignore" records
                // nothing for any of the matches.
                if (await DisplayAlert($"{lstScanned.Count} multiple assets with same code found!", $"Preview those {lstScanned.Count} assets?", "Preview", "Ignore"))
                {
                    await Navigation.PushAsync(new All(scannedCode));
                    return true;
                }
            }

            return true;
        }

        public async Task<bool> SetSerialNumber(string scannedCode)
        {
            throw new Exception(nameof(SetSerialNumber));
        }

        /// <summary>
        /// Handles a scanned visible ID. In audit mode it creates a session on the first scan,
        /// handles the code, reloads, and logs each still-unaudited asset as InAudit for a new
        /// session. Outside audit mode it shows the code as the search text and opens Edit for zero
        /// or one result.
        /// </summary>
        public async Task<bool> SetAssetVisibleID(string scannedCode)
        {
            IsComeFromScan = true;

            if (IsAuditMode)
            {
                bool newSession = false;
                if (CurrentAuditSession == null)
                {
                    var allXAssetAuditSessionEntries = App.Database.AssetAuditSessionEntries_GetAll();
                    var auditSession = new XAssetAuditSessions();
                    auditSession.StartedOn = DateTime.Now;
                    auditSession.PropertyKey = App.CurrentSettings.CurrentPropertyKey.Value;
                    auditSession.UserKey = App.CurrentSettings.CurrentUserKey.Value;
                    auditSession.LocationKey = CurrentLocation.LocationKey;
                    // The save's return value becomes AuditSessionKey, which every entry written
                    // for this session needs.
                    auditSession.AuditSessionKey = App.Database.AssetAuditSessions_Save(auditSession);
                    CurrentAuditSession = auditSession;
                    newSession = true;
                }

                await HandleAuditMode(scannedCode);
                // Reloading after HandleAuditMode leaves only assets still unaudited after this
                // scan in Model.Assets.
                await GetModel();

                // Only the first scan of a session writes InAudit entries, so each remaining asset
                // is logged once per session.
                if (newSession)
                    foreach (var item in Model.Assets)
                    {
                        var assetEntry = new XAssetAuditSessionEntries()
                        {
                            AssetKey = item.AssetKey,
                            AuditSessionKey = CurrentAuditSession.AuditSessionKey,
                            IsUpdated = true,
                            LastUpdated = DateTime.Now,
                            TypeOfAction = AssetAuditSessionStatuses.InAudit
                        };
                        App.Database.AssetAuditSessionEntries_Save(assetEntry);
                    }
            }
            else
            {
                // GetModel with the code runs an asset search below the current location.
                // SetListViewSource then binds the result again.
                await GetModel(scannedCode);
                SetListViewSource();
                // The handler is detached while the code is written into the search bar, so the
                // assignment doesn't start a second search.
                searchBar.TextChanged -= SearchBar_OnTextChanged;
                searchBar.Text = scannedCode;
                searchBar.TextChanged += SearchBar_OnTextChanged;
                // At the "Home" level there is no location to pass, so the new asset gets none.
                if (Model.Items.Count == 0) await Navigation.PushAsync(ParentKey.HasValue ? new Edit(scannedCode, ParentKey.Value) : new Edit(scannedCode));
                else if (Model.Items.Count == 1) await Navigation.PushAsync(new Edit(Model.Items[0].ItemKey.Value));
            }

            return true;
        }
    }
}
