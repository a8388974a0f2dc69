/*
 * Lists the notes of the asset whose key is in App.AssetKey and shows their count in the title.
 * Signed-in users get an "Add Note" toolbar item that pushes NotesAdd; Android also gets a
 * secondary-menu copy of it. NotesAdd stores the asset key in App.AssetKey, and OnAppearing
 * reloads the list each time, so a saved note appears after returning.
 */
using PriveRa.Offline;
using System;
using System.Collections.Generic;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace RenriTec.Pages.AM
{
    public partial class Notes : ContentPage
    {
        public int AssetKey;
        private bool _isRefreshing;
        /// <summary>
        /// Raises PropertyChanged, so bindings to this value update.
        /// </summary>
        public bool IsRefreshing
        {
            get
            {
                return _isRefreshing;
            }
            set
            {
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        #region Constructor and Presenter
        public Notes()
        {
            InitializeComponent();

            // Tab icon set only on iOS.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                IconImageSource = "notes_blue_32.png";
            }
        }

        public Notes(int id) : this()
        {
            if (App.CurrentSettings != null)
            {
                // The add buttons are shown only when a user key greater than 0 is set.
                if (App.CurrentSettings.CurrentUserKey != null
                 && App.CurrentSettings.CurrentUserKey > 0)
                {
                    ToolbarItems.Add(new ToolbarItem("Add Note", "plus.png", async () =>
                    {
                        // The constructor's id is passed to NotesAdd; loading the list still uses
                        // App.AssetKey.
                        await Navigation.PushAsync(new NotesAdd(id));
                    }, order: ToolbarItemOrder.Primary, 0));

                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        ToolbarItems.Add(new ToolbarItem("Add Note", null, async () =>
                        {
                            await Navigation.PushAsync(new NotesAdd(id));
                        }, order: ToolbarItemOrder.Secondary, 0));
                    }
                }
            }

            GetData();
        }

        protected override void OnAppearing()
        {
            var model = GetData();

            // Reloads on every appearance, so returning from NotesAdd shows the new note.
            SetListViewSource(model.AssetNotes);

            // Pull-to-refresh reloads through GetData, which also updates the count in the title.
            listView.RefreshCommand = new Command(() =>
            {
                listView.IsRefreshing = true;
                listView.ItemsSource = GetData().AssetNotes;
                listView.IsRefreshing = false;
            });
        }

        public XvmAssetNotes GetData()
        {
            // Reads App.AssetKey, not the AssetKey field or the constructor id.
            XvmAssetNotes model = GetModel(App.AssetKey);

            // For example, three notes give the title "Notes (3)".
            Title = $"Notes ({model.AssetNotes.Count})";

            return model;
        }

        protected void SetListViewSource(List<XAssetNotes> items)
        {
            listView.ItemsSource = items;

            if (items != null
             && items.Count > 0)
            {
                listView.Footer = string.Empty;
                listView.FooterTemplate = null;
            }
            else
            {
                listView.Footer = "No notes added.";
                listView.FooterTemplate = null;
            }
        }

        protected XvmAssetNotes GetModel(int id)
        {
            // Wraps the database notes for App.AssetKey in the view model that GetData returns.
            return new XvmAssetNotes()
            {
                AssetNotes = App.Database.AssetNotes_GetAllForAsset(App.AssetKey)
            };
        }

        #endregion Constructor and Presenter
    }
}
