/*
 * Confirms closing an issue: it shows a sub-status picker, completion hints, a comments box and
 * attachments, then sends the updated issue to the web API. The constructor sets the status key
 * and builds an XvmIssue view model, and setting the binding context fills the pickers. Files from
 * a platform picture picker, the file picker or the camera are base64-encoded into
 * Model.Issue.Documents, and RefreshDocumentsXAML redraws the attachment rows after every change.
 * Save checks the size limit, maps the picker choice to a sub-status key and PUTs the issue. On
 * success it removes the issue from the local database and leaves the page.
 */
using Acr.UserDialogs;
using PriveRa.Online;
using ZENRIREN.XRest.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Plugin.FilePicker;
using Plugin.Media;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Microsoft.AppCenter.Crashes;

namespace RenriTec.Pages.Online.Issues
{
    public partial class Close : ContentPage
    {
        protected XvmIssue Model
        {
            get { return _model; }
            set
            {
                _model = value;
            }
        }

        private XvmIssue _model;
        public string DocumentData;

        public Close(XIssue issue, XvmIssuesList listModel)
        {
            InitializeComponent();

            lblLabel.Text = string.Format("Mark \"{0}\" as closed?", issue.Title);

            // create new viewModel from the issues and pick-lists
            issue.StatusKey = 10;

            // Only the priority, sub-status and hint lists are copied from the list model. Model
            // must be assigned before BindingContext, since OnBindingContextChanged reads it to
            // fill the pickers.
            Model = new XvmIssue
            {
                Issue = issue,
                EnablePriorities = listModel.EnablePriorities,
                Priorities = listModel.Priorities,
                EnableSubStatuses = listModel.EnableSubStatuses,
                SubStatuses = listModel.SubStatuses,
                HintsForCompletion = listModel.HintsForCompletion
            };

            // Setting this runs OnBindingContextChanged, so the pickers are filled only now.
            // InitializeComponent above must already have created them.
            BindingContext = Model;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Hides any loading dialog still open once the page becomes visible.
            UserDialogs.Instance.HideLoading();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// The button stays disabled for the whole save, so a second tap cannot start another
        /// request while one is pending.
        /// </summary>
        async void OnCloseIssue(object sender, EventArgs e)
        {
            var btn = (Button) sender;
            btn.IsEnabled = false;
            await Save();
            btn.IsEnabled = true;
        }

        /// <summary>
        /// Returns true only when validation passes and the PUT succeeds; in that case the local
        /// copy is deleted and the page is popped. On a validation failure the errors are listed in
        /// an alert. A failed PUT only hides the loading dialog and returns false, with no message
        /// from this method.
        /// </summary>
        public async Task<bool> Save()
        {
            UserDialogs.Instance.ShowLoading("Saving data...");
            indicator.IsVisible = indicator.IsRunning = true;

            var issue = ((XvmIssue) BindingContext).Issue;

            var errorList = await ValidateInput(issue);
            if (errorList.Count == 0)
            {
                // Save any pick-lists
                if (pkrSubStatuses.SelectedIndex > 0)
                {
                    // Picker index 0 is the N/A entry, so index k maps to SubStatuses[k - 1]; with
                    // keys 5 and 7, choosing index 2 stores 7. N/A keeps the issue's current key.
                    // So does a picker left empty when sub-statuses are off, which has index -1.
                    issue.SubStatusKey = Model.SubStatuses[pkrSubStatuses.SelectedIndex - 1].Key;
                }
                else
                {
                    issue.SubStatusKey = Model.Issue.SubStatusKey;
                }

                if (await SaveData(issue))
                {
                    // update local database when saving
                    App.Database.Issues_Delete(issue);

                    UserDialogs.Instance.HideLoading();
                    await Navigation.PopAsync();
                    indicator.IsVisible = indicator.IsRunning = false;

                    return true;
                }
            }
            else
            {
                UserDialogs.Instance.HideLoading();
                await DisplayAlert("Missing or incorrect fields", string.Join("\n", errorList), "Ok");
            }

            UserDialogs.Instance.HideLoading();
            indicator.IsVisible = indicator.IsRunning = false;

            return false;
        }

        /// <summary>
        /// Sends the issue object as the body of a PUT to issues/index/{IssueKey}. Any status other
        /// than Ok counts as failure.
        /// </summary>
        public async Task<bool> SaveData(XIssue issue)
        {
            // update closed issue in remote database
            var response =
                await App.WebApi.MakeApiCall(
                    App.WebApi.GenerateUri($"issues/index/{issue.IssueKey}"),
                    HttpMethod.Put, this, issue
                );

            return response.Status == WebApiResponse.Statuses.Ok;
        }

        async void OnClose(object sender, EventArgs e)
        {
            var btn = (Button) sender;
            btn.IsEnabled = false;

            // revert and return to previous screen
            await Navigation.PopAsync();

            btn.IsEnabled = true;
        }

        /// <summary>
        /// Opens a document and reads its content to byte data.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private async void OnPickDocument(object sender, EventArgs e)
        {
            // Android reads an image stream from the platform picture picker, and other platforms
            // use the general file picker. Only the file-picker path catches exceptions; it shows
            // the message and reports the exception to App Center.
            byte[] dataArray;
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                using var stream = await DependencyService.Get<IPicturePicker>().GetImageStreamAsync();

                if (stream != null)
                {
                    dataArray = null;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        dataArray = stream.ToByteArray();
                    });

                    // Random.Next(1, 99) yields 1 to 98, so the name runs from AppImage_1.jpg to
                    // AppImage_98.jpg.
                    var doc = new XDocument(string.Format("AppImage_{0}.jpg", new Random().Next(1, 99)),
                       Convert.ToBase64String(dataArray));

                    Model.Issue.Documents.Add(doc);

                    RefreshDocumentsXAML();
                }
            }
            else
            {
                try
                {
                    // A null result means no file came back, and nothing is added.
                    var fileData = await CrossFilePicker.Current.PickFile();
                    if (fileData != null)
                    {
                        // Add doc
                        var newDoc = new XDocument(fileData.FileName, Convert.ToBase64String(fileData.DataArray));
                        Model.Issue.Documents.Add(newDoc);

                        RefreshDocumentsXAML();
                    }
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Exception Caught", ex.Message, "OK");
                    Crashes.TrackError(ex);
                }
            }
        }

        /// <summary>
        /// Deletes a document attached to this issue from Model.Issue.Documents.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OnCancelDocument(object sender, EventArgs e)
        {
            var btnCancel = (Button) sender;

            // Each trash button's CommandParameter is its document's name, set in
            // RefreshDocumentsXAML. The first document with that name is removed, so same-named
            // attachments go one per tap.
            var doc = Model.Issue.Documents
                .Where(s => s.Name == btnCancel.CommandParameter.ToString()).FirstOrDefault();

            Model.Issue.Documents.Remove(doc);

            RefreshDocumentsXAML();
        }

        /// <summary>
        /// Fills the pickers from Model. It does nothing while Model is null, for example if the
        /// context changes before the constructor assigns Model.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            if (Model != null)
            {
                if (Model.EnableSubStatuses)
                {
                    pkrSubStatuses.Items.Clear();
                    var subStatuses = Model.SubStatuses;
                    // N/A takes index 0, and each sub-status sits one place after its list index.
                    // The one whose key matches the issue is preselected; otherwise N/A stays
                    // selected.
                    pkrSubStatuses.Items.Add("N/A");
                    pkrSubStatuses.SelectedIndex = 0;
                    for (int i = 0; i < subStatuses.Count; i++)
                    {
                        var subStatus = subStatuses[i];
                        pkrSubStatuses.Items.Add(subStatus.Name);
                        if (subStatus.Key == Model.Issue.SubStatusKey)
                        {
                            pkrSubStatuses.SelectedIndex = i + 1;
                        }
                    }
                }

                if (Model.EnableHints)
                {
                    pkrHints.Items.Clear();
                    var hintItems = Model.HintsForCompletion;
                    // The placeholder takes index 0, so hint i appears at index i + 1, which
                    // matches the offset in OnHintSelectedIndexChanged.
                    pkrHints.Items.Add("Pick up from list...");
                    pkrHints.SelectedIndex = 0;
                    for (int i = 0; i < hintItems.Count; i++)
                    {
                        // Add it in the list the text back to the comments box support editing
                        pkrHints.Items.Add(hintItems[i].Label);
                    }
                }
            }

            base.OnBindingContextChanged();
        }

        private void OnHintSelectedIndexChanged(object sender, EventArgs e)
        {
            var picker = (Picker)sender;

            // Index 0 is the placeholder and -1 means no selection, and both leave the comments
            // untouched. Picking index 3 copies the third hint's description into the comments
            // box, replacing any text there.
            if (picker.SelectedIndex > 0 && picker.SelectedIndex <= Model.HintsForCompletion.Count)
            {
                txtComments.Text = Model.HintsForCompletion[picker.SelectedIndex - 1].Descripption;
            }
        }

        /// <summary>
        /// Rebuilds the attachment panel from scratch after each add or remove. Each document gets
        /// one row with its name and a trash button that carries the name for OnCancelDocument.
        /// </summary>
        private void RefreshDocumentsXAML()
        {
            // Clear the attachments and rewrite it
            pnlShowDocuments.Children.Clear();
            foreach (var currentDoc in Model.Issue.Documents)
            {
                var nStackLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                var label = new Label { Text = currentDoc.Name, VerticalTextAlignment = TextAlignment.Center };
                label.HorizontalOptions = LayoutOptions.StartAndExpand;

                // The icon glyph comes from the IconTrash application resource and is drawn in the
                // FA-S font.
                var btnCancel = new Button
                {
                    FontFamily = "FA-S",
                    Text = (string)Application.Current.Resources["IconTrash"],
                    CommandParameter = currentDoc.Name
                };
                btnCancel.HorizontalOptions = LayoutOptions.End;
                btnCancel.HeightRequest = 40;
                btnCancel.WidthRequest = 50;
                btnCancel.BackgroundColor = Color.FromHex("#fafafa");
                btnCancel.FontSize = 18;
                btnCancel.TextColor = Color.FromHex("#42a5bd");
                btnCancel.Clicked += OnCancelDocument;
                nStackLayout.Children.Add(label);
                nStackLayout.Children.Add(btnCancel);
                pnlShowDocuments.Children.Add(nStackLayout);
            }
        }

        /// <summary>
        /// Sums DataArray.Length across all attachments and adds one message when the total passes
        /// 1024 * 1024 * 10 = 10,485,760 bytes; a total of exactly that still passes. No documents,
        /// or a null list, yield an empty error list, which Save treats as valid.
        /// </summary>
        public async Task<List<string>> ValidateInput(XIssue issue)
        {
            var errorList = new List<string>();

            // check insert document collection of bytes
            if (Model.Issue != null && Model.Issue.Documents != null && Model.Issue.Documents.Count > 0)
            {
                var sum = Model.Issue.Documents.Sum(s => s.DataArray.Length);
                if (sum > 1024 * 1024 * 10)
                {
                    errorList.Add(string.Format("Quota of 10MB per request exceeded. Please either remove one or more file(s) or upload smaller. "));
                }
            }

            return errorList;
        }

        /// <summary>
        /// Open camera and takes new photo.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private async void OnPickCamera(object sender, EventArgs e)
        {
            // Every exit, including the no-camera return, goes through finally, which re-enables
            // the button and hides the loading dialog.
            try
            {
                UserDialogs.Instance.ShowLoading("loading camera...");
                var btn = (Button)sender;
                btn.IsEnabled = false;
                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    await DisplayAlert("No Camera", "No camera available.", "OK");
                    return;
                }

                // The name is built before the photo is taken, so the same name goes to the camera
                // and to the attachment. The number runs from 1 to 98.
                var imageName = String.Format("CameraImage_{0}.jpg", new Random().Next(1, 99));
                UserDialogs.Instance.HideLoading();
                // iOS and Android Simulators/Emulator were too slow for some reason, hence the loading animation
                // iOS doesn't seem to need this workaround
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    // Android shows a loading dialog while the camera opens. iOS instead shows one
                    // after the photo returns, while the photo is added.
                    UserDialogs.Instance.ShowLoading("Loading...");
                }

                // With PhotoSize.Custom, CustomPhotoSize is a percentage, so the photo is scaled
                // to 90 percent of full size. CompressionQuality 92 sets the JPEG quality.
                var file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    Name = imageName,
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.Custom,
                    CustomPhotoSize = 90,
                    CompressionQuality = 92
                });

                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    UserDialogs.Instance.ShowLoading("Saving image...");
                }

                // A null file, as when no photo comes back, adds no attachment.
                if (file != null)
                {
                    // DataArray
                    using var stream = file.GetStream();
                    byte[] dataArray;

                    if (stream != null)
                    {
                        dataArray = null;
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            dataArray = stream.ToByteArray();
                        });

                        var doc = new XDocument(imageName, Convert.ToBase64String(dataArray));

                        Model.Issue.Documents.Add(doc);

                        RefreshDocumentsXAML();
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Exception Caught", ex.Message, "OK");
                Crashes.TrackError(ex);
            }
            finally
            {
                ((Button)sender).IsEnabled = true;
                UserDialogs.Instance.HideLoading();
            }
        }
    }
}
