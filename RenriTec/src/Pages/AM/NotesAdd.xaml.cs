/*
 * Form for adding a note to an asset. The constructor stores the asset key in App.AssetKey, which
 * Notes also reads, then loads the asset and binds an XvmAssetNote. Save validates the text, fills
 * in the note from the current settings and time, stores it and pops back to Notes. If validation
 * fails, an alert lists the errors and the page stays open.
 */
using Acr.UserDialogs;
using PriveRa.Offline;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace RenriTec.Pages.AM
{
    public partial class NotesAdd : ContentPage
    {
        #region Constructor and Presenter
        public NotesAdd()
        {
            InitializeComponent();
        }

        public NotesAdd(int id) : this()
        {
            // Sets the shared App.AssetKey; Save and the Notes page both read it.
            App.AssetKey = id;

            XAsset asset = App.Database.Assets_GetByID(App.AssetKey);

            BindingContext = new XvmAssetNote(asset);

            lblTitle.Text = $"You are about to add note to \"{asset.Title}\" asset?";
        }

        private async void OnSave(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;

            await Save();

            ((Button)sender).IsEnabled = true;
        }

        public async Task<bool> Save()
        {
            UserDialogs.Instance.ShowLoading("Saving data...");

            // The note object comes from the view model bound in the constructor.
            XAssetNotes item = ((XvmAssetNote)BindingContext).Note;
            List<string> validationErrors = await ValidateInput(item);

            if (validationErrors.Count == 0)
            {
                // The text is read straight from the entry, not through a binding.
                item.Text = txtDescription.Text;
                item.DOE = DateTime.Now;
                // .Value throws if the user or property key is unset; Notes offers "Add Note" only
                // when a user key above 0 is set.
                item.UserKey = App.CurrentSettings.CurrentUserKey.Value;
                item.UserFullName = App.CurrentSettings.CurrentUserFullName;
                item.AssetKey = App.AssetKey;
                item.IsUpdated = true;
                item.PropertyKey = App.CurrentSettings.CurrentPropertyKey.Value;

                App.Database.AssetNotes_Save(item, false);

                UserDialogs.Instance.HideLoading();

                // Pops back to Notes, whose OnAppearing reloads the list with the new note.
                await Navigation.PopAsync();

                return true;
            }
            else
            {
                UserDialogs.Instance.HideLoading();

                // Lists each validation message on its own line.
                await DisplayAlert("Missing fields", string.Join("\n", validationErrors), "Ok");

                UserDialogs.Instance.HideLoading();
            }

            return true;
        }

        private async void OnCancel(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;

            await Navigation.PopAsync();

            ((Button)sender).IsEnabled = true;
        }

        /// <summary>
        /// Returns error messages; an empty list means the input is valid.
        /// </summary>
        public async Task<List<string>> ValidateInput(XAssetNotes item)
        {
            var validationErrors = new List<string>();

            // Checks all entries
            if (string.IsNullOrEmpty(txtDescription.Text))
            {
                validationErrors.Add(string.Format("Please enter note text!"));
            }

            return validationErrors;
        }
        #endregion Constructor and Presenter
    }
}
