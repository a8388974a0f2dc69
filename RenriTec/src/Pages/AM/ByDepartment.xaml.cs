/*
 * Lists the current property's assets, filtered by a department chosen in a picker and by search
 * text. Every refresh path goes through GetData: appearing, pull-to-refresh, typing, picking a
 * department and a scanned visible ID. GetData reads the picker and the search text, queries the
 * local database and stores the results sorted by title in Model.Assets. SetListViewSource then
 * shows those results and updates the footer and the count label. Picker index 0 is a placeholder,
 * so department i sits at picker index i + 1. Tapping a row or an edit button pushes the Edit page
 * for that asset's key.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Acr.UserDialogs;
using RenriTec.ViewModels.AM;
using Xamarin.Essentials;
using Xamarin.Forms;
using PriveRa.Offline;
using Plugin.Iconize;
using static Xamarin.Essentials.DeviceInfo;
using Application = Xamarin.Forms.Application;
using Button = Xamarin.Forms.Button;
using Label = Xamarin.Forms.Label;

namespace RenriTec.Pages.AM
{
    public partial class ByDepartment: ContentPage, IScannablePage
    {
        bool _IsComeFromScan;
        public bool IsComeFromScan
        {
            get
            {
                return _IsComeFromScan;
            }
            set
            {
                _IsComeFromScan = value;
            }
        }
        /// <summary>
        /// Set only while search text is being handled, so the refresh command skips its own query
        /// if the list refresh fires during a search.
        /// </summary>
        bool IsSearching;
        private XvmAssetsList _model;
        public XvmAssetsList Model
        {
            get
            {
                return _model;
            }
            set
            {
                _model = value;
            }
        }

        public ByDepartment()
        {
            InitializeComponent();

            if (DeviceInfo.Platform == DevicePlatform.iOS)
                IconImageSource = null;

            Utils.SetToolBarAssetsIndex(this);

            // Pull-to-refresh reruns the current department and search filter.
            listView.RefreshCommand = new Command(() =>
            {
                listView.IsRefreshing = true;

                if (!IsSearching)
                {
                    var model = GetData(searchBar.Text);
                    SetListViewSource(model.Assets);
                }

                listView.IsRefreshing = false;
            });
        }

        protected override void OnAppearing()
        {
            Utils.SetToolBarAssetsIndex(this);
            // A new model is built on every appearance, and departments are reloaded for the
            // current property.
            BindingContext = Model = new XvmAssetsList();
            Model.Departments = App.Database.XAssetDepartment_GetAll(App.CurrentSettings.CurrentPropertyKey);
            // The return value is not needed here, because GetData fills Model.Assets in place.
            GetData(searchBar.Text);
            BindingContext = Model;
            
            // The picker is filled only when empty, so the chosen department's picker index stays
            // set after returning from Edit.
            if (pkrSelector.Items.Count <= 0)
                SetList(Model.Departments, null);

            SetListViewSource(Model.Assets);
        }

        protected override void OnDisappearing()
        {
            
        }
        
        private void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            // A null selection (for example after deselecting) opens nothing.
            if (e.SelectedItem == null) return;
            UserDialogs.Instance.ShowLoading("loading...");
             
            var asset = (XAsset)e.SelectedItem;
            Navigation.PushAsync(new Edit(asset.AssetKey));
        }

        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            IsSearching = true;
            
            try
            {
                listView.BeginRefresh();

                var model = GetData(e.NewTextValue);
                SetListViewSource(model.Assets);

                listView.EndRefresh();
            }
            finally
            {
                IsSearching = false;
            }
        }

        /// <summary>
        /// The button is disabled until the push completes, so repeated taps cannot push several
        /// Edit pages; its CommandParameter must parse as an int asset key.
        /// </summary>
        public async void OnEdit(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading("loading...");
            
            Button btnComplete = (Button)sender;
            btnComplete.IsEnabled = false;
            
            int assetKey = int.Parse(btnComplete.CommandParameter.ToString()); 
            await Navigation.PushAsync(new Edit(assetKey));
            
            btnComplete.IsEnabled = true;
        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            IconButton btnComplete = (IconButton)sender;
            btnComplete.IsEnabled = false;
            
            // The parameter is HTML-decoded before display, and a null parameter shows an empty
            // message.
            await DisplayAlert("Info", WebUtility.HtmlDecode(btnComplete.CommandParameter == null ? string.Empty : btnComplete.CommandParameter.ToString()), "OK");
            
            btnComplete.IsEnabled = true;
        }

        private void OnSelectorIndexChanged(object sender, EventArgs e)
        {
            // Only a real department (index above 0) reruns the query and reveals pnlDesc.
            if (((Picker)sender).SelectedIndex > 0)
            {
                var model = GetData(searchBar.Text);
                SetListViewSource(model.Assets);
                
                pnlDesc.IsVisible = true;
            }
        }

        #region Data Functions

        public XvmAssetsList GetData(string search = null)
        {
            // Stays -1 when the placeholder is selected or no departments are loaded.
            int? selectedDept = -1;

            if (Model.Departments != null && Model.Departments.Count > 0 && Model.Departments.Count >= pkrSelector.SelectedIndex)
                if(pkrSelector.SelectedIndex > 0)
                {
                    // The index is shifted past the placeholder: SelectedIndex 3 reads
                    // Departments[2].
                    int? deptKey = Model.Departments.ToArray()[pkrSelector.SelectedIndex - 1].DepartmentKey;
                    var dept = App.Database.XAssetDepartment_GetByID((int)deptKey);
                    lblSelectedItem.Text = dept.Name;
                    selectedDept = deptKey;
                }

            // An empty string is passed on as null.
            if (search != null && string.IsNullOrEmpty(search))
                search = null;

            Model.Assets = App.Database.Assets_Search(search, App.CurrentSettings.CurrentPropertyKey, departmentKey: selectedDept).OrderBy(s => s.Title).ToList();
            
            // The loading indicator is hidden after each query.
            indicatorLogin.IsVisible = false;
            indicatorLogin.IsRunning = false;
            
            return Model;
        }

        protected void SetListViewSource(List<XAsset> items)
        {
            listView.ItemsSource = items;
            
            if (items != null && items.Count > 0)
                listView.Footer = string.Empty;
            else
                listView.Footer = "No assets.";
            
            // A null list counts as zero items.
            UpdateItemsCountLabels(items ?? new List<XAsset>());
        }

        /// <summary>
        /// Rebuilds the picker with the placeholder first; if itemKey matches a department, that
        /// entry is selected. For example, a match on items[1] selects index 2.
        /// </summary>
        protected void SetList(List<XAssetDepartment> items, int? itemKey)
        {
            pkrSelector.Items.Clear(); 
            pkrSelector.Items.Add("please select...");
            pkrSelector.SelectedIndex = 0; 
            
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                pkrSelector.Items.Add(item.Name);

                if (item.DepartmentKey == itemKey)
                    pkrSelector.SelectedIndex = i + 1;
            }
        }

        protected void UpdateItemsCountLabels(List<XAsset> items)
        {
            lblResultsCount.Text = $"({items.Count})";
        }
        
        #endregion
        
        #region Interface

        public async Task<bool> SetSerialNumber(string scannedCode)
        {
            throw new Exception("SetSerialNumber");
        }

        /// <summary>
        /// Puts the scanned code into the search bar and searches with it under the current
        /// department, returning true whatever the result.
        /// </summary>
        public async Task<bool> SetAssetVisibleID(string scannedCode)
        {
            searchBar.Text = scannedCode;
           
            var model = GetData(searchBar.Text);
            SetListViewSource(model.Assets);
            
            return true;
        }

        #endregion
    }
}
