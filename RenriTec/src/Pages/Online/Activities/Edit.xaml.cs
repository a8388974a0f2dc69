/*
 * Edits one activity type in a Xamarin.Forms page. The constructor binds a placeholder object and
 * sets the header. The first OnAppearing fetches the activity and its lookup lists from the web
 * API, then rebinds to the fetched activity, so OnBindingContextChanged can fill the pickers. Save
 * validates the entries, copies picker, switch and text values onto the bound activity, then sends
 * it with SaveData and closes the page on success. The attachment handlers add images as base64
 * documents to Model.Activity.Documents and rebuild the list shown on screen. The flags
 * _isInitialLoad, _isAppearanceLoaded and _enableSaving control when loading, recalculation and
 * saving may run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;

using Acr.UserDialogs;
using PriveRa.Online.Models;
using Newtonsoft.Json;
using ZENRIREN.XRest.Models;
using Plugin.Connectivity;
using System.Linq;
using System.Net.Http;
using Xamarin.Essentials;
using Microsoft.AppCenter.Crashes;
using Plugin.Media.Abstractions;
using Plugin.Media;

namespace RenriTec.Pages.Online.Activities
{
    public partial class Edit : ContentPage
    {
        public string DocumentData;
        /// <summary>
        /// Holds the deserialized API response: the activity plus its lists of users, categories,
        /// suppliers and due time periods. It stays null until a load succeeds, which is why
        /// OnBindingContextChanged checks it before filling pickers.
        /// </summary>
        XvmActivityType _model = null;
        protected XvmActivityType Model
        {
            get { return _model; }
            set { _model = value; }
        }

        /// <summary>
        /// Set in the constructor and cleared only after the first successful load. While it is
        /// true, the frequency handlers do nothing, so change events raised while the pickers and
        /// entries are being filled do not recompute the next due date.
        /// </summary>
        private bool _isInitialLoad;
        /// <summary>
        /// Makes the fetch run only once per page instance, so coming back to this page from
        /// another page keeps the user's edits instead of reloading.
        /// </summary>
        private bool _isAppearanceLoaded;

        /// <summary>
        /// Cleared when the load fails. Save then returns false without touching the activity or
        /// the API.
        /// </summary>
        private bool _enableSaving = true;
        /// <summary>
        /// Sent as the lkey query value by SaveData. When it is null, string.Format writes an empty
        /// value.
        /// </summary>
        private int? IssueKey = null;
        /// <summary>
        /// Zero means a new activity. The same key is used in the GET and in the save URL.
        /// </summary>
        private int ActivityTypeKey;
        public Edit(int id, string activityTitle = null, int? issuesKey = null, string issueTitle = null)
        {
            _isInitialLoad = true;
            InitializeComponent();

            ActivityTypeKey = id;

            // Placeholder so bindings have a target before the real activity arrives. Model is
            // still null at this point, so the binding-context change does not fill any pickers.
            var activity = new XActivityTypeEdit(App.CurrentSettings.CurrentUserKey.Value);
            BindingContext = activity;

            var tapArchiveGestureRecognizer = new TapGestureRecognizer();
            // Each tap flips the visibility of both the label and the additions section, so one
            // always shows and the other hides.
            tapArchiveGestureRecognizer.Tapped += (s, e) => {
                lblEtc.IsVisible = !lblEtc.IsVisible;
                dAdditions.IsVisible = !dAdditions.IsVisible;
            };
            lblEtc.GestureRecognizers.Add(tapArchiveGestureRecognizer);

            if (id == 0)
            {
                Title = "New Activity";
            }
            else
            {
                // Existing activities get their toolbar from Utils; new ones only get a title.
                Utils.SetToolBarOnlineActivity(this, ActivityTypeKey, activityTitle);
            }

            // Only present when the page is opened from an issue. The label tells the user the
            // saved activity will be linked to that issue.
            if (issuesKey != null)
            {
                IssueKey = issuesKey;

                lblLinkedIssue.IsVisible = true;
                lblLinkedIssue.Text = string.Format(@"link to ""{0}"" issue", issueTitle);
            }
        }

        protected override async void OnAppearing()
        {
            if (!_isAppearanceLoaded)
            {
                UserDialogs.Instance.ShowLoading("loading...");

                var vmActivityTypeEdit = new XvmActivityType();
                vmActivityTypeEdit.Activity = new XActivityTypeEdit();

                // A key of 0 is also requested, so a new activity still gets its lookup lists from
                // the server.
                var webApiResult = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri(string.Format("activities/index/{0}", ActivityTypeKey)), HttpMethod.Get, this);
                if (webApiResult.Status == WebApiResponse.Statuses.Ok)
                {
                    Model = JsonConvert.DeserializeObject<XvmActivityType>(webApiResult.ResponseContent);
                    // NotifySupplier is stored as an integer flag, where 1 means on. The other
                    // three are compared with == true, so null maps to off.
                    chbNotifySupplier.IsToggled = Model.Activity.NotifySupplier == 1 ? true : false;
                    chbWeekly.IsToggled = Model.Activity.WeeklySchedule == true ? true : false;
                    chbMandatory.IsToggled = Model.Activity.Statutory == true ? true : false;
                    chbArchive.IsToggled = Model.Activity.Archived == true ? true : false;
                    txtDescription.Text = Model.Activity.Description;

                }
                else
                {
                    // On failure the placeholder binding stays and _isAppearanceLoaded stays
                    // false, so the next appearance retries the load. This return also comes
                    // before the MessagingCenter subscription, so no message-driven save is
                    // registered.
                    _enableSaving = false;
                    UserDialogs.Instance.HideLoading();
                    return;
                }

                //Set next due if one exists on open
                vmActivityTypeEdit.Activity.NextDue = vmActivityTypeEdit.Activity.NextDue == null ? vmActivityTypeEdit.Activity.DOE : vmActivityTypeEdit.Activity.NextDue;
                // vmActivityTypeEdit is a fresh object, so its NextDue is normally null and falls
                // back to its DOE. A fetched activity with no NextDue takes that value.
                Model.Activity.NextDue = Model.Activity.NextDue == null ? vmActivityTypeEdit.Activity.NextDue : Model.Activity.NextDue;

               // Rebinding raises OnBindingContextChanged, which now sees a non-null Model and
               // fills the pickers. This must follow the Model assignment, and _isInitialLoad is
               // still true, so picker events raised here skip the frequency recalculation.
               BindingContext = Model.Activity;
               base.OnAppearing();

                _isInitialLoad = false;
                _isAppearanceLoaded = true;
                // A load that succeeds after a failed one enables saving again.
                _enableSaving = true;

                UserDialogs.Instance.HideLoading();
            }

            // Save is triggered through MessagingCenter as well as by the save button. The
            // subscription is removed in OnDisappearing, so it is added on every appearance.
            MessagingCenter.Subscribe<Edit>(this, "onEditActivitySave", async (sender) => {
                await Save();
            });
        }

        /// <summary>
        /// Removes the handler added in OnAppearing, so a save message sent while this page is
        /// hidden does not save it.
        /// </summary>
        protected override void OnDisappearing()
        {
            MessagingCenter.Unsubscribe<Edit>(this, "onEditActivitySave");
        }

        /// <summary>
        /// Picker index 0 counts as the open status, and any later index counts as completed. For a
        /// completed status it shows the completed panel and suggests a next due date from today.
        /// Example: frequency text "3" and measure "Week(s)" become "week", giving today plus 21
        /// days.
        /// </summary>
        protected void setStatusPanelsVisibility()
        {
            var activity = (XActivityTypeEdit)BindingContext;
            if (pkrStatuses.SelectedIndex > 0)//complete
            {
                //frequency number
                int freqNumber = (int)(activity.FrequencyNumber ?? 1);
                // int.TryParse sets the out value to 0 when parsing fails, which replaces the
                // model default. The zero check below then turns empty or invalid text, and an
                // explicit 0, into 1.
                int.TryParse(txtFrequencyNumber.Text, out freqNumber);
                if (freqNumber == 0)
                {
                    freqNumber = 1;
                }

                //frequency measure
                string freqMeasure = string.Empty;
                if (pkrActFrequency.Items.Count > 0 && pkrActFrequency.SelectedIndex >= 0)
                {
                    // Picker items carry a "(s)" suffix, so "Month(s)" is reduced to "Month"
                    // before the lowercase switch below.
                    freqMeasure = Model.DueTimePeriods.Where(s => s == pkrActFrequency.Items[pkrActFrequency.SelectedIndex]).FirstOrDefault().Replace("(s)", "");
                }

                dCompleted.IsVisible = true;
                dActOpened.IsVisible = !dCompleted.IsVisible;

                // This shows the frequency values currently stored on the bound activity, not the
                // ones just parsed from the controls.
                lblCurrentDueSettings.Text = string.Format("This activity is due every {0} {1}(s)", activity.FrequencyNumber, activity.FrequencyMeasure);

                //suggested next due
                DateTime nextDue = DateTime.Now;
                switch (freqMeasure.ToLower())
                {
                    case "day":
                        nextDue = DateTime.Now.AddDays(freqNumber);
                        break;
                    case "week":
                        nextDue = DateTime.Now.AddDays(7 * freqNumber);
                        break;
                    case "year":
                        nextDue = DateTime.Now.AddYears(freqNumber);
                        break;
                    // Any other measure, including the empty string when no frequency is selected,
                    // is treated as months.
                    default:
                        nextDue = DateTime.Now.AddMonths(freqNumber);
                        break;
                }
                // Both the model and the completed-panel date picker get the suggestion; Save
                // later reads the picker.
                activity.DateNextDue = nextDue;
                dateDateNextDue.Date = nextDue;
            }
            else
            {
                dActOpened.IsVisible = true;
                dCompleted.IsVisible = !dActOpened.IsVisible;
            }
        }

        protected void setSupplierPanelsVisibility()
        {
            // Index 0 is the "none selected..." placeholder added in OnBindingContextChanged. A
            // real supplier shows the supplier grid; otherwise the free-text contractor field is
            // shown.
            if (pkrMySuppliers.SelectedIndex > 0)
            {
                grSuppliers.IsVisible = true;
                txtCurrentContractor.IsVisible = false;
            }
            else
            {
                txtCurrentContractor.IsVisible = true;
                grSuppliers.IsVisible = false;
            }
        }


        #region generic
        private void OnSupplierSelectedIndexChanged(object sender, EventArgs e)
        {
            setSupplierPanelsVisibility();
        }
        private void OnStatusSelectedIndexChanged(object sender, EventArgs e)
        {
            setStatusPanelsVisibility();
        }
        private async void OnSave(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            await Save();
            ((Button)sender).IsEnabled = true;
        }

        /// <summary>
        /// Returns false only when saving is disabled after a failed load. Validation errors and a
        /// failed API call also return true, but the page stays open. Only a successful save closes
        /// the page.
        /// </summary>
        public async Task<bool> Save()
        {
            if (_enableSaving)
            {
                UserDialogs.Instance.ShowLoading("Saving data...");
                indicator.IsVisible = indicator.IsRunning = true;

                //Build
                var activityType = (XActivityTypeEdit)BindingContext;
                var validationResults = await ValidateInput(activityType);
                if (validationResults.Count == 0)
                {
                    // Maps the displayed status name back to its key through the local database.
                    activityType.StatusKey = App.Database.Statuses_GetByName(pkrStatuses.Items[pkrStatuses.SelectedIndex]).StatusKey;

                    // Index 0 is the "Please select..." placeholder, so choosing it keeps the
                    // existing category.
                    if (pkrCategories.SelectedIndex > 0)
                    {
                        activityType.CategoryKey = (Model.Categories.Where(s => s.Name == pkrCategories.Items[pkrCategories.SelectedIndex]).FirstOrDefault()).CategoryKey;
                    }
                    else
                    {
                        activityType.CategoryKey = Model.Activity.CategoryKey;
                    }

                    // Picking a supplier clears the free-text contractor. Having none clears the
                    // supplier link and its notification fields. Later steps then set
                    // NotifySupplier from the switch again and can refill the notify measure and
                    // number from their controls.
                    if (pkrMySuppliers.SelectedIndex > 0)
                    {
                        activityType.SupplierPropertyConnectionKey = (Model.Suppliers.Where(s => s.CompanyName == pkrMySuppliers.Items[pkrMySuppliers.SelectedIndex]).FirstOrDefault()).SupplierPropertyConnectionKey;
                        activityType.CurrentContractor = null;
                    }
                    else
                    {
                        activityType.SupplierPropertyConnectionKey = null;
                        activityType.NotifySupplier = null;
                        activityType.NotifyNumber = null;
                        activityType.NotifyMeasure = null;
                    }


                    if (pkrAssignTo.SelectedIndex >= 0)
                    {
                        // Users appear by email in the picker, so the owner is found by matching
                        // that email.
                        activityType.OwnerKey = (Model.Users.Where(s => s.Email == pkrAssignTo.Items[pkrAssignTo.SelectedIndex]).FirstOrDefault()).UserKey;
                    }
                    if (pkrActFrequency.SelectedIndex >= 0)
                    {
                        activityType.FrequencyMeasure = Model.DueTimePeriods.Where(s => s == pkrActFrequency.Items[pkrActFrequency.SelectedIndex]).FirstOrDefault().Replace("(s)", "");
                    }
                    if (pkrNotifyMeasure.SelectedIndex >= 0)
                    {
                        activityType.NotifyMeasure = Model.DueTimePeriods.Where(s => s == pkrNotifyMeasure.Items[pkrNotifyMeasure.SelectedIndex]).FirstOrDefault().Replace("(s)", "");
                    }

                    activityType.NotifySupplier = (chbNotifySupplier.IsToggled == true ? 1 : 0);
                    activityType.WeeklySchedule = chbWeekly.IsToggled;
                    activityType.Statutory = chbMandatory.IsToggled;
                    activityType.Archived = chbArchive.IsToggled;

                    // ValidateInput has already rejected non-integer text in both fields, so
                    // int.Parse only receives text that parses. Empty fields leave the current
                    // values unchanged.
                    if (!string.IsNullOrEmpty(txtNotifyNumber.Text))
                    {
                        activityType.NotifyNumber = int.Parse(txtNotifyNumber.Text);
                    }
                    if (!string.IsNullOrEmpty(txtFrequencyNumber.Text))
                    {
                        activityType.FrequencyNumber = int.Parse(txtFrequencyNumber.Text);
                    }

                    activityType.Description = txtDescription.Text;
                    // The open-status date picker supplies NextDue. A completed status below
                    // overwrites it with the completed panel's next due date.
                    activityType.NextDue = dateNextDue.Date;

                    if (pkrStatuses.SelectedIndex > 0)
                    {
                        activityType.DateComepleted = dateDateComepleted.Date;
                        activityType.DateNextDue = dateDateNextDue.Date;
                        activityType.NextDue = activityType.DateNextDue;
                    }

                    //Dispatch
                    var response = await SaveData(activityType);
                    // On failure this branch is skipped, and control falls through to hide the
                    // indicators with the page still open.
                    if (response == true)
                    {
                        UserDialogs.Instance.HideLoading();
                        await Navigation.PopAsync();
                        indicator.IsVisible = indicator.IsRunning = false;
                        return true;
                    }
                }
                else
                {
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert("Missing fields", string.Join("\n", validationResults), "Ok");
                }
                indicator.IsVisible = indicator.IsRunning = false;

                UserDialogs.Instance.HideLoading();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pops without saving. Edits already pushed into the bound activity by bindings leave with
        /// the page.
        /// </summary>
        private async void OnCancel(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            await Navigation.PopAsync();
            ((Button)sender).IsEnabled = true;
        }

        /// <summary>
        /// Uses the suggestion computed by the activity model from its completion date, and copies
        /// it into both the model and the next-due picker.
        /// </summary>
        protected void OnDateCompletedSelected(object sender, DateChangedEventArgs e)
        {
            var activity = (XActivityTypeEdit)BindingContext;
            DatePicker picker = (DatePicker)sender;
            
            //suggested next due
            activity.DateNextDue = activity.DateNextDueSuggestedFromCompleted;
            dateDateNextDue.Date = (DateTime)activity.DateNextDue;
        }

        /// <summary>
        /// Text that does not parse leaves the previous FrequencyNumber in place. The measure is
        /// refreshed from the picker, and then the model's suggested next due date is shown on the
        /// picker.
        /// </summary>
        protected void OnFrequencyNumberChanged(object sender, TextChangedEventArgs args)
        {
            if (!_isInitialLoad)
            {
                var activity = (XActivityTypeEdit)BindingContext;

                int frequencyNumber;
                if (!string.IsNullOrEmpty(txtFrequencyNumber.Text) && int.TryParse(txtFrequencyNumber.Text, out frequencyNumber))
                {
                    activity.FrequencyNumber = frequencyNumber;
                }

                if (pkrActFrequency.SelectedIndex >= 0)
                {
                    activity.FrequencyMeasure = Model.DueTimePeriods.Where(s => s == pkrActFrequency.Items[pkrActFrequency.SelectedIndex]).FirstOrDefault().Replace("(s)", "");
                }
                dateDateNextDue.Date = (DateTime)activity.DateNextDueSuggestedFromCompleted;
            }
        }

        /// <summary>
        /// Same recalculation as OnFrequencyNumberChanged, triggered when the frequency measure
        /// picker changes.
        /// </summary>
        protected void OnFrequencyMeasureIndexChanged(object sender, EventArgs args)
        {
            if (!_isInitialLoad)
            {
                var activity = (XActivityTypeEdit)BindingContext;

                int frequencyNumber;
                if (!string.IsNullOrEmpty(txtFrequencyNumber.Text) && int.TryParse(txtFrequencyNumber.Text, out frequencyNumber))
                {
                    activity.FrequencyNumber = frequencyNumber;
                }

                if (pkrActFrequency.SelectedIndex >= 0)
                {
                    activity.FrequencyMeasure = Model.DueTimePeriods.Where(s => s == pkrActFrequency.Items[pkrActFrequency.SelectedIndex]).FirstOrDefault().Replace("(s)", "");
                }
                dateDateNextDue.Date = (DateTime)activity.DateNextDueSuggestedFromCompleted;
            }
        }

        /// <summary>
        /// Runs once for the constructor's placeholder, when Model is null and it does nothing, and
        /// again after the load. Each picker is rebuilt from Model and preselects the entry that
        /// matches the activity's stored key or measure. Categories and suppliers default to their
        /// index-0 placeholder when nothing matches.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            if (Model != null)
            {
                pkrAssignTo.Items.Clear();
                var users = Model.Users;
                for (int i = 0; i < users.Count; i++)
                {
                    var obj = users[i];
                    pkrAssignTo.Items.Add(obj.Email);
                    if (obj.UserKey == Model.Activity.OwnerKey)
                    {
                        pkrAssignTo.SelectedIndex = i;
                    }
                }

                pkrStatuses.Items.Clear();
                var statuses = App.Database.Statuses_All();
                for (int i = 0; i < statuses.Count; i++)
                {
                    var obj = statuses[i];
                    pkrStatuses.Items.Add(obj.StatusName);
                    // Compares against the bound activity's status, which after the load is
                    // Model.Activity.
                    if (obj.StatusKey == ((XActivityTypeEdit)BindingContext).StatusKey)
                    {
                        pkrStatuses.SelectedIndex = i;
                    }
                }

                pkrCategories.Items.Clear();
                var categories = Model.Categories;
                pkrCategories.Items.Add("Please select...");
                pkrCategories.SelectedIndex = 0;
                for (int i = 0; i < categories.Count; i++)
                {
                    var obj = categories[i];
                    pkrCategories.Items.Add(obj.Name);
                    if (obj.CategoryKey == Model.Activity.CategoryKey)
                    {
                        // Offset by one because the placeholder occupies index 0.
                        pkrCategories.SelectedIndex = i + 1;
                    }
                }

                // Looks the picker up by name inside its grid.
                var pkrActFrequency = grActFrequencies.FindByName<Picker>("pkrActFrequency");
                pkrActFrequency.Items.Clear();
                var frequencies = Model.DueTimePeriods;
                for (int i = 0; i < frequencies.Count; i++)
                {
                    var obj = frequencies[i];
                    pkrActFrequency.Items.Add(obj);
                    // The stored measure has no "(s)" suffix, so each item is stripped before
                    // comparing.
                    if (obj.Replace("(s)", "") == Model.Activity.FrequencyMeasure)
                    {
                        pkrActFrequency.SelectedIndex = i;
                    }
                }

                var pkrNotifyMeasure = grSuppliers.FindByName<Picker>("pkrNotifyMeasure");
                pkrNotifyMeasure.Items.Clear();
                for (int i = 0; i < frequencies.Count; i++)
                {
                    var obj = frequencies[i];
                    pkrNotifyMeasure.Items.Add(obj);
                    if (obj.Replace("(s)", "") == Model.Activity.NotifyMeasure)
                    {
                        pkrNotifyMeasure.SelectedIndex = i;
                    }
                }

                var pkrMySuppliers = grSuppliers.FindByName<Picker>("pkrMySuppliers");
                pkrMySuppliers.Items.Clear();
                pkrMySuppliers.Items.Add("none selected...");
                pkrMySuppliers.SelectedIndex = 0;
                for (int i = 0; i < Model.Suppliers.Count; i++)
                {
                    var obj = Model.Suppliers[i];
                    pkrMySuppliers.Items.Add(obj.CompanyName);
                    if (obj.SupplierPropertyConnectionKey == Model.Activity.SupplierPropertyConnectionKey)
                    {
                        pkrMySuppliers.SelectedIndex = i + 1;
                    }
                }

                // Sets the supplier panels to match the supplier preselected above.
                setSupplierPanelsVisibility();

            }

            base.OnBindingContextChanged();
        }

        /// <summary>
        /// A positive ActivityKey updates the existing activity with PUT; otherwise POST creates
        /// one. The result is true only for an Ok status.
        /// </summary>
        public async Task<bool> SaveData(XActivityTypeEdit activity)
        {
            var apiCallResult = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri(string.Format("activities/index/{0}?lkey={1}", activity.ActivityKey, IssueKey)), (activity.ActivityKey > 0 ? HttpMethod.Put : HttpMethod.Post), this, activity);
            if (apiCallResult.Status == WebApiResponse.Statuses.Ok)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Collects one message per problem, and Save shows them joined by newlines. Title,
        /// description, group, cost (as a double) and frequency number (as an integer) are
        /// required. The notify number is optional but must be an integer when given.
        /// </summary>
        public async Task<List<string>> ValidateInput(XActivityTypeEdit activity)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(txtName.Text))
            {
                result.Add(string.Format("Please enter title!"));
            }
            if (string.IsNullOrEmpty(txtDescription.Text))
            {
                result.Add(string.Format("Please enter description!"));
            }
            if (string.IsNullOrEmpty(txtGroupName.Text))
            {
                result.Add(string.Format("Please enter group!"));
            }
            double tmpDbl = -1;
            if (string.IsNullOrEmpty(txtCost.Text) || double.TryParse(txtCost.Text, out tmpDbl) == false)
            {
                result.Add(string.Format("Please enter valid cost!"));
            }
            int tmpInt = -1;
            if (string.IsNullOrEmpty(txtFrequencyNumber.Text) || int.TryParse(txtFrequencyNumber.Text, out tmpInt) == false)
            {
                result.Add(string.Format("Please enter valid frequency number!"));
            }
            tmpInt = -1;
            if (string.IsNullOrEmpty(txtNotifyNumber.Text) == false && int.TryParse(txtNotifyNumber.Text, out tmpInt) == false)
            {
                result.Add(string.Format("Please enter valid notify number!"));
            }

            if (Model.Activity != null)
            {
                if (Model.Activity.Documents != null && Model.Activity.Documents.Count > 0)
                {
                    // Sums the raw byte lengths of every attached document. The limit is 10 × 1024
                    // × 1024 = 10485760 bytes.
                    var totalFileSize = Model.Activity.Documents.Sum(s => s.DataArray.Length);
                    if (totalFileSize > 10485760)
                    {
                        result.Add(string.Format("Quota of 10MB per request exceeded. Please either remove one or more file(s) or upload smaller. "));
                    }
                }
            }
            return result;
        }
        #endregion generic

        #region attachments
        /// <summary>
        /// Initializes the media plugin, checks for a camera, takes a photo, and adds it to
        /// Model.Activity.Documents as a base64 document. The finally block re-enables the button
        /// and hides the loader on every path, including the early return when no camera is
        /// available.
        /// </summary>
        async void OnPickCamera(object sender, EventArgs e)
        {
            try
            {
                UserDialogs.Instance.ShowLoading("loading camera...");

                btnPickCamera.IsEnabled = false;
                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    DisplayAlert("No Camera", "No camera available.", "OK");
                    return;
                }

                var random = new Random();
                // Random.Next(1, 99) excludes its upper bound, so the file name number ranges from
                // 1 to 98.
                var name = string.Format("CameraImage_{0}.jpg", random.Next(1, 99));

                UserDialogs.Instance.HideLoading();

                // The loader is hidden before the camera opens, then shown again only on Android
                // while capturing, and on iOS afterwards while saving.
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    UserDialogs.Instance.ShowLoading("Loading...");
                }
                RefreshDocumentsXAML(pnlShowDocuments, Model.Activity.Documents);

                var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    PhotoSize = PhotoSize.Custom,
                    Name = name,
                    CustomPhotoSize = 90,
                    CompressionQuality = 92
                });
                RefreshDocumentsXAML(pnlShowDocuments, Model.Activity.Documents);

                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    UserDialogs.Instance.ShowLoading("Saving image...");

                }

                // A null file means no photo was returned, so nothing is added.
                if (file != null)
                {
                    using Stream mediaStream = file.GetStream();
                    if (mediaStream != null)
                    {
                        byte[] myByteArray = null;
                        MainThread.BeginInvokeOnMainThread(delegate { myByteArray = mediaStream.ToByteArray(); });

                        var no = new Random().Next(1, 99);

                        // The stored name uses a separate random number, so it need not match the
                        // camera file name.
                        var document = new XDocument(string.Format("AppImage_{0}.jpg", no), Convert.ToBase64String(myByteArray));
                        Model.Activity.Documents.Add(document);
                        RefreshDocumentsXAML(pnlShowDocuments, Model.Activity.Documents);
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
                btnPickCamera.IsEnabled = true;
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Uses the platform IPicturePicker service. A null stream means no image was picked, and
        /// the list is left unchanged.
        /// </summary>
        private async void OnPickDocument(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            using var streamImage = await DependencyService.Get<IPicturePicker>().GetImageStreamAsync();
            if (streamImage != null)
            {
                byte[] myByteArray = null;
                MainThread.BeginInvokeOnMainThread(delegate { myByteArray = streamImage.ToByteArray(); });

                var no = new Random().Next(1, 99);

                var document = new XDocument(string.Format("AppImage_{0}.jpg", no), Convert.ToBase64String(myByteArray));
                Model.Activity.Documents.Add(document);
                RefreshDocumentsXAML(pnlShowDocuments, Model.Activity.Documents);
            }
            ((Button)sender).IsEnabled = true;
        }

        private async void OnCancelDocument(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;

            var btnCancel = (Button)sender;
            // The button's CommandParameter holds the document name set in RefreshDocumentsXAML.
            // Only the first document with that name is removed.
            var item = Model.Activity.Documents.Where(s => s.Name == btnCancel.CommandParameter.ToString()).FirstOrDefault();
            Model.Activity.Documents.Remove(item);

            // Rebuilding the list replaces this button, so it is not re-enabled here.
            RefreshDocumentsXAML(pnlShowDocuments, Model.Activity.Documents);
        }

        /// <summary>
        /// Clears the container and adds one row per document: a name label and a trash button
        /// wired to OnCancelDocument. Returns the same container it was given.
        /// </summary>
        private StackLayout RefreshDocumentsXAML(StackLayout pnlParentContainer, List<XDocument> documents)
        {
            pnlParentContainer.Children.Clear();
            foreach (var document in documents)
            {
                var pnlContainer = new StackLayout { Orientation = StackOrientation.Horizontal };
                var lblName = new Label { Text = document.Name, VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.StartAndExpand };
                // CommandParameter carries the document name so the remove handler can find the
                // matching entry.
                var btnCancel = new Button { FontFamily = "FA-S", Text = (string)Application.Current.Resources["IconTrash"], CommandParameter = document.Name, HorizontalOptions = LayoutOptions.End, HeightRequest = 40, WidthRequest = 50, BackgroundColor = Color.FromHex("#fafafa"), FontSize = 18, TextColor = Color.FromHex("#42a5bd") };
                btnCancel.Clicked += OnCancelDocument;
                pnlContainer.Children.Add(lblName);
                pnlContainer.Children.Add(btnCancel);
                pnlParentContainer.Children.Add(pnlContainer);
            }
            return pnlParentContainer;
        }
        #endregion attachments
    }
}
