/*
 * A page that browses the current property's asset types and assets as a tree, with breadcrumbs
 * for moving back up, a search bar and handling for scanned codes. Selecting a type or tapping a
 * breadcrumb sets ParentKey. The page then calls listView.BeginRefresh, which runs the
 * RefreshCommand; that reloads Model through GetModelAsync and rebinds it with SetListViewSource.
 * Typing in the search bar reloads through the synchronous GetModel instead. IsSearching stops the
 * refresh command from loading a second time while the text handler runs, and ChildrenKeys caches
 * the IDs of the current type's descendant types until ParentKey changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RenriTec.Pages.AM;
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using PriveRa.Offline;
using Plugin.Iconize;
using RenriTec.ViewModels.AM;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace RenriTec.Pages.AM
{
    public partial class ByTypeMix : ContentPage, IScannablePage
    {
        public bool IsComeFromScan
        {
            get => _IsComeFromScan;
            set => _IsComeFromScan = value;
        }

        public int? ParentKey
        {
            get => _ParentKey;
            set
            {
                _ParentKey = value;
                // Clearing the cache makes the next search rebuild the list of descendant type IDs
                // for the new parent, instead of reusing the IDs of the old subtree.
                ChildrenKeys = null;
            }
        }

        public XvmAssetsMixMode Model
        {
            get => _model;
            set => _model = value;
        }

        private bool _IsComeFromScan;
        private bool IsSearching;
        private int? _ParentKey;
        private List<int> ChildrenKeys;
        private XvmAssetsMixMode _model;

        public ByTypeMix()
        {
            InitializeComponent();

            Model = new XvmAssetsMixMode();
            // The root crumb has a null key, and a null ParentKey is what the loaders pass to the
            // database for the top level.
            AddNewBreadcrumb(new AssetsMixModeItem() { ItemKey = null, Title = "Home", Type = AssetFilterTypes.AssetType });

            Utils.SetToolBarAssetsIndex(this);

            BindingContext = new XvmAssetsMixMode();
            // Xamarin.Forms runs this command from BeginRefresh, so each BeginRefresh/EndRefresh
            // pair in this page leads here. The command sets IsRefreshing itself because
            // EndRefresh has already cleared it before the awaited load finishes.
            this.listView.RefreshCommand = new Command(async () =>
        {
            this.listView.IsRefreshing = true;

            // While SearchBar_OnTextChanged is running, that handler loads and binds the list
            // itself, so the command skips its own load.
            if (this.IsSearching == false)
            {
                await this.GetModelAsync(this.searchBar.Text);

                this.SetListViewSource();
            }

            this.listView.IsRefreshing = false;
        });
        }

        protected override async void OnAppearing()
        {
            UserDialogs.Instance.ShowLoading("loading...");

            await Task.Delay(500);

            Utils.SetToolBarAssetsIndex(this);

            // This pair only triggers the RefreshCommand, which reloads the current level using
            // the present search text.
            this.listView.BeginRefresh();
            this.listView.EndRefresh();

            UserDialogs.Instance.HideLoading();
        }

        protected override void OnDisappearing()
        {
        }

        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            this.IsSearching = true;

            try
            {
                //User cleared search text and stopped typing
                this.listView.BeginRefresh();

                // The handler reloads when the text is cleared, or when it grows and is at least 3
                // characters long. For example, "ab" to "abc" runs a search. "a" to "ab" matches
                // neither branch and leaves the list unchanged.
                if ((e.NewTextValue ?? string.Empty).Length == 0
                || ((e.OldTextValue ?? string.Empty).Length < (e.NewTextValue ?? string.Empty).Length && (e.NewTextValue ?? string.Empty).Length >= 3)) //Not cleared search text or started typing
                {
                    GetModel(e.NewTextValue);
                    SetListViewSource();
                }
                else if ((e.OldTextValue ?? string.Empty).Length > (e.NewTextValue ?? string.Empty).Length) //Remove characters from text
                {
                    // When characters are removed and 1 or 2 remain, for example "abc" to "ab",
                    // the list is only rebound. The results of the last search stay on screen
                    // without a new query.
                    if ((e.NewTextValue ?? string.Empty).Length <= 2)
                    {
                        if ((e.NewTextValue ?? string.Empty).Length > 0)
                        {
                            SetListViewSource();
                        }
                        else
                        {
                            GetModel(e.NewTextValue);
                            SetListViewSource();
                        }
                    }
                    else
                    {
                        // When characters are removed and 3 or more remain, for example "abcd" to
                        // "abc", a new search runs.
                        GetModel(e.NewTextValue);
                        SetListViewSource();
                    }
                }
                this.listView.EndRefresh();
            }
            finally
            {
                // The flag is reset in finally so that a failing load cannot leave the refresh
                // command blocked for good.
                this.IsSearching = false;
            }
        }

        private async void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            var selectedItem = (AssetsMixModeItem)e.SelectedItem;

            // Assets open their edit page, while any other item is treated as a type to drill
            // into.
            if (selectedItem.Type == AssetFilterTypes.Asset)
            {
                UserDialogs.Instance.ShowLoading("loading...");

                await Navigation.PushAsync(new Edit(selectedItem.ItemKey.Value));
            }
            else
            {
                AddNewBreadcrumb(selectedItem);
                ParentKey = selectedItem.ItemKey;
                // Clearing the text fires SearchBar_OnTextChanged, which loads the new level. The
                // refresh pair that follows then loads it again through the command.
                this.searchBar.Text = string.Empty;
                this.listView.BeginRefresh();
                this.listView.EndRefresh();
            }
        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            // The button stays disabled while the alert is open, which blocks repeated taps. A
            // null CommandParameter is shown as an empty message, and HTML entities in the text
            // are decoded.
            var btnComplete = sender as IconButton;
            btnComplete.IsEnabled = false;
            await DisplayAlert("Info", WebUtility.HtmlDecode((btnComplete.CommandParameter == null ? string.Empty : btnComplete.CommandParameter)?.ToString()), "OK");
            btnComplete.IsEnabled = true;
        }

        /// <summary>
        /// With no search text, the result holds the child types of ParentKey sorted by title,
        /// followed by that type's assets sorted by title. With search text, it holds only the
        /// matching assets. Each call replaces Model with a new instance, and the method returns
        /// true on every path.
        /// </summary>
        public async Task<bool> GetModelAsync(string search = null)
        {
            Model = new XvmAssetsMixMode();

            List<XAssetType> assetTypes = null;
            List<XAsset> assets = null;

            if (string.IsNullOrEmpty(search))
            {
                assetTypes = await App.Database.AssetTypes_GetByParentIDAsync(ParentKey, App.CurrentSettings.CurrentPropertyKey);

                if (assetTypes != null && assetTypes.Count > 0)
                {
                    Model.Items.AddRange(
                    assetTypes.Select(x => new AssetsMixModeItem()
                    {
                        ItemKey = x.AssetTypeKey,
                        Title = x.Title,
                        Type = AssetFilterTypes.AssetType,
                    })
                     .OrderBy(s => s.Title)
                     .ToList());
                }

                assets = await App.Database.Assets_GetAllByTypeByPropertyKeyAsync(ParentKey, App.CurrentSettings.CurrentPropertyKey);
            }
            else
            {
                // The descendant IDs are collected once per ParentKey and reused by later
                // searches. At the top level ChildrenKeys stays null.
                if (ParentKey != null && ChildrenKeys == null)
                {
                    ChildrenKeys = new List<int>();
                    // The call fills the list it is given rather than returning a new one.
                    await App.Database.AssetTypes_GetIDsRecursiveByIDAsync(ParentKey.Value, ChildrenKeys);
                }

                assets = (await App.Database.Assets_SearchAsync(search,
                                                                App.CurrentSettings.CurrentPropertyKey,
                                                                null,
                                                                ChildrenKeys))
                                                                .OrderBy(s => s.Title)
                                                                .ToList();
            }

            // Assets carry AssetVisibleID as their barcode. In the search branch the list is
            // sorted before this point and sorted again here.
            if (assets != null && assets.Count > 0)
            {
                Model.Items.AddRange(
                assets.Select(x => new AssetsMixModeItem()
                {
                    ItemKey = x.AssetKey,
                    Title = x.Title,
                    Type = AssetFilterTypes.Asset,
                    Barcode = x.AssetVisibleID
                })
                 .OrderBy(s => s.Title)
                 .ToList());
            }

            return true;
        }

        /// <summary>
        /// This is a synchronous twin of GetModelAsync with the same branching and ordering. The
        /// search-bar handler uses it.
        /// </summary>
        public void GetModel(string search = null)
        {
            Model = new XvmAssetsMixMode();

            List<XAssetType> assetTypes = null;
            List<XAsset> assets = null;

            if (string.IsNullOrEmpty(search))
            {
                assetTypes = App.Database.AssetTypes_GetByParentID(ParentKey, App.CurrentSettings.CurrentPropertyKey);

                if (assetTypes != null && assetTypes.Count > 0)
                {
                    Model.Items.AddRange(
                    assetTypes.Select(x => new AssetsMixModeItem()
                    {
                        ItemKey = x.AssetTypeKey,
                        Title = x.Title,
                        Type = AssetFilterTypes.AssetType,
                    })
                     .OrderBy(s => s.Title)
                     .ToList());
                }

                assets = App.Database.Assets_GetAllByTypeByPropertyKey(ParentKey, App.CurrentSettings.CurrentPropertyKey);
            }
            else
            {
                if (ParentKey != null && ChildrenKeys == null)
                {
                    ChildrenKeys = new List<int>();
                    App.Database.AssetTypes_GetIDsRecursiveByID(ParentKey.Value, ChildrenKeys);
                }

                assets = App.Database.Assets_Search(search,
                                                    App.CurrentSettings.CurrentPropertyKey,
                                                    null,
                                                    ChildrenKeys)
                                                    .OrderBy(s => s.Title)
                                                    .ToList();
            }

            if (assets != null && assets.Count > 0)
            {
                Model.Items.AddRange(
                 assets.Select(x => new AssetsMixModeItem()
                 {
                     ItemKey = x.AssetKey,
                     Title = x.Title,
                     Type = AssetFilterTypes.Asset,
                     Barcode = x.AssetVisibleID
                 })
                 .OrderBy(s => s.Title)
                 .ToList());
            }
        }

        protected void SetListViewSource()
        {
            // Setting the source to null before binding Model.Items makes the ListView drop its
            // previous items first.
            this.listView.ItemsSource = null;
            this.listView.ItemsSource = Model.Items;

            if (Model.Items != null
             && Model.Items.Count > 0)
            {
                this.listView.Footer = string.Empty;
                // Only assets are counted. With 2 types and 3 assets, for example, the label reads
                // "(3)".
                this.lblResultsCount.Text = string.Format("({0})", Model.Items.Where(s => s.Type == AssetFilterTypes.Asset).Count());
            }
            else
            {
                this.listView.Footer = "No items.";
                this.lblResultsCount.Text = string.Format("(0)");
            }
        }

        public async Task<bool> SetAssetVisibleID(string scannedCode)
        {
            IsComeFromScan = true;

            await GetModelAsync(scannedCode);

            SetListViewSource();

            // The handler is detached while the scanned code is written into the search bar.
            // Otherwise setting the text would start a second search and rebind the list.
            this.searchBar.TextChanged -= SearchBar_OnTextChanged;

            this.searchBar.Text = scannedCode;

            this.searchBar.TextChanged += SearchBar_OnTextChanged;

            // A search returns only assets, so Items[0] is an asset here. With no match, the edit
            // page opens for a new asset carrying the code and the current ParentKey. With exactly
            // one match, that asset opens. With several matches, the list stays on screen for the
            // user to choose.
            if (Model.Items.Count == 0)
            {
                await Navigation.PushAsync(new Edit(scannedCode, ParentKey, null));
            }
            else
            {
                if (Model.Items.Count == 1)
                {
                    await Navigation.PushAsync(new Edit(Model.Items[0].ItemKey.Value));
                }
            }

            return true;
        }

        public async Task<bool> SetSerialNumber(string scannedCode)
        {
            throw new Exception(nameof(SetSerialNumber));
        }

        private void AnimatedStack_ChildAdded(object sender, ElementEventArgs e)
        {
            // The animation slides the newly added view from one screen width to the right back to
            // its resting position, over 400 ms with a 16 ms frame interval.
            Device.BeginInvokeOnMainThread(() =>
            {
                var deviceWidth = Application.Current.MainPage.Width;

                var parentAnimation = new Animation();
                // This animates the crumb just added.
                var childAnimation = new Animation(d => ((View)e.Element).TranslationX = d, deviceWidth, 0);

                parentAnimation.Add(0, 1, childAnimation);
                parentAnimation.Commit((View)e.Element, "RightToLeftAnimation", 16, 400);
            });
        }

        private void AddNewBreadcrumb(AssetsMixModeItem item)
        {
            var deviceWidth = Application.Current.MainPage.Width;

            // Every existing crumb is shown in normal weight and dark gray, so that only the new
            // crumb is bold black.
            for (int i = 0; i < breadcrumbStackLayout.Children.Count; i++)
            {
                var viewItem = breadcrumbStackLayout.Children[i];

                if (viewItem is Label)
                {
                    Label breadcrumbLabel = (Label)viewItem;
                    breadcrumbLabel.FontAttributes = FontAttributes.None;
                    breadcrumbLabel.TextColor = Color.DarkGray;
                }
            }

            Label label = new Label() { Text = string.Format("> {0}", item.Title) };
            // ClassId holds the item key as text. The tap handler compares against it to find this
            // crumb.
            label.ClassId = item.ItemKey.ToString();
            label.FontSize = 17;
            label.FontAttributes = FontAttributes.Bold;
            label.TextColor = Color.Black;
            // The label starts one screen width to the right, which is the starting point the
            // slide-in animation uses.
            label.TranslationX = deviceWidth;

            TapGestureRecognizer tGR = new TapGestureRecognizer();
            tGR.Tapped += (s, eA) =>
            {
                bool isRemove = false;

                List<Label> crumbLabels = new List<Label>();

                // The crumbs are copied into a separate list first, because the loop below removes
                // children from the stack layout.
                for (int i = 0; i < breadcrumbStackLayout.Children.Count; i++)
                {
                    if (breadcrumbStackLayout.Children[i] is Label)
                    {
                        crumbLabels.Add((Label)breadcrumbStackLayout.Children[i]);
                    }
                }

                for (int i = 0; i < crumbLabels.Count; i++)
                {
                    var crumb = crumbLabels[i];

                    // Every crumb after the tapped one is removed and the tapped crumb stays. For
                    // example, tapping A in "Home > A > B" removes B.
                    if (isRemove == true)
                    {
                        breadcrumbStackLayout.Children.Remove(crumb);
                    }
                    else
                    if (isRemove == false)
                    {
                        if (crumb.ClassId == item.ItemKey.ToString())
                        {
                            isRemove = true;

                            crumb.FontAttributes = FontAttributes.Bold;
                            crumb.TextColor = Color.Black;
                        }
                    }
                }

                // Going back up changes ParentKey, which resets ChildrenKeys. It then clears the
                // search and reloads the level in the same way as OnSelect.
                ParentKey = item.ItemKey;
                this.searchBar.Text = string.Empty;
                this.listView.BeginRefresh();
                this.listView.EndRefresh();
            };

            label.GestureRecognizers.Add(tGR);

            breadcrumbStackLayout.Children.Add(label);
            // The scroll is not awaited. It moves the breadcrumb bar to its end so the newest
            // crumb is visible.
            breadCrumbsScrollView.ScrollToAsync(breadcrumbStackLayout, ScrollToPosition.End, true);
        }
    }
}
