/*
 * Lets the user browse the current property's assets by department, drilling down through a
 * breadcrumb trail, filtering with the search bar, or finding an asset by a scanned code. Changing
 * the level (selecting a department or tapping a breadcrumb) sets ParentKey and calls
 * BeginRefresh, which runs the RefreshCommand; that command reloads Model through GetModelAsync
 * and then rebinds the list with SetListViewSource. Typing in the search bar instead reloads
 * synchronously through GetModel. ParentKey, Model and the IsSearching flag are shared by all
 * these paths, so every reload reflects the current level and search text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.Iconize;
using PriveRa.Offline;
using RenriTec.ViewModels.AM;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages.AM
{
   public partial class ByDepartmentMix : ContentPage, IScannablePage
   {
      /// <summary>
      /// Set while the search handler runs, so that the RefreshCommand fired by its BeginRefresh
      /// does not reload over the results the handler has just loaded.
      /// </summary>
      private bool IsSearching;

      #region String fields
      #endregion
      #region Bool fields
      private bool _IsComeFromScan;
      #endregion
      #region DateTime fields
      #endregion
      #region Nullable Int fields
      private int? _ParentKey;
      #endregion
      #region List fields
      List<int> ChildrenKeys;
      #endregion
      #region Model
      XvmAssetsMixMode _model = new XvmAssetsMixMode();
      #endregion
      #region Accessors
      public bool IsComeFromScan
      {
         get { return _IsComeFromScan; }
         set { _IsComeFromScan = value; }
      }
      public int? ParentKey
      {
         get { return _ParentKey; }
         // Moving to another level discards ChildrenKeys along with the old parent.
         set { _ParentKey = value; ChildrenKeys = null; }
      }
      public XvmAssetsMixMode Model
      {
         get { return _model; }
         set { _model = value; }
      }
      #endregion
      #region Constructor
      public ByDepartmentMix()
      {
         InitializeComponent();
         Model = new XvmAssetsMixMode();
         // The root crumb has a null key, so tapping it sets ParentKey back to null, the only
         // level at which departments are listed.
         AddNewBreadcrumb(new AssetsMixModeItem
         {
            ItemKey = null,
            Title = "Home",
            Type = AssetFilterTypes.Department,
         });
         BindingContext = new XvmAssetsMixMode();
         // ListView.BeginRefresh runs this command, so every BeginRefresh in the page reloads the
         // current level with the current search text, unless a search is in progress.
         listView.RefreshCommand = new Command(async () =>
         {
            listView.IsRefreshing = true;

            if (!IsSearching)
            {
               await GetModelAsync( searchBar.Text);
               SetListViewSource();
            }
            listView.IsRefreshing = false;
         });
      }
      #endregion
      #region Menu items events
     
      /// <summary>
      /// BeginRefresh fires the async RefreshCommand without waiting for it, so EndRefresh and
      /// HideLoading can run before the data arrives; the command clears IsRefreshing itself when
      /// it finishes.
      /// </summary>
      protected override async void OnAppearing()
      {
         UserDialogs.Instance.ShowLoading("loading...");
         await Task.Delay(500);
         Utils.SetToolBarAssetsIndex(this);
         listView.BeginRefresh(); //we need to create the rows first
         listView.EndRefresh();

         UserDialogs.Instance.HideLoading();
      }
      protected override void OnDisappearing()
      {
      }
      #endregion
      #region ListView events and methods

      /// <summary>
      /// Reloads only when the text is emptied, grows to 3 or more characters, or shrinks but stays
      /// at 3 or more. For example, "ab" to "abc" searches, "a" to "ab" leaves the list as it is,
      /// and "abc" to "ab" clears the bar.
      /// </summary>
      private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
      {
         IsSearching = true;
         try
         {
            listView.BeginRefresh();
            if ((e.NewTextValue?? string.Empty).Length == 0
                  || ((e.OldTextValue?? string.Empty).Length < (e.NewTextValue?? string.Empty).Length && (e.NewTextValue?? string.Empty).Length >= 3))
            {
               GetModel( e.NewTextValue);
               SetListViewSource();
            }
            else if ((e.OldTextValue?? string.Empty).Length > (e.NewTextValue?? string.Empty).Length)
            {
               if ((e.NewTextValue?? string.Empty).Length <= 2)
               {
                  // Clearing the text raises TextChanged again with empty text, which takes the
                  // first branch and reloads the unfiltered level.
                  if ((e.NewTextValue?? string.Empty).Length > 0)
                     searchBar.Text = string.Empty;
               }
               else
               {
                  GetModel(e.NewTextValue);
                  SetListViewSource();
               }
            }
            listView.EndRefresh();
         }
         finally
         {
            // Cleared in finally so that an exception during loading cannot leave refreshes
            // blocked for good.
            IsSearching = false;
         }

      }

      /// <summary>
      /// Only assets open an editor; any other item becomes the new level. Clearing the search text
      /// triggers a reload through TextChanged, and BeginRefresh then reloads the same level again
      /// through the command.
      /// </summary>
      private async void OnSelect(object sender, SelectedItemChangedEventArgs e)
      {
         if (e.SelectedItem == null) return;
         AssetsMixModeItem menuItem = (AssetsMixModeItem)e.SelectedItem;
         if (menuItem.Type == AssetFilterTypes.Asset)
         {
            UserDialogs.Instance.ShowLoading("loading...");
            await Navigation.PushAsync(new Edit((int)menuItem.ItemKey));
         }
         else
         {
            AddNewBreadcrumb(menuItem);
            ParentKey = menuItem.ItemKey;
            searchBar.Text = string.Empty;
            listView.BeginRefresh();
            listView.EndRefresh();
         }
      }

      /// <summary>
      /// The button stays disabled while the alert is open, so repeated taps cannot stack dialogs;
      /// its CommandParameter holds HTML-encoded text that is decoded for display.
      /// </summary>
      public async void OnInfoClicked(object sender, EventArgs e)
      {
         IconButton btnComplete = (IconButton)sender;
         btnComplete.IsEnabled = false;
         await DisplayAlert("Info", WebUtility.HtmlDecode((btnComplete.CommandParameter ?? string.Empty).ToString()), "OK");
         btnComplete.IsEnabled = true;
      }
      /// <summary>
      /// Builds a new Model on every call. Without a search term, departments sorted by name come
      /// first, but only at the top level; they are followed by the assets under ParentKey sorted
      /// by title. With a term, only matching assets within ParentKey are listed. It always returns
      /// true.
      /// </summary>
      public async Task<bool> GetModelAsync(string search = null)//find the allows per current filter values
      {
         Model = new XvmAssetsMixMode();
         List<XAssetDepartment> departments = null;
         List<XAsset> assetRecords = null;
         if (string.IsNullOrEmpty(search))
         {
            if (ParentKey == null)
            {
               departments = await App.Database.XAssetDepartment_GetAllAsync(App.CurrentSettings.CurrentPropertyKey);

               if (departments != null && departments.Count > 0)
               {
                  Model.Items.AddRange(departments.Select(x => new AssetsMixModeItem
                  {
                     ItemKey = x.DepartmentKey,
                     Title = x.Name,
                     Type = AssetFilterTypes.Department,
                  }).OrderBy(s => s.Title).ToList());
               }
            }

            assetRecords = await App.Database.Assets_GetAllByDepartmentByPropertyKeyAsync(ParentKey, App.CurrentSettings.CurrentPropertyKey);
         }
         else
         {
            assetRecords = await App.Database.Assets_SearchAsync(search, App.CurrentSettings.CurrentPropertyKey, null, null, ParentKey, null);//search within department or brand
            assetRecords = assetRecords.OrderBy(s => s.Title).ToList();
         }
         if (assetRecords != null && assetRecords.Count > 0)
         {
            Model.Items.AddRange(assetRecords.Select(x => new AssetsMixModeItem
            {
               ItemKey = x.AssetKey,
               Title = x.Title,
               Type = AssetFilterTypes.Asset,
               Barcode = x.AssetVisibleID,
            }).OrderBy(s => s.Title).ToList());
         }
         return true;
      }
      /// <summary>
      /// Synchronous counterpart of GetModelAsync, used by the search handler, with the same
      /// ordering and top-level department rule.
      /// </summary>
      public void GetModel(string search = null)//find the allows per current filter values
      {
         Model = new XvmAssetsMixMode();
         List<XAssetDepartment> departments = null;
         List<XAsset> assetRecords = null;
         if (string.IsNullOrEmpty(search))
         {
            if (ParentKey == null)
            {
               departments = App.Database.XAssetDepartment_GetAll(App.CurrentSettings.CurrentPropertyKey);

               if (departments != null && departments.Count > 0)
               {
                  Model.Items.AddRange(departments.Select(x => new AssetsMixModeItem
                  {
                     ItemKey = x.DepartmentKey,
                     Title = x.Name,
                     Type = AssetFilterTypes.Department,
                  }).OrderBy(s => s.Title).ToList());
               }
            }

            assetRecords = App.Database.Assets_GetAllByDepartmentByPropertyKey(ParentKey, App.CurrentSettings.CurrentPropertyKey);
         }
         else
         {
            assetRecords = App.Database.Assets_Search(search, App.CurrentSettings.CurrentPropertyKey, null, null, ParentKey);//search within department or brand
            assetRecords = assetRecords.OrderBy(s => s.Title).ToList();
         }
         if (assetRecords != null && assetRecords.Count > 0)
         {
            Model.Items.AddRange(assetRecords.Select(x => new AssetsMixModeItem
            {
               ItemKey = x.AssetKey,
               Title = x.Title,
               Type = AssetFilterTypes.Asset,
               Barcode = x.AssetVisibleID,
            }).OrderBy(s => s.Title).ToList());
         }
      }
      /// <summary>
      /// The count shows assets only. For example, 3 departments and 2 assets display "(2)", while
      /// the footer is cleared because the list is not empty.
      /// </summary>
      protected void SetListViewSource()
      {
         // set null first cos this breaks the view refresh
         listView.ItemsSource = null;
         listView.ItemsSource = Model.Items.AsEnumerable();
         if (Model.Items != null && Model.Items.Count > 0)
         {
            listView.Footer = string.Empty;
            lblResultsCount.Text = string.Format("({0})", Model.Items.Where(s => s.Type == AssetFilterTypes.Asset).Count());
         }
         else
         {
            listView.Footer = "No items.";
            lblResultsCount.Text = string.Format("(0)");
         }
      }
      #endregion
      #region Scanned events
      /// <summary>
      /// Loads the matches for a scanned visible ID. The handler is detached while the code is
      /// placed in the search bar, so its length rules do not run a second search. No match opens
      /// Edit to create an item with that code under the current level. A single match opens that
      /// asset, and since a search lists assets only, ItemKey is an asset key. With several matches
      /// the page stays on the filtered list.
      /// </summary>
      public async Task<bool> SetAssetVisibleID(string scannedCode)
      {
         IsComeFromScan = true;
         await GetModelAsync(scannedCode);
         SetListViewSource();
         searchBar.TextChanged -= SearchBar_OnTextChanged;
         searchBar.Text = scannedCode;
         searchBar.TextChanged += SearchBar_OnTextChanged;
         if (Model.Items.Count == 0)
         {
            await Navigation.PushAsync(new Edit(scannedCode, null, ParentKey));//create item
         }
         else if (Model.Items.Count == 1)
         {
            await Navigation.PushAsync(new Edit((int)Model.Items[0].ItemKey));
         }

         return true;
      }
      public async Task<bool> SetSerialNumber(string scannedCode)
      {
         throw new Exception("SetSerialNumber");
      }
      #endregion
      #region Others
      /// <summary>
      /// Slides each added child from one page width to the right back to its normal position, over
      /// 400 ms at a 16 ms frame rate. New breadcrumb labels start at that same offset.
      /// </summary>
      private void AnimatedStack_ChildAdded(object sender, ElementEventArgs e)
      {
         Device.BeginInvokeOnMainThread(() =>
         {
            var deviceWidth = Application.Current.MainPage.Width;
            var parentAnimation = new Animation();
            var rightAnimation = new Animation(
                v =>
                {
                   ((View)e.Element).TranslationX = v;
                }, deviceWidth, 0, 
                Easing.Linear);


            parentAnimation.Add(0, 1, rightAnimation);
            parentAnimation.Commit((View)e.Element, "RightToLeftAnimation", 16,400);
         });
      }

      /// <summary>
      /// Dims the existing labels and appends a bold crumb whose ClassId holds the item key.
      /// </summary>
      private void AddNewBreadcrumb(AssetsMixModeItem item)
      {
         var deviceWidth = Application.Current.MainPage.Width;


         for (int i = 0; i < breadcrumbStackLayout.Children.Count; i++)
         {
            var breadcrumb = breadcrumbStackLayout.Children[i];
            if (breadcrumb is Label)
            {
               var label = (Label)breadcrumb;
               label.FontAttributes = FontAttributes.None;
               label.TextColor = Color.DarkGray;
            }
         }

         var newLabel = new Label
         {

            Text = string.Format("> {0}", item.Title),
            ClassId = item.ItemKey.ToString(),
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.Black,
            TranslationX = deviceWidth,
         };
         var gesture = new TapGestureRecognizer();
         // The tap handler re-highlights the first label whose ClassId matches this crumb's key
         // and removes every label after it. For example, tapping A in "Home > A > B" drops B and
         // reloads level A.
         gesture.Tapped += (s, eA) =>
         {
            var found = false;
            List<Label> labels = new List<Label>();
            for (int i = 0; i < breadcrumbStackLayout.Children.Count; i++)
            {
               if (breadcrumbStackLayout.Children[i] is Label)
               {
                  labels.Add((Label)breadcrumbStackLayout.Children[i]);
               }
            }

            for (int i = 0; i < labels.Count; i++)
            {
               var label = labels[i];
               if (found)
               {
                  breadcrumbStackLayout.Children.Remove(label);
               }
               else
               {
                  if (!found)
                  {
                     if (label.ClassId == item.ItemKey.ToString())
                     {
                        found = true;
                        label.FontAttributes = FontAttributes.Bold;
                        label.TextColor = Color.Black;
                     }
                  }
               }
            }
            ParentKey = item.ItemKey;
            listView.BeginRefresh();
            listView.EndRefresh();
         };
         newLabel.GestureRecognizers.Add(gesture);
         breadcrumbStackLayout.Children.Add(newLabel);
         // Not awaited; it scrolls the trail to its end so the newest crumb is visible.
         breadCrumbsScrollView.ScrollToAsync(breadcrumbStackLayout, ScrollToPosition.End, true);
      }
      #endregion
      #region methods with delegates
      #endregion
   }
}
