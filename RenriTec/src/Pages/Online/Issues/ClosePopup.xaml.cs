/*
 * Confirms closing one issue picked from a list. The constructor sets the issue's status key to 10
 * and wraps the issue, with the list's priorities, sub-statuses and completion hints, in an
 * XvmIssue that becomes the binding context; OnBindingContextChanged then fills the sub-status and
 * hint pickers from it. The document handlers add picked files or camera photos to the issue's
 * Documents as Base64 XDocument entries and redraw the rows. Save checks the total document size,
 * applies the chosen sub-status and PUTs the issue to the web API. On success it removes the issue
 * from the local database, asks the three issue grids to refresh and pops itself, through
 * Navigation on iOS and through PopupNavigation elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Acr.UserDialogs;
using PriveRa.Online;
using ZENRIREN.XRest.Models;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Color = Xamarin.Forms.Color;

namespace RenriTec.Pages.Online.Issues
{
    public partial class ClosePopup
    {
        public string DocumentData;

        private XvmIssue _model;
        protected XvmIssue Model { get { return _model; } set { _model = value; } }

        public ClosePopup(XIssue issue, XvmIssuesList listModel)
        {
            InitializeComponent();

            lblLabel.Text = $"Mark \"{issue.Title}\" as closed?";
            // Status key 10 is set on the caller's issue object itself, and it is what the PUT in
            // SaveData later sends.
            issue.StatusKey = 10;

            Model = new XvmIssue
            {
                Issue = issue,
                EnablePriorities = listModel.EnablePriorities,
                Priorities = listModel.Priorities,
                EnableSubStatuses = listModel.EnableSubStatuses,
                SubStatuses = listModel.SubStatuses,
                HintsForCompletion = listModel.HintsForCompletion,
            };

            // Model must be assigned before this line, because setting BindingContext runs
            // OnBindingContextChanged, which reads Model to fill the pickers.
            BindingContext = Model;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Clears any loading dialog still shown when the popup comes up.
            UserDialogs.Instance.HideLoading();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected virtual Task OnAppearingAnimationEnd()
        {
            // Dims the content to half opacity once the appearing animation ends;
            // OnDisappearingAnimationBegin returns it to full opacity.
            return Content.FadeTo(0.5);
        }
        protected virtual Task OnDisappearingAnimationBegin()
        {
            return Content.FadeTo(1);
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back button, so the popup can only be left
            // through its own buttons.
            return true;
        }

        protected override bool OnBackgroundClicked()
        {
            return base.OnBackgroundClicked();
        }

        private async void OnCloseIssue(object sender, EventArgs e)
        {
            var btnComplete = (Button)sender;
            // The button stays disabled for the whole save so a second tap cannot send a second
            // PUT; it is re-enabled whether Save returns true or false.
            btnComplete.IsEnabled = false;

            // ReSharper disable once AsyncConverter.AsyncWait
            await Save();
            btnComplete.IsEnabled = true;
        }

        public async Task<bool> Save()
        {
            // Returns true only when validation passes and the API answers Ok. Every path hides
            // the loading dialog and the indicator, but only a validation failure shows a message.
            UserDialogs.Instance.ShowLoading("Saving data...");
            indicator.IsVisible = indicator.IsRunning = true;

            var item = ((XvmIssue)BindingContext).Issue;

            var missingMessages = await ValidateInput(item);
            if (missingMessages.Count == 0)
            {
                // Picker index 0 is the "N/A" placeholder, so index n maps to SubStatuses[n - 1];
                // for example index 2 selects SubStatuses[1]. Index 0 or -1 keeps the key the
                // issue already has.
                if (pkrSubStatuses.SelectedIndex > 0)
                {
                    item.SubStatusKey = Model.SubStatuses[pkrSubStatuses.SelectedIndex - 1].Key;
                }
                else
                {
                    item.SubStatusKey = Model.Issue.SubStatusKey;
                }

                var saveResult = await SaveData(item);
                if (saveResult)
                {
                    // Once the server has the issue as closed, its local copy is removed from the
                    // cache.
                    App.Database.Issues_Delete(item);

                    // Each grid page subscribed to one of these keys reloads its list.
                    MessagingCenter.Send(this, "issue_grid_refresh_my", "");
                    MessagingCenter.Send(this, "issue_grid_refresh_all", "");
                    MessagingCenter.Send(this, "issue_grid_refresh_closed", "");

                    // On iOS the popup was pushed as a normal page, so it is popped through
                    // Navigation. The loading dialog is hidden by hand first on both paths.
                    if (Xamarin.Essentials.DeviceInfo.Platform == Xamarin.Essentials.DevicePlatform.iOS)
                    {
                        UserDialogs.Instance.HideLoading();
                        await Navigation.PopAsync();
                    }
                    else
                    {
                        UserDialogs.Instance.HideLoading();
                        await PopupNavigation.Instance.PopAsync();
                    }

                    indicator.IsVisible = indicator.IsRunning = false;
                    return true;
                }
            }
            else
            {
                UserDialogs.Instance.HideLoading();
                await DisplayAlert("Missing or incorrect fields",
                    string.Join("\n", missingMessages),
                    "Ok");
            }

            // Reached after a validation failure or a failed API call; the popup stays open so the
            // user can retry.
            UserDialogs.Instance.HideLoading();
            indicator.IsVisible = indicator.IsRunning = false;
            return false;
        }

        public async Task<bool> SaveData(XIssue issue)
        {
            // PUTs the whole issue, including status, sub-status and documents, to
            // issues/index/{IssueKey}; any status other than Ok counts as failure.
            var uri = App.WebApi.GenerateUri($"issues/index/{issue.IssueKey}");
            var apiResult = await App.WebApi.MakeApiCall(uri, HttpMethod.Put, this, issue);
            return (apiResult.Status == WebApiResponse.Statuses.Ok);
        }

        /// <summary>
        /// Dismisses without saving, using the same platform split as Save.
        /// </summary>
        private async void OnClose(object sender, EventArgs e)
        {
            var btnComplete = (Button)sender;
            btnComplete.IsEnabled = false;

            if (Xamarin.Essentials.DeviceInfo.Platform == Xamarin.Essentials.DevicePlatform.iOS)
            {
                await Navigation.PopAsync();
            }
            else
            {
                await PopupNavigation.Instance.PopAsync();
            }

            btnComplete.IsEnabled = true;
        }

        private async void OnPickDocument(object sender, EventArgs e)
        {
            // On Android the image comes from the IPicturePicker dependency service and is named
            // AppImage_ plus a random number from 1 to 98. Other platforms use the file picker and
            // keep the picked file's name.
            if (Xamarin.Essentials.DeviceInfo.Platform == Xamarin.Essentials.DevicePlatform.Android)
            {
                using var stream = await DependencyService.Get<IPicturePicker>().GetImageStreamAsync();

                // A null stream adds nothing.
                if (stream != null)
                {
                    byte[] dataArray = null;
                    Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
                    {
                        dataArray = stream.ToByteArray();
                    });
                    var item = new XDocument($"AppImage_{new Random().Next(1, 99)}.jpg",
                        Convert.ToBase64String(dataArray));
                    Model.Issue.Documents.Add(item);
                    RefreshDocumentsXAML();
                }
            }
            else
            {
                try
                {
                    var file = await Plugin.FilePicker.CrossFilePicker.Current.PickFile();
                    if (file != null)
                    {
                        var doc = new XDocument(file.FileName, Convert.ToBase64String(file.DataArray));

                        Model.Issue.Documents.Add(doc);
                        RefreshDocumentsXAML();
                    }

                }
                catch (Exception ex)
                {
                    // Picker errors are shown to the user and reported to App Center Crashes
                    // rather than propagated.
                    await DisplayAlert("Exception Caught", ex.Message, "OK");
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                }
            }
        }

        private async void OnCancelDocument(object sender, EventArgs e)
        {
            var btnCancel = (Button)sender;
            // CommandParameter holds the document name set in RefreshDocumentsXAML, so only the
            // first document with that name is removed when two share a name.
            var existingItem = Model.Issue.Documents.Where(s => s.Name == btnCancel.CommandParameter.ToString()).FirstOrDefault();
            Model.Issue.Documents.Remove(existingItem);
            RefreshDocumentsXAML();
        }

        protected override void OnBindingContextChanged()
        {
            // Both pickers are cleared first, so running this again does not duplicate entries.
            if (Model != null)
            {
                if (Model.EnableSubStatuses)
                {
                    pkrSubStatuses.Items.Clear();
                    var items = Model.SubStatuses;
                    pkrSubStatuses.Items.Add("N/A");
                    // Index 0 is the "N/A" placeholder, and selection moves to the entry whose key
                    // matches the issue's current SubStatusKey; a match at i = 0 selects index 1.
                    // With no match, "N/A" stays selected.
                    pkrSubStatuses.SelectedIndex = 0;
                    for (var i = 0; i < items.Count; i++)
                    {
                        var cur = items[i];
                        pkrSubStatuses.Items.Add(cur.Name);
                        if (cur.Key == Model.Issue.SubStatusKey)
                        {
                            pkrSubStatuses.SelectedIndex = i + 1;
                        }
                    }
                }

                if (Model.EnableHints)
                {
                    pkrHints.Items.Clear();
                    var hints = Model.HintsForCompletion;
                    // The hint picker also starts with a placeholder at index 0, so hint i sits at
                    // index i + 1.
                    pkrHints.Items.Add("Pick up from list...");
                    pkrHints.SelectedIndex = 0;
                    for (var i = 0; i < hints.Count; i++)
                    {
                        pkrHints.Items.Add(hints[i].Label);
                    }
                }
            }

            base.OnBindingContextChanged();
        }

        private void OnHintSelectedIndexChanged(object sender, EventArgs e)
        {
            var hints = (Picker)sender;
            // Index 0 is the placeholder and the upper bound keeps the index inside the list; for
            // example index 3 copies HintsForCompletion[2].Descripption into the comments box,
            // replacing its text.
            if (hints.SelectedIndex > 0 && hints.SelectedIndex <= Model.HintsForCompletion.Count)
            {
                var item = Model.HintsForCompletion[hints.SelectedIndex - 1];
                txtComments.Text = item.Descripption; 
            }
        }

        private void RefreshDocumentsXAML()
        {
            // Rebuilds every row from Documents: a name label and a trash button whose
            // CommandParameter is the document name, wired to OnCancelDocument.
            pnlShowDocuments.Children.Clear();
            foreach (var item in Model.Issue.Documents)
            {
                var stack = new StackLayout { Orientation = StackOrientation.Horizontal };
                var lbl = new Label { Text = item.Name, VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.StartAndExpand };
                var btn = new Button { FontFamily = "FA-S", Text = (string)Application.Current.Resources["IconTrash"], CommandParameter = item.Name, HorizontalOptions = LayoutOptions.End, HeightRequest = 40, WidthRequest = 50, BackgroundColor = Color.FromHex("#fafafa"), FontSize = 18, TextColor = Color.FromHex("#42a5bd") };
                btn.Clicked += OnCancelDocument;
                stack.Children.Add(lbl);
                stack.Children.Add(btn);

                pnlShowDocuments.Children.Add(stack);
            }
        }

        public async Task<List<string>> ValidateInput(XIssue issue)
        {
            var missingMessages = new List<string>();
            // The size check is the only validation, and an empty list means the input is valid.
            if (Model.Issue != null && Model.Issue.Documents != null && Model.Issue.Documents.Count > 0)
            {
                // Adds up the DataArray lengths of all documents; for example totals of 6000000
                // and 5000000 give 11000000, which is over the limit and adds the message.
                var requestSize = Model.Issue.Documents.Sum(s => s.DataArray.Length);
                
                // max allowed size is 10 MB (i.e. 10 * 1024 * 1024 = 10485760)
                if (requestSize > 10485760)
                {
                    missingMessages.Add($"Quota of 10MB per request exceeded. Please either remove one or more file(s) or upload smaller. ");
                }
            }

            return missingMessages;
        }

        private void OnCloseButtonTapped(object sender, EventArgs e)
        {
            // Runs the base background-click handling, ignores its result, then pops every popup.
            OnBackgroundClicked();
            CloseAllPopup(true);
        }


        private async void OnPickCamera(object sender, EventArgs e)
        {
            try
            {
                // The loading dialog is hidden while the camera is in use and shown again while
                // the photo is stored; the finally block hides it on every path, including the
                // no-camera return.
                UserDialogs.Instance.ShowLoading("loading camera...");
                var btnComplete = (Button)sender;
                btnComplete.IsEnabled = false;

                await Plugin.Media.CrossMedia.Current.Initialize();

                if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable || !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
                {
                    DisplayAlert("No Camera", "No camera available.", "OK");
                    return;
                }

                // The same name is given to the camera and to the XDocument, so the trash button
                // matches it.
                var imageName = $"CameraImage_{new Random().Next(1, 99)}.jpg";

                UserDialogs.Instance.HideLoading();

                var file = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.Custom,
                    CustomPhotoSize = 90,
                    CompressionQuality = 92,
                    Name = imageName
                });

                UserDialogs.Instance.ShowLoading("Saving image...");

                // A null file adds nothing.
                if (file != null)
                {

                    byte[] dataArray = null;

                    using var stream = file.GetStream();
                    if (stream != null)
                    {
                        Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
                        {
                            dataArray = stream.ToByteArray();
                        });
                        var item = new XDocument(imageName, Convert.ToBase64String(dataArray));
                        Model.Issue.Documents.Add(item);
                        RefreshDocumentsXAML();
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Exception Caught", ex.Message, "OK");
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
            finally
            {
                // The button is re-enabled on every exit path, including errors and the early
                // return.
                var btnComplete = (Button)sender;
                btnComplete.IsEnabled = true;
                UserDialogs.Instance.HideLoading();
            }
        }

        private async void CloseAllPopup(bool animate = true)
        {
            // Pops every popup on the PopupNavigation stack with animation; callers do not wait
            // for it.
            await PopupNavigation.PopAllAsync(animate);
        }
    }
}
