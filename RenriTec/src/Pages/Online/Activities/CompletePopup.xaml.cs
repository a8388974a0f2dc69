/*
 * Confirms that an activity is complete. The constructor fills in the labels and the default
 * next-due dates, and the user can then change the next due date and attach photos or files.
 * Complete sends the activity to the web API, and on success deletes the local record and sends a
 * grid refresh message. Attachments are collected on the Model's Documents list, and
 * pnlShowDocuments is rebuilt after each add or remove. Closing goes through page navigation on
 * iOS and through the popup stack on other platforms.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using PriveRa;
using PriveRa.Online.Models;
using ZENRIREN.XRest.Models;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RenriTec.Pages.Online.Activities {
  /// <summary>
  ///   Popup page for marking an activity as completed
  /// </summary>
  public partial class CompletePopup {
    /// <summary>
    /// Holds the same object that the constructor assigns to BindingContext, so attachments added
    /// here travel with the completion request.
    /// </summary>
    protected XActivityType Model { get; set; }

    /// <summary>
    ///   Initializes a new instance of the <see cref="CompletePopup" /> class.
    /// </summary>
    /// <param name="activity">Activity to mark as completed.</param>
    public CompletePopup(XActivityType activity) {
      InitializeComponent();
      lblLabel.Text = $"Mark \"{activity.Title}\" as completed?";
      lblCurrentDueSettings.Text = $"This activity is due every {activity.FrequencyNumber} {activity.FrequencyMeasure}(s)";
      // Always overwrites DateNextDue: it takes the suggested date, or one month from now if there
      // is none. For example, opening on 10 January with no suggestion gives 10 February.
      activity.DateNextDue = activity.DateNextDueSuggested ?? DateTime.Now.AddMonths(1);
      // Keeps an existing NextDue, otherwise falls back to the DateNextDue just computed.
      activity.NextDue = activity.NextDue ?? activity.DateNextDue;
      Model = activity;
      BindingContext = activity;
    }

    protected override void OnAppearing() {
      base.OnAppearing();
      // Clears any loading indicator still showing when the popup appears.
      Acr.UserDialogs.UserDialogs.Instance.HideLoading();
    }

    protected void OnDateCompletedSelected(object sender, DateChangedEventArgs e) {
      var boundActivity = (XActivityType)BindingContext;
      var datePicker = (DatePicker)sender;
      // A new completed date resets the next due date to the suggestion based on completion. Value
      // throws if that suggestion is null.
      boundActivity.DateNextDue = boundActivity.DateNextDueSuggestedFromCompleted;
      dNextDue.Date = boundActivity.DateNextDue.Value;
    }

    protected override void OnDisappearing() {
      base.OnDisappearing();
    }

    #region Animations

    protected virtual Task OnAppearingAnimationEnd() {
      return Content.FadeTo(0.5, 250);
    }

    protected virtual Task OnDisappearingAnimationBegin() {
      return Content.FadeTo(1, 250);
    }

    #endregion

    #region Overrided methods

    /// <summary>
    /// Returning true consumes the back press, so the popup stays open.
    /// </summary>
    protected override bool OnBackButtonPressed() {
      // Prevent hide popup
      return true;
    }

    protected override bool OnBackgroundClicked() {
      return base.OnBackgroundClicked();
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// The button stays disabled until a successful save closes the popup. On a non-Ok status the
    /// popup remains open with the loading indicator hidden.
    /// </summary>
    private async void OnComplete(object sender, EventArgs e) {

      Acr.UserDialogs.UserDialogs.Instance.ShowLoading("Saving data...");

      var button = (Button)sender;
      button.IsEnabled = false;

      var activityType = (XActivityType)BindingContext;

      // Copies the attachments collected on Model onto the object sent as the request body.
      activityType.Documents = Model.Documents;

      // Sends a PUT request with the activity as its body. For example, ActivityKey 42 gives the
      // path activities/complete/42.
      var apiResponse = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"activities/complete/{activityType.ActivityKey}"), HttpMethod.Put, this, activityType);
      if (apiResponse.Status == WebApiResponse.Statuses.Ok) {
        //RESPONSE IS A COMPLETED ACTIVITY...
        //DELETE THE OLD ACTIVITY TO SAVE SPACE...
        App.Database.ActivityType_Delete(activityType);
        // A true WeeklySchedule refreshes the weekly grid; false or null refreshes the overdue
        // grid.
        if (activityType.WeeklySchedule == true) {
          MessagingCenter.Send(this, "grid_refresh_weekly", "");
        } else {
          MessagingCenter.Send(this, "grid_refresh_overdue", "");
        }
        //close this
        try {
          // Any exception while closing is swallowed, so the button is still re-enabled and the
          // loading indicator still hidden.
          if (DeviceInfo.Platform == DevicePlatform.iOS) {
            await Navigation.PopAsync();
          } else {
            await PopupNavigation.Instance.PopAsync();
          }
        } catch (Exception) { }
        button.IsEnabled = true;
      }
      Acr.UserDialogs.UserDialogs.Instance.HideLoading();
    }

    /// <summary>
    /// Uses the same platform split as the close step in OnComplete.
    /// </summary>
    private async void OnClose(object sender, EventArgs e) {
      var button = (Button)sender;
      button.IsEnabled = false;
      if (DeviceInfo.Platform == DevicePlatform.iOS) {
        await Navigation.PopAsync();
      } else {
        await PopupNavigation.Instance.PopAsync();
      }
      button.IsEnabled = true;
    }

    private async void OnFromOriginal(object sender, EventArgs e) {
      var button = (Button)sender;
      button.IsEnabled = false;

      var boundActivity = (XActivityType)BindingContext;

      // Restores the originally suggested date. Value throws if DateNextDueSuggested is null.
      dNextDue.Date = boundActivity.DateNextDueSuggested.Value;
      button.IsEnabled = true;
    }

    private async void OnFromCompleted(object sender, EventArgs e) {
      var button = (Button)sender;
      button.IsEnabled = false;

      var boundActivity = (XActivityType)BindingContext;

      // Sets the picker to the date suggested from the completed date. Value throws if that
      // suggestion is null.
      dNextDue.Date = boundActivity.DateNextDueSuggestedFromCompleted.Value;
      button.IsEnabled = true;
    }

    private async void OnPickCamera(object sender, EventArgs e) {
      try {
        //load the camera...
        Acr.UserDialogs.UserDialogs.Instance.ShowLoading("loading camera...");
        //handle the change
        btnPickCamera.IsEnabled = false;
        // Initialize must finish before the availability checks that follow can be relied on.
        await Plugin.Media.CrossMedia.Current.Initialize();

        if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable || !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported) {
          // The early return still runs the finally block, which re-enables the button and hides
          // the loading indicator.
          DisplayAlert("No Camera", "No camera available.", "OK");
          return;
        }

        // Random.Next has an exclusive upper bound, so the name ends in a number from 1 to 98.
        var name = $"CameraImage_{new Random().Next(1, 99)}.jpg";
        Acr.UserDialogs.UserDialogs.Instance.HideLoading();
        Acr.UserDialogs.UserDialogs.Instance.ShowLoading("Saving image.....");

        var mediaFile = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions {
          PhotoSize = Plugin.Media.Abstractions.PhotoSize.Custom,
          CustomPhotoSize = 90,
          CompressionQuality = 92,
          Name = name
        });

        Acr.UserDialogs.UserDialogs.Instance.ShowLoading("Saving image...");

        if (mediaFile != null) {
          using var stream = mediaFile.GetStream();
          if (stream != null) {
            byte[] dataArray;
            var activity = Model;
            dataArray = null;
            MainThread.BeginInvokeOnMainThread(() => {
              dataArray = stream.ToByteArray();
            });
            // The stored document gets its own random name, separate from the camera file name,
            // and its bytes are kept as base64.
            var document = new XDocument($"AppImage_{new Random().Next(1, 99)}.jpg", Convert.ToBase64String(dataArray));

            activity.Documents.Add(document);
            RefreshDocumentsXAML();
          }
        }
      } catch (Exception ex) {
        await DisplayAlert("Exception Caught", ex.Message, "OK");
        Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
      } finally {
        btnPickCamera.IsEnabled = true;
        Acr.UserDialogs.UserDialogs.Instance.HideLoading();
      }
    }

    private async void OnPickDocument(object sender, EventArgs e) {
      var button = (Button)sender;
      button.IsEnabled = false;

      var activity = Model;

      // On iOS the image comes from the platform picture picker through DependencyService; other
      // platforms use the file picker, which accepts any file.
      if (DeviceInfo.Platform == DevicePlatform.iOS) {
        using var stream = await DependencyService.Get<IPicturePicker>().GetImageStreamAsync();
        if (stream != null) {
          byte[] dataArray;
          dataArray = null;
          MainThread.BeginInvokeOnMainThread(() => {
            dataArray = stream.ToByteArray();
          });
          var document = new XDocument($"AppImage_{new Random().Next(1, 99)}.jpg", Convert.ToBase64String(dataArray));

          activity.Documents.Add(document);
          RefreshDocumentsXAML();
        }
      } else {
        try {
          var file = await Plugin.FilePicker.CrossFilePicker.Current.PickFile();
          if (file != null) {
            // Unlike the image paths, this keeps the picked file's own name.
            var document = new XDocument(file.FileName, Convert.ToBase64String(file.DataArray));

            activity.Documents.Add(document);
            RefreshDocumentsXAML();
          }
        } catch (Exception ex) {
          await DisplayAlert("Exception Caught", ex.Message, "OK");
          Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
        }
      }
      button.IsEnabled = true;
    }

    private async void OnCancelDocument(object sender, EventArgs e) {
      var button = (Button)sender;
      button.IsEnabled = false;

      var activity = Model;

      var btnCancel = (Button)sender;
      // Matches by the name that RefreshDocumentsXAML stored in CommandParameter. Only the first
      // match is removed, so two documents with the same name take two taps.
      var document = activity.Documents.Where(s => s.Name == btnCancel.CommandParameter.ToString()).FirstOrDefault();

      activity.Documents.Remove(document);

      RefreshDocumentsXAML();
    }

    private void RefreshDocumentsXAML() {
      var activity = Model;
      // Rebuilds the whole panel from Documents so the displayed rows always mirror the list.
      pnlShowDocuments.Children.Clear();
      foreach (var docs in activity.Documents) {
        var stack = new StackLayout { Orientation = StackOrientation.Horizontal };
        var label = new Label { Text = docs.Name, VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.StartAndExpand };
        // Each row's trash button carries the document name, which OnCancelDocument uses to find
        // what to remove.
        var cancelButton = new Button {
          FontFamily = "FA-S",
          Text = (string)Application.Current.Resources["IconTrash"],
          CommandParameter = docs.Name,
          HorizontalOptions = LayoutOptions.End,
          HeightRequest = 40,
          WidthRequest = 50,
          BackgroundColor = Color.FromHex("#fafafa"),
          FontSize = 18,
          TextColor = Color.FromHex("#42a5bd")
        };
        cancelButton.Clicked += OnCancelDocument;
        stack.Children.Add(label);
        stack.Children.Add(cancelButton);

        pnlShowDocuments.Children.Add(stack);
      }
    }

    private void OnCloseButtonTapped(object sender, EventArgs e) {
      // Runs the base background-click handling before every popup is closed.
      base.OnBackgroundClicked();

      CloseAllPopup();
    }

    #endregion

    #region Methods

    private async void CloseAllPopup(bool animate = true) {
      // Pops the whole popup stack, not just this page.
      await PopupNavigation.PopAllAsync(animate);
    }

    #endregion
  }
}
