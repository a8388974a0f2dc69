/*
 * Shows an asset's edit form and saves it to the local database. Each constructor that takes an
 * asset stores it and sets App.AssetKey. On first appearance, or when App.AssetEditReload is set,
 * the page reloads the asset and the property's department, location and type lists from the
 * database, then binds them, which refills the pickers. Save validates the form, copies the picker
 * and entry values onto the asset, stores it with its documents and an optional audit entry, then
 * leaves the page. The activity edit page can trigger the same save through a MessagingCenter
 * message, and scans can write back the visible id or serial number.
 */
using Acr.UserDialogs;
using PriveRa.Offline;
using RenriTec.Pages.Online.Activities;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages.AM
{
    public partial class Details : ContentPage, IScannablePage
    {
        #region variables

        /// <summary>
        /// Backing field for IsComeFromScan.
        /// </summary>
        private bool _IsComeFromScan = false;
        public bool IsComeFromScan { get => _IsComeFromScan; set => _IsComeFromScan = value; }
        public string DocumentData;
        public String ScannedCode { get; set; }
        private XvmAsset _model;
        /// <summary>
        /// Set true by the id constructors and cleared on the first load in OnAppearing.
        /// </summary>
        private bool _isInitialLoad;
        /// <summary>
        /// Stays true after the first load so later appearances skip the reload, unless
        /// App.AssetEditReload asks for one.
        /// </summary>
        public bool _isAppearanceLoaded = false;
        /// <summary>
        /// Set only by the relocate constructor; when present, Save also writes an audit session
        /// entry for the asset.
        /// </summary>
        private XAssetAuditSessions CurrentAuditSession;

        protected XvmAsset Model
        {
            get => _model;
            set
            {
                _model = value;
            }
        }

        protected override async void OnAppearing()
        {
            // The reload passes the current Model.Asset, so it expects Model already set by a
            // constructor that takes an asset.
            if (!_isAppearanceLoaded || App.AssetEditReload)
            {
                Model = GetAssetModel(App.AssetKey, Model.Asset);
                chbNotInUse.IsToggled = Model.Asset.NotInUse;
                // A missing LastChecked becomes the current time and a missing LastUpdated falls
                // back to DOE, so both show a value on the form.
                Model.Asset.LastChecked = (Model.Asset.LastChecked ?? DateTime.Now);
                Model.Asset.LastUpdated = (Model.Asset.LastUpdated ?? Model.Asset.DOE);
                // Setting BindingContext runs OnBindingContextChanged, which fills the pickers
                // from this new Model.
                BindingContext = Model;
                base.OnAppearing();
                // Clears App.AssetEditReload so the next appearance does not reload again unless
                // it is set anew.
                this._isInitialLoad = App.AssetEditReload = false;
                _isAppearanceLoaded = true;
                UserDialogs.Instance.HideLoading();

            }
            // Lets the activity edit page save this asset through the same path as the Save
            // button. The subscription is removed in OnDisappearing, so it is added on every
            // appearance.
            MessagingCenter.Subscribe<Pages.Online.Activities.Edit>(this, "onEditActivitySave", async (Pages.Online.Activities.Edit sender) => await Save());
        }
        protected override void OnDisappearing()
        {
            // Removing the subscription here stops a page that is no longer shown from receiving
            // the activity page's save message.
            MessagingCenter.Unsubscribe<Pages.Online.Activities.Edit>(this, "onEditActivitySave");
        }

        /// <summary>
        /// Values from a relocate or scan flow; when not null they replace the stored asset's
        /// values in GetAssetModel.
        /// </summary>
        private string AssetVisibleID { get; set; }
        private int? LocationKey { get; set; }
        private int? AssetTypeKey { get; set; }
        private int? DepartmentKey { get; set; }

        protected XvmAsset GetAssetModel(int id, XAsset asset)
        {
            // The picker lists all come from the current property, so only that property's
            // departments, locations and types can be chosen.
            var model = new XvmAsset(asset);
            model.Departments = App.Database.XAssetDepartment_GetAll(App.CurrentSettings.CurrentPropertyKey);
            model.Locations = App.Database.XLocation_GetAll(App.CurrentSettings.CurrentPropertyKey);
            model.AssetTypes = App.Database.AssetTypes_GetAll(App.CurrentSettings.CurrentPropertyKey);
            // A nonzero id replaces the passed asset with the stored record; an id of 0 keeps the
            // passed asset.
            if (id != 0)
            {
                model.Asset = App.Database.Assets_GetByID(id);
            }
            //sets in case of relocate scanning, the new properties
            model.Asset.AssetVisibleID = this.AssetVisibleID ?? model.Asset.AssetVisibleID;
            // For example, a relocate scan that set LocationKey to 7 puts the asset in location 7
            // whatever the stored record says, while a null LocationKey keeps the stored value.
            model.Asset.LocationKey = this.LocationKey ?? model.Asset.LocationKey;
            model.Asset.AssetTypeKey = this.AssetTypeKey ?? model.Asset.AssetTypeKey;
            model.Asset.DepartmentKey = this.DepartmentKey ?? model.Asset.DepartmentKey;
            return model;
        }

        #endregion variables

        #region EVENTS

        private bool _enableSaving = true;

        #endregion EVENTS

        public Details()
        {
            InitializeComponent();
            // The newspaper icon is set only on iOS.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                this.IconImageSource = "newspaper.png";
            }
            Utils.SetToolBarAssetsEdit(this);
            var tapGestureRecognizer = new TapGestureRecognizer();
            // Tapping the serial number image opens the scanner in serial number mode with this
            // page as its target.
            tapGestureRecognizer.Tapped += async (s, e) =>
            {
                var scn = new ScanCustom(this, ScanModes.SerialNumber);
                await Navigation.PushAsync(scn);
            };
            imgSerialNumber.GestureRecognizers.Add(tapGestureRecognizer);
        }

        public Details(int id, XAsset asset) : this()
        {
            // Sets App.AssetKey as well as Model, because OnAppearing and the uniqueness check in
            // ValidateInput read the key from App.
            this.Model = new XvmAsset(asset);
            this._isInitialLoad = true;
            App.AssetKey = id;
        }

        /// <summary>
        /// Relocate entry point: sets the new visible id and location and the audit session, which
        /// GetAssetModel and Save apply.
        /// </summary>
        public Details(int id, XAsset asset, string assetVisibleId, int locationKey, XAssetAuditSessions auditSession = null) : this(id, asset)
        {
            this.Model = new XvmAsset(asset);
            this.AssetVisibleID = assetVisibleId;
            this.LocationKey = locationKey;
            this.CurrentAuditSession = auditSession;
        }

        /// <summary>
        /// Scan-to-create entry point: sets the visible id and the optional type and department for
        /// GetAssetModel to apply.
        /// </summary>
        public Details(int id, XAsset asset, string assetVisibleId, int? assetTypeKey = null, int? assetDepartmentKey = null) : this(id, asset)
        {
            this.Model = new XvmAsset(asset);
            this.AssetVisibleID = assetVisibleId;
            this.AssetTypeKey = assetTypeKey;
            this.DepartmentKey = assetDepartmentKey;
        }

        /// <summary>
        /// The button stays disabled for the whole save, so a second tap cannot start a second save
        /// while one is running.
        /// </summary>
        private async void OnSave(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            await this.Save();
            ((Button)sender).IsEnabled = true;
        }

        /// <summary>
        /// Returns false only when saving is turned off; it returns true both after a successful
        /// save and after showing validation errors.
        /// </summary>
        public async Task<bool> Save()
        {
            if (this._enableSaving)
            {
                UserDialogs.Instance.ShowLoading("Saving data...");
                this.indicator.IsRunning = indicator.IsVisible = true;
                var item = ((XvmAsset)BindingContext).Asset;
                var errors = await this.ValidateInput(item);
                // All errors are collected first; nothing is written unless the list is empty.
                if (errors.Count == 0)
                {
                    item.NotInUse = chbNotInUse.IsToggled;
                    // Cleared first so an emptied cost box removes a previous cost; ValidateInput
                    // has already checked that any text parses.
                    item.UnitCost = null;
                    if (!string.IsNullOrEmpty(txtUnitCost.Text.Trim()))
                    {
                        item.UnitCost = decimal.Parse(txtUnitCost.Text.Trim());
                    }

                    item.IsUpdated = true;
                    // ValidateInput has already rejected index 0, so an index here is at least 1
                    // and picker index n maps to Model.AssetTypes[n - 1].
                    if (this.pkrAssetTypes.SelectedIndex >= 0)
                    {
                        var assetType = Model.AssetTypes[pkrAssetTypes.SelectedIndex - 1];
                        item.AssetTypeKey = assetType.AssetTypeKey;
                        // Without a unit cost the type's default cost is used; for example
                        // quantity 4 with an empty cost and a default of 25 gives a total of 100.
                        item.TotalCostCalculated = item.Quantity * (item.UnitCost ?? App.Database.AssetType_GetFinalDefaultCost(assetType)); 
                        item.AssetTypeFullName = App.Database.AssetTypes_BuildFullName(assetType);
                    }
                    // Index 0 is the "No Department" entry added in OnBindingContextChanged, so a
                    // department from the list starts at index 1.
                    if (this.pkrDepartments.SelectedIndex > 0)
                    {
                        item.DepartmentKey = Model.Departments[pkrDepartments.SelectedIndex - 1].DepartmentKey;
                    }
                    else
                    {
                        // "No Department" clears the asset's department.
                        item.DepartmentKey = null;
                    }
                    if (this.pkrLocations.SelectedIndex > 0)
                    {
                        item.LocationKey = Model.Locations[pkrLocations.SelectedIndex - 1].LocationKey;
                        item.LocationFullName = Model.Locations[pkrLocations.SelectedIndex - 1].Name;
                    }
                    // Only a new asset, with a key of zero or below, takes the current property
                    // key.
                    if (item.AssetKey <= 0)
                    {
                        item.PropertyKey = App.CurrentSettings.CurrentPropertyKey.Value;
                    }
                    // The asset is saved before its documents, because each document needs the key
                    // this call returns as its SourceKey.
                    item.AssetKey = App.Database.Assets_Save(item);
                    if (item.AssetDocuments != null && item.AssetDocuments.Count > 0)
                    {
                        foreach (var doc in item.AssetDocuments)
                        {
                            doc.SourceKey = item.AssetKey;
                            App.Database.AssetDocuments_Save(doc, false);
                        }
                    }

                    //insert on the audit if is the case
                    if (this.CurrentAuditSession != null)
                    {
                        var record = new XAssetAuditSessionEntries() { AssetKey = item.AssetKey, AuditSessionKey = this.CurrentAuditSession.AuditSessionKey, IsUpdated = true, LastUpdated = DateTime.Now, TypeOfAction = AuditingType.Edit };
                        App.Database.AssetAuditSessionEntries_Save(record);
                    }
                    UserDialogs.Instance.HideLoading();
                    // The page closes only after a successful save; on validation errors it stays
                    // open for correction.
                    await this.Navigation.PopAsync();
                    this.indicator.IsRunning = indicator.IsVisible = false;

                    return true;
                }
                UserDialogs.Instance.HideLoading();
                // All messages are shown in one alert, one per line.
                await DisplayAlert("Missing fields", string.Join("\n", errors), "Ok");
                this.indicator.IsRunning = indicator.IsVisible = false;
                UserDialogs.Instance.HideLoading();
                return true;
            }
            else
                return false;

        }
        private async void OnCancel(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            // The button is disabled during navigation so a double tap cannot pop twice.
            await Navigation.PopAsync();
            ((Button)sender).IsEnabled = true;
        }

        private void pkrAssetTypes_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Both default-value labels are hidden first, so a type without defaults does not keep
            // the previous type's text.
            this.txtDefaultCost.IsVisible = this.txtDefaultLifeExpected.IsVisible = false;
            // Index 0 is the "Please select..." entry, so it hides the label and shows no
            // defaults.
            if (this.pkrAssetTypes.SelectedIndex > 0)
            {
                var assetType = Model.AssetTypes[pkrAssetTypes.SelectedIndex - 1];
                this.lblAssetTypeSelected.Text = App.Database.AssetTypes_BuildFullName(assetType);
                this.SetDefaultValuesByType(assetType);
                this.lblAssetTypeSelected.IsVisible = true;
            }
            else
            {
                this.lblAssetTypeSelected.Text = String.Empty;
                this.lblAssetTypeSelected.IsVisible = false;
            }
        }

        private void pkrLocations_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Same placeholder offset as the asset type picker: picker index n maps to
            // Model.Locations[n - 1].
            if (pkrLocations.SelectedIndex > 0)
            {
                var location = Model.Locations[pkrLocations.SelectedIndex - 1];
                lblLocationSelected.Text = App.Database.XLocation_BuildFullName(location);
                lblLocationSelected.IsVisible = true;
            }
            else
            {
                lblLocationSelected.IsVisible = false;
                lblLocationSelected.Text = String.Empty;
            }
        }

        /// <summary>
        /// Each label is shown only when the type has that calculated value, so a type may show
        /// one, both or neither.
        /// </summary>
        private void SetDefaultValuesByType(XAssetType currentType)
        {
            if (currentType.DefaultCostCalculated != null)
            {
                this.txtDefaultCost.IsVisible = true;
                this.txtDefaultCost.Text = string.Format("The Default price set by the Asset type is {0}", currentType.DefaultCostCalculated.Value);
            }
            if (currentType.DefaultLifeExpectedCalculated != null)
            {
                this.txtDefaultLifeExpected.IsVisible = true;
                this.txtDefaultLifeExpected.Text = string.Format("The Life Expected set by the Asset type is {0} year(s)", currentType.DefaultLifeExpectedCalculated.Value);
            }
        }

        /// <summary>
        /// Rebuilds all three pickers from Model with a placeholder at index 0, then selects the
        /// entry matching the asset's key. With no match the placeholder stays selected, which
        /// ValidateInput rejects for type and location but accepts for department.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            if (this.Model != null)
            {
                this.pkrAssetTypes.Items.Clear();
                var assetTypes = this.Model.AssetTypes;
                this.pkrAssetTypes.Items.Add("Please select...");
                this.pkrAssetTypes.SelectedIndex = 0;
                // The built full names give the picker its FullTitle text for each type.
                assetTypes = App.Database.AssetTypes_BuildFullNames(assetTypes);
                for (int i = 0; i < this.Model.AssetTypes.Count; i++)
                {
                    var assetType = assetTypes[i];
                    this.pkrAssetTypes.Items.Add(assetType.FullTitle);
                    if (assetType.AssetTypeKey == Model.Asset.AssetTypeKey)
                    {
                        // Offset by one for the placeholder, and the matching type's defaults are
                        // shown at once.
                        this.pkrAssetTypes.SelectedIndex = i + 1;
                        this.SetDefaultValuesByType(assetType);
                    }
                }
                this.pkrDepartments.Items.Clear();
                var departments = this.Model.Departments;
                this.pkrDepartments.Items.Add("No Department");
                this.pkrDepartments.SelectedIndex = 0;
                for (int i = 0; i < departments.Count; i++)
                {
                    var department = departments[i];
                    this.pkrDepartments.Items.Add(department.Name);
                    if (department.DepartmentKey == Model.Asset.DepartmentKey)
                    {
                        this.pkrDepartments.SelectedIndex = i + 1;
                    }
                }
                this.pkrLocations.Items.Clear();
                var locations = Model.Locations;
                this.pkrLocations.Items.Add("Please select...");
                this.pkrLocations.SelectedIndex = 0;
                // Full names are built so the picker shows each location's FullName.
                locations = App.Database.XLocation_BuildFullNames(locations);
                for (int i = 0; i < locations.Count; i++)
                {
                    var location = locations[i];
                    this.pkrLocations.Items.Add(location.FullName);
                    if (location.LocationKey == Model.Asset.LocationKey)
                    {
                        this.pkrLocations.SelectedIndex = i + 1;
                    }
                }
            }

            base.OnBindingContextChanged();
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, so the user sees all of them at
        /// once.
        /// </summary>
        public async Task<List<string>> ValidateInput(XAsset item)
        {
            var requiredFiledForms = new List<string>();
            if (string.IsNullOrEmpty(txtName.Text))
            {
                requiredFiledForms.Add(string.Format("Please enter title!"));
            }
            // The visible id is required and checked for uniqueness only when the property's
            // unique asset id setting is on; a null setting counts as off.
            if (App.CurrentSettings.CurrentPropertyAssetMgmtUniqueAssetID ?? false)
            {
                if (string.IsNullOrEmpty(txtAssetID.Text))
                {
                    requiredFiledForms.Add(string.Format("Please add asset visible id!"));
                }
                else if (App.Database.Assets_SearchByAssetVisibleID(App.AssetKey, txtAssetID.Text, App.CurrentSettings.CurrentPropertyKey).Count > 0)
                {
                    requiredFiledForms.Add(string.Format("The asset visible id must be unique!"));
                }
            }
            if (pkrAssetTypes.SelectedIndex == 0)
            {
                requiredFiledForms.Add(string.Format("Please select asset type!"));
            }
            if (pkrLocations.SelectedIndex == 0)
            {
                requiredFiledForms.Add(string.Format("Please select location!"));
            }
            var quantity = -1;
            // Quantity must be a whole number of zero or more; for example "3" passes while "-1"
            // or "2.5" fail.
            if (string.IsNullOrEmpty(txtQuantity.Text) || !int.TryParse(txtQuantity.Text, out quantity) || quantity < 0)
            {
                requiredFiledForms.Add(string.Format("Please enter valid quantity!"));
            }
            // An empty cost is allowed; any other text must read as a number.
            if (!string.IsNullOrEmpty(txtUnitCost.Text.Trim()) && !decimal.TryParse(txtUnitCost.Text.Trim(), out _))
            {
                requiredFiledForms.Add(string.Format("Please enter valid unit cost!"));
            }

            return requiredFiledForms;
        }

        /// <summary>
        /// Writes the scanned code both to the entry and, when a model exists, to the asset, so the
        /// form and the bound asset agree.
        /// </summary>
        public async Task<bool> SetAssetVisibleID(string scannedCode)
        {
            this.txtAssetID.Text = scannedCode;
            if (this.Model != null && this.Model.Asset != null)
            {
                this.Model.Asset.AssetVisibleID = scannedCode;
            }
            return true;
        }

        /// <summary>
        /// Unlike SetAssetVisibleID, the entry text is changed only when Model and its asset exist.
        /// </summary>
        public async Task<bool> SetSerialNumber(string scannedCode)
        {
            if (this.Model != null && this.Model.Asset != null)
            {
                this.Model.Asset.SerialNumber = this.txtSerialNo.Text = scannedCode;
            }
            return true;
        }
    }
}
