/*
 * Adds a document to an asset from three sources: an image picker, a file picker or the camera.
 * Each source builds an XAssetDocument holding a name, the data as base64 and its size. When
 * App.AssetKey is 0 the document is added to CurrentAsset in memory; otherwise it is saved to the
 * database. The page then sends "onAssetDocumentAdded", which Documents uses to reload, and pops.
 * The constructor sets the shared App.AssetKey that these handlers and Documents read.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using Xamarin.Essentials;
using PriveRa.Offline;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Plugin.Media;
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;

namespace RenriTec.Pages.AM
{
    public partial class DocumentsAdd : ContentPage
    {
        private XAsset _currentAsset;
        public DocumentsAdd()
        {
            InitializeComponent();
        }

        public DocumentsAdd(int id, XAsset asset) : this()
        {
            App.AssetKey = id;
            CurrentAsset = asset;
            BindingContext = new XvmAssetDocument(asset);
        }

        public XAsset CurrentAsset { get => _currentAsset; set => _currentAsset = value; }

        async void OnCancel(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;

            await Navigation.PopAsync();
            ((Button)sender).IsEnabled = true;


        }

        /// <summary>
        /// Gets an image stream through the IPicturePicker dependency service. A null stream leaves
        /// the page open without adding anything. The number in the file name is drawn from 1 to
        /// 98, so names can repeat.
        /// </summary>
        async void OnPickDocumentLocal(object sender, EventArgs e)
        {
            try
            {
                string imageName = string.Format("AppAssetDocument_{0}.jpg", new Random().Next(1, 99));
                btnPickLocal.IsEnabled = false;
                // The using declaration disposes the stream when the method ends.
                using var stream = await DependencyService.Get<IPicturePicker>().GetImageStreamAsync();
                if (stream != null)
                {
                    byte[] dataArray = null;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        dataArray = stream.ToByteArray();
                    });

                    var newEntry = new XAssetDocument(App.AssetKey, App.CurrentSettings.CurrentPropertyKey.GetValueOrDefault());
                    // ResponseHtml is set to the plain file name, which contains no " href=".
                    // Documents.OnSelect therefore previews this document from its DataBase64.
                    newEntry.ResponseHtml = newEntry.Name = imageName;
                    newEntry.DataBase64 = Convert.ToBase64String(dataArray);
                    newEntry.Size = dataArray.Length;
                    // Key 0 keeps the document on CurrentAsset instead of the database, matching
                    // how Documents.GetModel reads it back.
                    if (App.AssetKey == 0)
                    {
                        CurrentAsset.AddAssetDocument(newEntry);
                    }
                    else
                    {
                        App.Database.AssetDocuments_Save(newEntry, false);
                    }

                    MessagingCenter.Send(this, "onAssetDocumentAdded", "");
                    UserDialogs.Instance.HideLoading();
                    await Navigation.PopAsync();
                }

            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
                Crashes.TrackError(ex);
            }
            finally
            {
                // Runs on success, cancel and error alike, so the button is always enabled again.
                btnPickLocal.IsEnabled = true;
            }
        }

        /// <summary>
        /// The file picker returns null when nothing is picked, and then the page stays open. The
        /// file's own name becomes the document name.
        /// </summary>
        async void OnPickDocument(object sender, EventArgs e)
        {
            try
            {
                FileData fileData = await CrossFilePicker.Current.PickFile();
                if (fileData != null)
                {
                    var newEntry = new XAssetDocument(App.AssetKey, App.CurrentSettings.CurrentPropertyKey.GetValueOrDefault());
                    newEntry.ResponseHtml = newEntry.Name = fileData.FileName;
                    newEntry.DataBase64 = Convert.ToBase64String(fileData.DataArray);
                    newEntry.Size = fileData.DataArray.Length;
                    if (App.AssetKey == 0)
                    {
                        CurrentAsset.AddAssetDocument(newEntry);
                    }
                    else
                    {
                        App.Database.AssetDocuments_Save(newEntry, false);
                    }

                    MessagingCenter.Send(this, "onAssetDocumentAdded", "");
                    UserDialogs.Instance.HideLoading();
                    await Navigation.PopAsync();
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
                Crashes.TrackError(ex);
            }
        }

        async void OnPickCamera(object sender, EventArgs e)
        {
            try
            {
                // If no camera is available, the early return still passes through finally, which
                // re-enables the button and hides this loading dialog.
                UserDialogs.Instance.ShowLoading("loading camera...");
                btnPickCamera.IsEnabled = false;
                string imageName = string.Format("CameraImage_{0}.jpg", new Random().Next(1, 99));

                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    await DisplayAlert("No Camera", "No camera available.", "OK");
                    return;
                }

                UserDialogs.Instance.HideLoading();
                // Android shows a loading dialog before the camera opens; iOS shows one only after
                // the photo comes back.
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    UserDialogs.Instance.ShowLoading("Loading...");

                }
                // In Plugin.Media, CustomPhotoSize is a percentage of the full size, here 90, and
                // CompressionQuality is 92 out of 100.
                var photo = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.Custom,
                    CustomPhotoSize = 90,
                    CompressionQuality = 92,
                    Name = imageName
                });
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    UserDialogs.Instance.ShowLoading("Saving image...");
                }
                if (photo != null)
                {

                    using (var stream = photo.GetStream())
                    {
                        if (stream != null)
                        {
                            // Gets the entire image as an array of bytes on the main thread.
                            byte[] dataArray = null;
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                dataArray = stream.ToByteArray();
                            });


                            var newEntry = new XAssetDocument(App.AssetKey, App.CurrentSettings.CurrentPropertyKey.GetValueOrDefault());
                            // The stored name uses a new random number with the "AppAssetCamera_"
                            // prefix, so it differs from the name given to the camera.
                            newEntry.ResponseHtml = newEntry.Name = string.Format("AppAssetCamera_{0}.jpg", new Random().Next(1, 99));
                            newEntry.DataBase64 = Convert.ToBase64String(dataArray);
                            newEntry.Size = dataArray.Length;
                            if (App.AssetKey == 0)
                            {
                                CurrentAsset.AddAssetDocument(newEntry);
                            }
                            else
                            {
                                App.Database.AssetDocuments_Save(newEntry, false);
                            }

                            // The message is sent only when a photo stream was read.
                            MessagingCenter.Send(this, "onAssetDocumentAdded", "");
                        }
                    }
                }
                // Runs whether or not a photo was taken, so cancelling the camera also closes this
                // page.
                await Navigation.PopAsync();
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Exception Caught", ex.Message, "OK");
                Crashes.TrackError(ex);
            }
            finally
            {
                btnPickCamera.IsEnabled = true;
                UserDialogs.Instance.HideLoading();
            }
        }
    }
}
