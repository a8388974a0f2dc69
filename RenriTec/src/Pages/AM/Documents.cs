/*
 * Lists the documents attached to an asset, opens or previews them, and deletes them. The list
 * comes from CurrentAsset's in-memory documents when the key is 0 and that list exists. Otherwise
 * it comes from the database, filtered by asset and property key. While the page is visible it
 * listens for "onAssetDocumentAdded" from DocumentsAdd and reloads. Tapping a document either
 * opens a link taken from its ResponseHtml or shows a preview. The preview temporarily replaces
 * the page content until the user taps its button.
 */
using PriveRa.Offline;
using RenriTec.Pages;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages.AM
{
    public partial class Documents : ContentPage
    {
        private bool _isRefreshing;
        public bool IsRefreshing
        {
            get
            {
                return _isRefreshing;
            }
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }
        private XAsset _currentAsset;
        public int AssetKey;
        /// <summary>
        /// Holds the page content while a preview replaces it. It is null when no preview is
        /// showing.
        /// </summary>
        private View preservedView;
        public XAsset CurrentAsset { get => _currentAsset; set => _currentAsset = value; }


        public Documents()
        {
            InitializeComponent();
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                IconImageSource = "notes_blue_32.png";
            }
        }

        public Documents(int id, XAsset asset) : this()
        {
            if (App.CurrentSettings != null)
            {
                if (App.CurrentSettings.CurrentUserKey > 0)
                {
                    this.ToolbarItems.Add(new ToolbarItem("Add Document", "plus.png", async () =>
                    { await Navigation.PushAsync(new DocumentsAdd(id, asset)); },
                    ToolbarItemOrder.Primary));
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        this.ToolbarItems.Add(new ToolbarItem("Add Document", null, async () =>
                        { 
                            await Navigation.PushAsync(new DocumentsAdd(id,asset)); 
                        },
                        ToolbarItemOrder.Secondary));
                    }
                    // CurrentAsset is set only when a user key above zero exists. Without one,
                    // GetModel always reads from the database.
                    CurrentAsset = asset;
                }
            }
            GetData();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            var vm = GetData();
            SetListViewSource(vm.AssetDocuments);
            listView.RefreshCommand = new Command(() => {
                listView.IsRefreshing = true;
                listView.ItemsSource = GetData().AssetDocuments;
                listView.IsRefreshing = false;
            });
            // Subscribing here and unsubscribing in OnDisappearing keeps only one handler per
            // visible page. DocumentsAdd sends this message after it stores a document.
            MessagingCenter.Subscribe<DocumentsAdd, string>(this, "onAssetDocumentAdded", (sender, arg) =>
            {
                var model = GetData();
                SetListViewSource(model.AssetDocuments);
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<DocumentsAdd, string>(this, "onAssetDocumentAdded");
        }

        public XvmAssetDocuments GetData()
        {
            var vm = GetModel(App.AssetKey);

            this.Title = string.Format("Docs ({0})", vm.AssetDocuments.Count);

            return vm;
        }

        protected void SetListViewSource(List<XAssetDocument> items)
        {

            this.listView.ItemsSource = items;
            if (items != null && items.Count > 0)
            {
                this.listView.Footer = string.Empty;
                this.listView.FooterTemplate = null;
            }
            else
            {
                this.listView.Footer = "No documents added.";
                this.listView.FooterTemplate = null;
            }
        }

        protected XvmAssetDocuments GetModel(int id)
        {
            var vm = new XvmAssetDocuments();
            // Key 0 together with an existing in-memory list selects the documents held on
            // CurrentAsset instead of the database.
            if (id == 0 && CurrentAsset!=null && CurrentAsset.AssetDocuments!=null)
            {
                vm.AssetDocuments = CurrentAsset.AssetDocuments;
            }
            else
            {
                // A missing property key becomes 0 through GetValueOrDefault.
                vm.AssetDocuments = App.Database.AssetDocuments_GetAllForAsset(App.AssetKey, App.CurrentSettings.CurrentPropertyKey.GetValueOrDefault());
            }
            return vm;
        }

        public async void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            // The event also fires with a null item when the selection is cleared.
            if (e.SelectedItem == null) return;

            XAssetDocument tapped = (XAssetDocument)e.SelectedItem;
            // Requires " href=" after the first character. DocumentsAdd stores the file name in
            // ResponseHtml, so documents added on the device take the else branch.
            if (tapped.ResponseHtml.IndexOf(" href=") > 0)
            {
                var attribute = "href";
                // Takes the first href value, either quoted or up to whitespace, and replaces
                // "dk=" plus SourceKey with "guid=" plus GUID. For example, href="/doc?dk=12" with
                // SourceKey 12 becomes "/doc?guid=" followed by the GUID.
                string finalUrl = Regex.Match(tapped.ResponseHtml, attribute + @"\s*=\s*(?:""(?<1>[^""]*)""|(?<1>\S+))").Groups[1].Value.Replace("dk=" + tapped.SourceKey.ToString(), "guid=" + tapped.GUID.ToString());
                // Matches a substring, so a Type such as "application/pdf" or "image/png"
                // qualifies.
                if (Regex.Match(tapped.Type, "pdf|image").Success)
                {
                    finalUrl += "&display=true";
                    ShowFilePreview(finalUrl);
                }
                else
                {
                    // Any other type is handed to the device to open outside the app.
                    Device.OpenUri(new Uri(finalUrl));
                }
            }
            else
            {
                // Documents with no link are previewed only if they have stored data and a pdf or
                // image type; anything else does nothing.
                if (!string.IsNullOrEmpty(tapped.DataBase64) && Regex.Match(tapped.Type, "pdf|image").Success)
                {
                    // The data URI is always labelled image/jpeg, whatever the stored Type says.
                    string url = "data:image/jpeg;base64," + tapped.DataBase64;
                    ShowFilePreview(url);
                }
            }

        }
        private void ShowFilePreview(string url)
        {
            try
            {
                this.preservedView = this.Content;

                var closePreviewButton = new Button {  Text = "All Documents", HorizontalOptions = LayoutOptions.Center };
                closePreviewButton.Clicked += ClosePreview_Clicked;

                // The URL is HTML-encoded before it goes into the src attribute, so quotes and
                // ampersands in it do not break the markup.
                var webView = new WebView { Source = new HtmlWebViewSource { Html = "<html><body><img src=\"" + WebUtility.HtmlEncode(url) + "\" width=\"100%\"/></body></html>" }, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };

                var stack = new StackLayout();
                stack.Children.Add(closePreviewButton);
                stack.Children.Add(webView);
                this.Content = stack;
            }
            catch (Exception ex)
            {
                // Failures are reported to App Center, and the page keeps whatever content it had.
                Crashes.TrackError(ex);
            }
        }
        private void ClosePreview_Clicked(object sender, EventArgs e)
        {
            // Restores only when a preview is active, then clears the saved view.
            if (preservedView != null)
            {
                this.Content = preservedView;
                preservedView = null;
            }
        }

        /// <summary>
        /// Deletes the document from the database by DocumentKey. When the key is 0 it also removes
        /// the document from a new copy of CurrentAsset's list, leaving the previous list object
        /// untouched. The list is then reloaded.
        /// </summary>
        public async void OnDocumentRemove(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            XAssetDocument item = (XAssetDocument)((Button)sender).CommandParameter;
            App.Database.AssetDocuments_Delete(item.DocumentKey);
            if (App.AssetKey == 0 && CurrentAsset!=null && CurrentAsset.AssetDocuments!=null)
            {
                CurrentAsset.AssetDocuments = new List<XAssetDocument>(CurrentAsset.AssetDocuments);
                CurrentAsset.AssetDocuments.Remove(item);
            }
            listView.BeginRefresh();
            var vm = GetData();
            SetListViewSource(vm.AssetDocuments);
            listView.EndRefresh();
        }
    }
}
