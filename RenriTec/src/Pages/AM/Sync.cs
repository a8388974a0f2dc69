/*
 * Shows, for the current property, how many locally changed assets, notes, documents, disposals
 * and audits are waiting to go to the server, and lets the user send them, open the asset list or
 * wipe local asset data. LoadPageData reads the pending rows from App.Database and binds an
 * XvmSync view model plus a list of StatisticItem rows. It runs on every appearance and again
 * after a clear. OnSyncClicked packs the pending objects, posts them to "assets/index", stores the
 * server's reply locally, then opens Index or a SyncReport depending on whether the reply lists
 * assets that were not synced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using PriveRa.Offline;
using PriveRa.Offline.Models;
using RenriTec.Pages.Online;
using RenriTec.ViewModels.AM;
using Xamarin.Forms;

namespace RenriTec.Pages.AM
{
    using MasterPage = RenriTec.Pages.Online.MasterPage;

    public partial class Sync : ContentPage
    {
        public Sync()
        {
            InitializeComponent();
            Utils.SetToolBarAssetsSync(this);
        }

        protected override void OnAppearing()
        {
            // Runs each time the page is shown, so the counts refresh after returning from other
            // pages.
            LoadPageData();
        }

        /// <summary>
        /// Needs CurrentPropertyKey to be set, because reading .Value on an empty nullable throws
        /// InvalidOperationException.
        /// </summary>
        protected void LoadPageData()
        {
            // get sync details
            List<XAsset>              assets          = App.Database.Assets_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value);
            List<XAssetNotes>         notes           = App.Database.AssetNotes_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value);
            List<XAssetDocument>      docs            = App.Database.AssetDocuments_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value);
            List<XAssetQuantityChanges> disposals     = App.Database.XAssetQuantityChanges_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value);
            List<XAssetAuditSessions> audits = App.Database.AssetAuditSessions_GetAllForSyncByPropertyKey(App.CurrentSettings.CurrentPropertyKey.Value);
            List<XSync>                syncs           = App.Database.Sync_GetAll(App.CurrentSettings.CurrentPropertyKey.Value);

            // build sync view model
            XvmSync viewModel = new XvmSync(App.CurrentSettings, syncs, assets, notes, disposals, docs);

            // Counts the statistic rows actually added, so the list can be sized to fit them.
            int listItemCount = 0;

            // add stats entity stats
            if (assets.Count(s => s.IsUpdated) > 0)
            {
                // The row appears only if some asset is flagged IsUpdated, but both counts run
                // over every returned asset, split by key. A key of zero or below means the server
                // has not assigned one yet, so the asset counts as new. Example: keys -1, 0 and 42
                // give CountNew 2 and CountUpdated 1.
                viewModel.Items.Add(new StatisticItem { Name = "Assets", CountNew = assets.Count(s => s.AssetKey <= 0), CountUpdated = assets.Count(s => s.AssetKey > 0) });
                listItemCount++;
            }

            if (notes.Count(s => s.IsUpdated) > 0)
            {
                // Notes, documents, disposals and audits only report new items: CountNew is their
                // IsUpdated count and CountUpdated stays 0.
                viewModel.Items.Add(new StatisticItem { Name = "Notes", CountNew = notes.Count(s => s.IsUpdated), CountUpdated = 0 });
                listItemCount++;
            }

            if (docs.Count(s => s.IsUpdated) > 0)
            {
                viewModel.Items.Add(new StatisticItem { Name = "Documents", CountNew = docs.Count(s => s.IsUpdated), CountUpdated = 0 });
                listItemCount++;
            }

            if (disposals.Count(s => s.IsUpdated) > 0)
            {
                viewModel.Items.Add(new StatisticItem { Name = "Disposals", CountNew = disposals.Count(s => s.IsUpdated), CountUpdated = 0 });
                listItemCount++;
            }

            if (audits.Count(s => s.IsUpdated) > 0)
            {
                viewModel.Items.Add(new StatisticItem { Name = "Audits", CountNew = audits.Count(s => s.IsUpdated), CountUpdated = 0 });
                listItemCount++;
            }

            listView.ItemsSource = viewModel.Items;
            // Uses 60 units per row. For example, pending assets and notes give 2 rows and a
            // height of 120. With nothing pending the list collapses to 0.
            listView.HeightRequest = 60 * listItemCount;

            // Bound after Items is filled, so the page and the list share the same populated
            // collection.
            this.BindingContext = viewModel;

        }

        /// <summary>
        /// As an async void handler, its exceptions are caught by the outer try, so none escape to
        /// the UI thread. The button stays disabled until the finally block, which blocks a second
        /// sync while one is running.
        /// </summary>
        async void OnSyncClicked(object sender, EventArgs e)
        {
            try
            {
                // disable
                ((Button)sender).IsEnabled = false;

                // process
                if (await App.WebApi.HasConnection())
                {
                    // gather data
                    UserDialogs.Instance.HideLoading();
                    // Hiding first replaces any loading dialog already shown with the new message.
                    UserDialogs.Instance.ShowLoading($"gathering data...");
                    XvmAssetSync model;
                    try
                    {
                        // Packing failures get their own message. The early return still passes
                        // through the outer finally, which hides the loader and re-enables the
                        // button a second time.
                        model = App.Database.GetAssetObjectsForSync(false);
                    }
                    catch (Exception ex)
                    {
                        // error packing
                        await DisplayAlert("Packing problem", "The app is not able to pack assets for syncornisation.", "OK");
                        // store with app center
                        Crashes.TrackError(ex);
                        // eof
                        UserDialogs.Instance.HideLoading();
                        ((Button)sender).IsEnabled = true;
                        return;
                    }

                    // send
                    UserDialogs.Instance.HideLoading();
                    UserDialogs.Instance.ShowLoading($"Syncing with server...");
                    WebApiResponse res = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri("assets/index"), HttpMethod.Post, this, model, false);

                    // The reply body is read only on success. The server's reply then replaces the
                    // model that was sent and is saved as the new local state.
                    if (res.Response.IsSuccessStatusCode)
                    {
                        // save server data
                        UserDialogs.Instance.ShowLoading($"Saving data...");
                        string content = await res.Response.Content.ReadAsStringAsync();
                        model = JsonConvert.DeserializeObject<XvmAssetSync>(content);

                        // store data
                        App.Database.SaveAssetSyncModel(model);

                        // check for not synced
                        if (model.AssetsNotSynced != null && model.AssetsNotSynced.Count > 0)
                        {
                            // there are some not synced
                            bool proceed = await DisplayAlert("Synchronisation report", $"Synchronisation completed with warnings - {model.AssetsNotSynced.Count} asset(s) are partially or not updated", "Continue", "Show me the list");
                            // DisplayAlert returns true for the accept button ("Continue") and
                            // false for "Show me the list".
                            if (proceed)
                            {
                                // go to index
                                ((MasterPage)Application.Current.MainPage).RenderMenu(typeof(Index), null);
                            }
                            else
                            {
                                // go to list of not synced
                                await this.Navigation.PushAsync(new SyncReport(new NotSynced()));
                            }
                        }
                        else
                        {
                            // go to index
                            ((MasterPage)Application.Current.MainPage).RenderMenu(typeof(Index), null);
                        }
                    }
                    // A refused post was already reported by MakeApiCall with the server's reason.
                }
                else await DisplayAlert("No internet connection", "Please check your internet connection and try again", "OK");
            }
            catch (Exception ex)
            {
                // store with app center
                Crashes.TrackError(ex);
                // Unexpected errors anywhere in the sync are reported to App Center before the
                // alert. The finally block then clears the loader.
                await DisplayAlert("Unknown error had occured", "Please contact Every support team", "OK");
            }
            finally
            {
                // enable
                UserDialogs.Instance.HideLoading();
                ((Button)sender).IsEnabled = true;
            }
        }

        /// <summary>
        /// Contains no await. The cast assumes the main page is the MasterPage and throws
        /// InvalidCastException otherwise.
        /// </summary>
        async void OnViewAssetsClicked(object sender, EventArgs e)
        {
            ((MasterPage)Application.Current.MainPage).RenderMenu(typeof(Index), null);
        }

        async void OnClearDataClicked(object sender, EventArgs e)
        {
            // Returns true only when "Delete" is chosen, so cancelling leaves the data untouched.
            bool proceed = await DisplayAlert("Delete all your assets related data?", "Warning: This will delete all your assets related data on this device", "Delete", "Cancel");

            if (proceed)
            {
                App.Database.ClearAssetData();
                // Reloads the counts so the page reflects the emptied database.
                LoadPageData();
                // The menu's "Assets" goes back to opening Sync until the next first sync.
                ((MasterPage)Application.Current.MainPage).RenderMenu(typeof(Sync), null);
            }
        }
    }
}
