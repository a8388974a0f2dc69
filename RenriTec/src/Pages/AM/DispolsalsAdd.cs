/*
 * Records a disposal of items from one asset and lowers that asset's stored quantity. The id
 * constructor sets the shared App.AssetKey, loads the asset and binds a disposal view model whose
 * Disposal object Save fills. Save checks the quantity and proceeds text first. On success it
 * copies the form into the disposal record, subtracts its quantity from the asset (not going below
 * zero), saves both, raises App.AssetEditReload and pops the page. On failure it shows one alert
 * listing every problem and keeps the page open.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Threading.Tasks;
using PriveRa.Offline;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;

namespace RenriTec.Pages.AM
{
    public partial class DispolsalsAdd : ContentPage
    {

        /// <summary>
        /// Only builds the XAML controls. Save casts BindingContext, so it relies on the id
        /// overload having set it.
        /// </summary>
        public DispolsalsAdd()
        {
            InitializeComponent();
        }

        public DispolsalsAdd(int id) : this()
        {
            // App.AssetKey is shared across pages, and Save and Disposals.GetData read it later.
            // Opening this page therefore switches the asset those pages work on.
            App.AssetKey = id;
            XAsset asset = App.Database.Assets_GetByID(App.AssetKey);
            BindingContext = new XvmAssetDisposal(asset);
            lblTitle.Text = string.Format("You are about to dispose items for \"{0}\" asset?", asset.Title);
        }

        /// <summary>
        /// The button stays disabled while Save is awaited, so a second tap cannot start another
        /// save at the same time.
        /// </summary>
        async void OnSave(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            await Save();
            ((Button)sender).IsEnabled = true;
        }

        public async Task<bool> Save()
        {
            UserDialogs.Instance.ShowLoading("Saving data...");
            var item = ((XvmAssetDisposal)BindingContext).Disposal;
            // Validation checks that quantity is a whole number above zero and that proceeds, when
            // given, are a number; the date is read unchecked below.
            var validationErrors = await ValidateInput(item);
            if (validationErrors.Count == 0)
            {


                // Empty proceeds become null, not zero; ValidateInput rejected non-numeric text.
                item.DisposalProceeds = !string.IsNullOrEmpty(txtDisposalProceeds.Text) ? decimal.Parse(txtDisposalProceeds.Text) : (decimal?)null;
                // int.Parse cannot throw here, because ValidateInput already required a whole
                // number above zero.
                item.Quantity = int.Parse(this.txtQuantity.Text);
                item.DateOfOperation = this.dateDateOfOperation.Date;
                item.Description = this.txtDescription.Text;
                item.DOE = DateTime.Now;
                item.UserKey = App.CurrentSettings.CurrentUserKey.Value;
                // Every record saved from this page gets Type 1.
                item.Type = 1;
                item.AssetKey = App.AssetKey;
                item.IsUpdated = true;
                item.PropertyKey = App.CurrentSettings.CurrentPropertyKey.Value;

                // Reads the asset again rather than using the one loaded in the constructor, so
                // the subtraction starts from the stored quantity. For example, a stored 5 minus a
                // disposal of 3 leaves 2, while 5 minus 8 gives -3 and is clamped to 0.
                var asset = App.Database.Assets_GetByID(App.AssetKey);
                var result = asset.Quantity - item.Quantity;
                if (result < 0)
                {
                    asset.Quantity = 0;
                }
                else
                {
                    asset.Quantity = result;
                }
					
                asset.IsUpdated = true;
                // The asset is saved before the disposal record.
                App.Database.Assets_Save(asset);
              
                App.Database.XAssetQuantityChanges_Save(item, false);

                UserDialogs.Instance.HideLoading();
                // App.AssetEditReload is raised only on this success path.
                App.AssetEditReload = true;


                await Navigation.PopAsync();
                return true;
            }

            UserDialogs.Instance.HideLoading();
            // The messages are joined with newlines into one alert. The page stays open so the
            // user can correct the fields.
            await DisplayAlert("Missing fields", string.Join("\n", validationErrors), "Ok");
            UserDialogs.Instance.HideLoading();
            // This path also returns true, so the result alone does not show whether the disposal
            // was stored.
            return true;
        }

        async void OnCancel(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;

            await Navigation.PopAsync();
            ((Button)sender).IsEnabled = true;


        }

        /// <summary>
        /// Returns one message per failed check, and an empty list means the input is valid. For
        /// example, "", "0", "-2" and "1.5" all fail the quantity check, while "3" passes. Proceeds
        /// are optional and are checked only when text is present.
        /// </summary>
        public async Task<List<string>> ValidateInput(XAssetQuantityChanges item)
        {
            List<string> result = new List<string>();
            
            int quantity = -1;
            if (string.IsNullOrEmpty(txtQuantity.Text) || !Int32.TryParse(txtQuantity.Text, out quantity) || quantity <= 0)
            { 
                result.Add(string.Format("Please enter valid quantity!"));
            }
            // The parsed value is discarded; Save parses the text again.
            if (!string.IsNullOrEmpty(txtDisposalProceeds.Text) && !decimal.TryParse(txtDisposalProceeds.Text, out _))
            {
                result.Add(string.Format("Please enter valid proceeds!"));
            }
            return result;
        }
    }
}
