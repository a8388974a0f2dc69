/*
 * Asks the user to confirm that one activity is complete, lets them choose the next due date and
 * attach images or files, and then sends the activity to the server. The constructor fills in
 * default due dates and binds the same activity object as both Model and BindingContext, so
 * handlers may reach it through either one. The camera and document pickers add XDocument entries
 * with base64 content to Model.Documents. RefreshDocumentsXAML then rebuilds one row per document,
 * and each row's trash button removes that entry by name. When the server accepts the PUT, the
 * activity is deleted from the local database and the page is popped.
 */
using System;
using System.Linq;
using System.Net.Http;
using Acr.UserDialogs;
using Plugin.DeviceInfo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriveRa;
using System.Collections.Generic;
using Newtonsoft.Json;
using ZENRIREN.XRest.Models;
using Plugin.Media;
using Plugin.FilePicker.Abstractions;
using Plugin.FilePicker;
using Plugin.Media.Abstractions;
using PriveRa.Online.Models;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;

namespace RenriTec.Pages.Online.Activities
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Complete : ContentPage
    {

        public Complete(XActivityType activity)
        {
            InitializeComponent();

            // With FrequencyNumber 3 and FrequencyMeasure "Month", the second label reads "This
            // activity is due every 3 Month(s)".
            lblLabel.Text = $"Mark \"{activity.Title}\" as completed?";
            lblCurrentDueSettings.Text = $"This activity is due every {activity.FrequencyNumber} {activity.FrequencyMeasure}(s)";

            // due date suggested (default), but use NextDue from server if non-null
            activity.DateNextDue = activity.DateNextDueSuggested ?? DateTime.Now.AddMonths(1);
            activity.NextDue = activity.NextDue ?? activity.DateNextDue;

            // Model and BindingContext are one instance, so documents added through Model are the
            // ones OnComplete sends.
            Model = activity;
            BindingContext = activity;
        }

        private XActivityType _model;
        protected XActivityType Model
        {
            get => _model;
            set => _model = value;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Hides any loading dialog still shown when the page appears.
            UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// Any change to the completed date resets the next-due picker to
        /// DateNextDueSuggestedFromCompleted, which replaces a date the user chose by hand. That
        /// value must be non-null, because .Value is read.
        /// </summary>
        protected void OnDateCompletedSelected(object sender, DateChangedEventArgs e)
        {
            var activityType = (XActivityType)BindingContext;

            var dCompleted = (DatePicker)sender;
            activityType.DateNextDue = activityType.DateNextDueSuggestedFromCompleted;
            dNextDue.Date = activityType.DateNextDue.Value;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
        
        private async void OnComplete(object sender, EventArgs e)
        {
            // The button stays disabled and the loading dialog stays up for the whole round trip,
            // so a second tap cannot send a duplicate PUT.
            UserDialogs.Instance.ShowLoading("Saving data...");
            ((Button)sender).IsEnabled = false;

            var activityType = (XActivityType)BindingContext;
            activityType.Documents = Model.Documents;

            // With ActivityKey 17 the route is "activities/complete/17", and the activity object,
            // documents included, is sent as the body.
            var apiRoute = $"activities/complete/{activityType.ActivityKey}";
            var apiResponse = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri(apiRoute), HttpMethod.Put, this, activityType);

            if (apiResponse.Status == WebApiResponse.Statuses.Ok)
            {
                // The local row is removed only on an Ok status. Otherwise the page stays open,
                // the button is re-enabled and the dialog is hidden, so the user can try again.
                App.Database.ActivityType_Delete(activityType);
                await Navigation.PopAsync();
            }
            ((Button)sender).IsEnabled = true;

            UserDialogs.Instance.HideLoading();
        }

        private async void OnClose(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            await Navigation.PopAsync();
            ((Button)sender).IsEnabled = true;
        }

        private async void OnFromOriginal(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            var activityType = (XActivityType)BindingContext;
            // Restores the due date suggested before completion; DateNextDueSuggested must be
            // non-null.
            dNextDue.Date = activityType.DateNextDueSuggested.Value;
            ((Button)sender).IsEnabled = true;
        }
        private async void OnFromCompleted(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            var activityType = (XActivityType)BindingContext;
            // Uses the date suggested from the completed date; it must be non-null.
            dNextDue.Date = activityType.DateNextDueSuggestedFromCompleted.Value;
            ((Button)sender).IsEnabled = true;
        }

        private async void OnPickCamera(object sender, EventArgs e)
        {
            try
            {
                UserDialogs.Instance.ShowLoading("loading camera...");
                btnPickCamera.IsEnabled = false;

                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsCameraAvailable ||
                    !CrossMedia.Current.IsTakePhotoSupported)
                {
                    // The alert is not awaited, and the return still runs the finally block, which
                    // re-enables the button and hides the dialog.
                    _ = DisplayAlert("No Camera", "No camera available.", "OK");
                    return;
                }

                // Random.Next(1, 99) yields 1 to 98, so names such as CameraImage_37.jpg can
                // repeat.
                var tempFileName = $"CameraImage_{new Random().Next(1, 99)}.jpg";

                UserDialogs.Instance.HideLoading();

                // On Android the loading dialog is shown while the camera is open; on iOS it is
                // shown only after the photo returns.
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    UserDialogs.Instance.ShowLoading("Loading...");
                }

                var file = await CrossMedia.Current.TakePhotoAsync(new
                StoreCameraMediaOptions
                {
                    Name = tempFileName,
                    PhotoSize = PhotoSize.Custom,
                    CustomPhotoSize = 90,
                    CompressionQuality = 92
                });

                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    UserDialogs.Instance.ShowLoading("Saving image...");
                }

                if (file != null)
                {
                    // The stream is disposed when this block ends.
                    using var stream = file.GetStream();
                    if (stream != null)
                    {
                        var activity = Model;
                        byte[] dataArray = null;

                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            dataArray = stream.ToByteArray();
                        });

                        // The stored name uses a second random number, so it does not match
                        // tempFileName, and two documents can share a name.
                        var doc = new XDocument(
                            $"AppImage_{new Random().Next(1, 99)}.jpg",
                            Convert.ToBase64String(dataArray)
                        );
                        // Documents must already be a list, since the code adds to it directly.
                        activity.Documents.Add(doc);
                        RefreshDocumentsXAML();
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure in the camera flow is shown to the user and also reported to App
                // Center.
                await DisplayAlert("Exception Caught", exc.Message, "OK");
                Crashes.TrackError(exc);
            }
            finally
            {
                // Runs on every path, including the early return when no camera is available.
                btnPickCamera.IsEnabled = true;
                UserDialogs.Instance.HideLoading();
            }
        }

        private async void OnPickDocument(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;

            var activity = Model;

            // iOS reads an image stream through the IPicturePicker dependency service, while other
            // platforms use the file picker and keep the picked file's own name.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                using var stream = await DependencyService.Get<IPicturePicker>().GetImageStreamAsync();
                if (stream != null)
                {
                    byte[] dataArray = null;

                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        dataArray = stream.ToByteArray();
                    });

                    var doc = new XDocument(
                        $"AppImage_{new Random().Next(1, 99)}.jpg",
                        Convert.ToBase64String(dataArray)
                    );
                    activity.Documents.Add(doc);
                    RefreshDocumentsXAML();
                }
            }
            else
            {
                // Only the file-picker branch is wrapped in exception handling.
                try
                {
                    var result = await CrossFilePicker.Current.PickFile();
                    if (result != null)
                    {
                        var doc = new XDocument(
                            result.FileName,
                            Convert.ToBase64String(result.DataArray)
                        );
                        activity.Documents.Add(doc);
                        RefreshDocumentsXAML();
                    }
                }
                catch (Exception exc)
                {
                    await DisplayAlert("Exception Caught", exc.Message, "OK");
                    Crashes.TrackError(exc);
                }
            }

            ((Button)sender).IsEnabled = true;
        }

        private async void OnCancelDocument(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;

            var activity = Model;

            var btnCancel = (Button)sender;
            // The button's CommandParameter holds the document name. When names repeat, only the
            // first matching document is removed.
            var doc = activity.Documents.Where(s => s.Name == btnCancel.CommandParameter.ToString()).FirstOrDefault();
            activity.Documents.Remove(doc);
            // Rebuilding removes the tapped button along with its row, and each remaining document
            // gets a new, enabled button.
            RefreshDocumentsXAML();
        }

        private void RefreshDocumentsXAML()
        {
            var activity = Model;
            // The panel is cleared first so that each rebuild shows exactly the current Documents
            // list.
            pnlShowDocuments.Children.Clear();
            foreach (var document in activity.Documents)
            {
                var row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };
                var lblName = new Label
                {
                    Text = document.Name,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.StartAndExpand

                };
                var btnClose = new Button
                {
                    FontFamily = "FA-S",
                    Text = (string)Application.Current.Resources["IconTrash"],
                    HorizontalOptions = LayoutOptions.End,
                    HeightRequest = 40,
                    WidthRequest = 50,
                    BackgroundColor = Color.FromHex("#fafafa"),
                    FontSize = 18,
                    TextColor = Color.FromHex("#42a5bd"),
                    CommandParameter = document.Name

                };
                // Each new button is wired to OnCancelDocument, which calls back into this method
                // after it removes a document.
                btnClose.Clicked += OnCancelDocument;
                row.Children.Add(lblName);
                row.Children.Add(btnClose);
                pnlShowDocuments.Children.Add(row);
            }
        }
    }
}
