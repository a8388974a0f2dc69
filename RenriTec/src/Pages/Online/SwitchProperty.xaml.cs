/*
 * Builds the list of properties the user can switch to and records the chosen one as the current
 * property. GetData starts from an empty model and GetDataOnline fills it, from the API or, for
 * the water and asset apps, from the local cache. GetDataOffline then adds local asset totals to
 * those entries, and SetBindingContext wraps them in a new view model with per-app visibility
 * flags. Selecting a row saves the property to the stored settings and asks the master page to
 * render the start page for the running app.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Newtonsoft.Json;
using PriveRa.Online.Models;
using RenriTec.Pages;
using Xamarin.Forms;
using Settings = ZENRIREN.XRest.Settings;

// ReSharper disable once CheckNamespace
namespace RenriTec.Pages.Online
{
    public partial class SwitchProperty
    {
        #region Constructor

        public SwitchProperty()
        {
            InitializeComponent();
            // Binds an empty model straight away so the list has a context before the first load
            // finishes.
            SetBindingContext();
        }
        #endregion
        #region Events

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await GetData();
            // The refresh command is attached only after the first load, so pulling before then
            // does nothing.
            listView.RefreshCommand = new Command(async () =>
            {
                listView.IsRefreshing = true;
                await GetData();
                listView.IsRefreshing = false;
            });
        }

        protected void SetBindingContext(List<XMultiProp> items = null)
        {
            // A null argument becomes an empty list, so the bound MultiProps is never null.
            var model = new XvmMultiProp { MultiProps = items ?? new List<XMultiProp>() };

            model.ShowActivities = App.AppName == Settings.AppNames.xVikingPlanning;
            model.ShowAssets = App.AppName == Settings.AppNames.xVikingAssetMgmt;
            model.ShowIssues = App.AppName == Settings.AppNames.xVikingPlasant;

            //xViking Property is the only one that can have more than one app - if changed may have to show more than one.
            if (App.AppName == Settings.AppNames.xVikingWaterMgmt)
                model.ShowAssets = model.ShowIssues = model.ShowActivities = true;

            this.BindingContext = model;
        }

        private void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            var item = (XMultiProp)e.SelectedItem;
            //Save the selection to settings.
            var propSettings = App.Database.Settings_Get();
            // Key, name and asset ID are written to the stored settings record and saved together.
            propSettings.CurrentPropertyKey = item.PropertyKey;
            propSettings.CurrentPropertyName = item.Name;
            propSettings.CurrentPropertyAssetMgmtUniqueAssetID = item.AssetMgmtUniqueAssetID;
            App.Database.Settings_Save(propSettings);

            var menu = (MasterPage)Application.Current.MainPage;

            if (App.AppName == Settings.AppNames.xVikingPlanning)
                menu.RenderMenu(typeof(Pages.Online.Activities.Index));
            else if (App.AppName == Settings.AppNames.xVikingPlasant)
                menu.RenderMenu(typeof(Pages.Online.Issues.Index));
            else if (App.AppName == Settings.AppNames.xVikingAssetMgmt)
            {
                // Reads the key from App.CurrentSettings, not from the record just saved.
                // CurrentPropertyKey is nullable, and .Value needs it to hold a value.
                var syncRequired = App.Database.Sync_IsInitializationNeeded(App.CurrentSettings.CurrentPropertyKey.Value);
                if (syncRequired)
                    menu.RenderMenu(typeof(Pages.AM.Sync));
                else
                    menu.RenderMenu(typeof(Pages.AM.Index));
            }
            else
                menu.RenderMenu(typeof(Pages.Online.Switchboard));

        }
        #endregion

        public async Task<int> GetData()
        {
            // Each load starts from an empty list, so entries from an earlier load are not kept.
            var model = new XvmMultiProp { MultiProps = new List<XMultiProp>() };

            //Online Data
            await GetDataOnline(model);

            SetBindingContext(model.MultiProps);

            indicatorLogin.IsVisible = false;
            indicatorLogin.IsRunning = false;

            return 1;
        }

        public async Task<int> GetDataOnline(XvmMultiProp model)
        {
            // The planning and issues apps call the API even without a connection, because they
            // have no cached fallback. The water and asset apps read the cache only when offline.
            if (await App.WebApi.HasConnection() || App.AppName == Settings.AppNames.xVikingPlasant || App.AppName == Settings.AppNames.xVikingPlanning)
            {
                var uri = App.WebApi.GenerateUri("properties/multisite");

                var response = await App.WebApi.MakeApiCall(uri, System.Net.Http.HttpMethod.Get, this);


                // A non-Ok response leaves the list empty, and the cache is not read in that case.
                if (response.Status == WebApiResponse.Statuses.Ok)
                {

                    List<XMultiProp> xmps = JsonConvert.DeserializeObject<List<XMultiProp>>(response.ResponseContent);

                    foreach (var xmp in xmps)
                    {
                        // Every entry gets the same flags for the running app, and the water app
                        // turns on all three sections. IsAssetsAppOnly is true only for the asset
                        // app.
                        xmp.ShowActivities = App.AppName == Settings.AppNames.xVikingPlanning || App.AppName == Settings.AppNames.xVikingWaterMgmt;
                        xmp.ShowIssues = App.AppName == Settings.AppNames.xVikingPlasant || App.AppName == Settings.AppNames.xVikingWaterMgmt;
                        xmp.ShowAssets = App.AppName == Settings.AppNames.xVikingAssetMgmt || App.AppName == Settings.AppNames.xVikingWaterMgmt;
                        xmp.IsAssetsAppOnly = App.AppName == Settings.AppNames.xVikingAssetMgmt;
                        // Missing costs become 0, so the bound value is never null.
                        xmp.IssueCosts = xmp.IssueCosts ?? 0;
                    }
                    model.MultiProps.AddRange(xmps);

                    if (App.AppName == Settings.AppNames.xVikingWaterMgmt || App.AppName == Settings.AppNames.xVikingAssetMgmt)
                    {
                        //Cache it
                        App.Database.XMultiProp_DeleteAll();
                        // The cache is replaced wholesale with this response before the asset
                        // totals are added to the entries.
                        App.Database.XMultiProp_InsertAll(model.MultiProps);

                        //Offline version - get the cached data from the API Call and overwrite with offline data.
                        GetDataOffline(xmps);
                    }
                }
            }
            else if (App.AppName == Settings.AppNames.xVikingWaterMgmt || App.AppName == Settings.AppNames.xVikingAssetMgmt)
            {

                //Cached Data.
                var cachedProps = App.Database.XMultiProp_GetAll();
                // On the offline path the cached rows are shown as stored, then given fresh asset
                // totals.
                model.MultiProps.AddRange(cachedProps);

                //Offline version - get the cached data from the API Call and overwrite with offline data.
                GetDataOffline(cachedProps);
            }

            return 1;
        }

        public void GetDataOffline(List<XMultiProp> properties)
        {
            foreach (var property in properties)
            {
                // Entries are changed in place, so the objects already added to the model show the
                // new totals. A property whose asset list is null keeps its existing totals and
                // sync flags.
                var assets = App.Database.Assets_GetAll(property.PropertyKey);
                if (assets != null)
                {
                    // For example, assets with quantities 2 and 3 give an AssetsCount of 5.
                    property.AssetsCount = assets.Sum(s => s.Quantity);
                    property.AssetsTotalValue = assets.Sum(s => s.TotalCostCalculated);
                    property.AssetsInitialSyncNeeded = App.Database.Sync_IsInitializationNeeded(property.PropertyKey);
                    property.AssetsSyncNeeded = App.Database.Sync_IsNeeded(property.PropertyKey);
                }
            }

        }
    }
}
