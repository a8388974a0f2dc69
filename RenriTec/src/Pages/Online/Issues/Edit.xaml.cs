/*
 * Creates or edits one issue through the web API, working on a view model fetched when the page
 * first appears. The constructors record the issue key and any linked activity. OnAppearing loads
 * the model and assigns it as BindingContext, which makes OnBindingContextChanged fill every
 * picker, and then SetPanelsVisibility hides panels by admin level and model flags. Save validates
 * the form, copies the picker choices into Model.Issue, sends it with SaveData and then leaves the
 * page through GoBack. Photos from the picker service or the camera become base64 XDocument
 * entries in Model.Issue.Documents, and RefreshDocumentsXAML redraws their list.
 */
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using PriveRa.Online;
using RenriTec.Pages.Online.Activities;
using ZENRIREN.XRest.Models;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages.Online.Issues
{
    public partial class Edit : ContentPage
    {
        public string DocumentData;
        /// <summary>
        /// Backing field for Model; stays null until the first successful load in OnAppearing.
        /// </summary>
        private XvmIssue _model;

        /// <summary>
        /// OnBindingContextChanged checks this for null, so pickers are filled only once a loaded
        /// model exists.
        /// </summary>
        protected XvmIssue Model
        {
            get => _model;
            set => _model = value;
        }

        bool _isInitialLoad;
        /// <summary>
        /// While false, Save does nothing and returns false; it is cleared when the initial load
        /// fails.
        /// </summary>
        bool _enableSaving = true;
        /// <summary>
        /// Guards the fetch in OnAppearing so it repeats on each appearance until one load
        /// succeeds.
        /// </summary>
        bool _isAppearanceLoaded;

        /// <summary>
        /// Stays 0 for a new issue (the parameterless constructor never sets it); it is used in the
        /// fetch URI and decides which panels show.
        /// </summary>
        int IssueKey;

        /// <summary>
        /// Set only when a constructor receives an activity key; SaveData sends it as the lkey
        /// query value on POST, and GoBack uses it to choose how to leave.
        /// </summary>
        int? ActivityKey;

        /// <summary>
        /// Every constructor calls this first, because InitializeComponent creates the named
        /// controls that the rest of the code touches.
        /// </summary>
        protected void Init()
        {
            _isInitialLoad = true;

            InitializeComponent();
        }

        /// <summary>
        /// New-issue constructor: IssueKey stays 0, so OnAppearing requests "issues/index/0"; the
        /// local XIssue only supplies the toolbar title.
        /// </summary>
        public Edit()
        {
            Init();
            
            var newIssue = new XIssue(App.CurrentSettings.CurrentUserKey.Value);
            newIssue.CurrentOwnerKey = 0;

            Utils.SetToolBarOnlineIssue(this, IssueKey, newIssue.Title);
            
        }


        /// <summary>
        /// Edit constructor; when an activity key is given it shows the link label and returns
        /// before the toolbar is set, so linked pages get no issue toolbar.
        /// </summary>
        public Edit(int id, string issueTitle = "", int? activityKey = null, string activityTitle = null)
        {
            Init();
            IssueKey = id;
            var newIssue = new XIssue(App.CurrentSettings.CurrentUserKey.Value);

           
            Title = "Edit Issue";
            
            if (activityKey.HasValue)
            {
                ActivityKey = activityKey;
                lblLinkedActivity.IsVisible = true;
                lblLinkedActivity.Text = $"link to \"{activityTitle}\" activity";
                return;
            }

            Utils.SetToolBarOnlineIssue(this, IssueKey, issueTitle);
        }

        /// <summary>
        /// Needs Model to be loaded. It hides the optional panels, then reveals them: an existing
        /// issue always shows status and comment, plus supplier, assign-to and cost for any level
        /// other than IssuesOnly; a new issue shows only assign-to and cost, and only above
        /// IssuesOnly.
        /// </summary>
        protected void SetPanelsVisibility()
        {
            pnlAssignTo.IsVisible = pnlSupplier.IsVisible = pnlCost.IsVisible = pnlStatus.IsVisible = pnlComment.IsVisible = false;

            if (IssueKey > 0)
            {
                pnlStatus.IsVisible = pnlComment.IsVisible = true;
                if (App.CurrentSettings.CurrentUserAdminLevel != (int)XRest.Settings.AdminLevel.IssuesOnly)
                {
                    pnlSupplier.IsVisible = pnlAssignTo.IsVisible = pnlCost.IsVisible = true;
                }
            }
            else
            {
                if (App.CurrentSettings.CurrentUserAdminLevel > (int)XRest.Settings.AdminLevel.IssuesOnly)
                {
                    pnlAssignTo.IsVisible = pnlCost.IsVisible = true;
                }
            }

            // Categories are hidden when disabled, which matches ValidateInput only requiring a
            // category when they are enabled.
            if (Model.EnableIssueCategories == false)
            {
                pnlCategories.IsVisible = false;
            }
          
            // Users at or below IssuesOnly see the due date only when the model allows it; Save
            // still writes DateDue from the picker either way.
            if ((Model.ShowDueDateToIssueOnly == false) && App.CurrentSettings.CurrentUserAdminLevel <= (int)XRest.Settings.AdminLevel.IssuesOnly)
            {
                this.pnlDueDate.IsVisible = false;
            }
        }

        /// <summary>
        /// Runs on every appearance; the fetch is done only until it first succeeds, and
        /// base.OnAppearing is called only on that successful path.
        /// </summary>
        protected async override void OnAppearing()
        {
            if (_isAppearanceLoaded == false)
            {
                UserDialogs.Instance.ShowLoading("loading...");

                WebApiResponse response = await App.WebApi.
                    MakeApiCall(App.WebApi.GenerateUri($"issues/index/{IssueKey}"), HttpMethod.Get, this);

                if (response.Status == WebApiResponse.Statuses.Ok)
                {
                    Model = JsonConvert.DeserializeObject<XvmIssue>(response.ResponseContent);
                    // Sorting here fixes the order pkrRaisedBy shows, and Save indexes Model.Users
                    // by pkrRaisedBy.SelectedIndex, so the two must stay in the same order.
                    Model.Users = Model.Users.OrderBy(s => s.Name).ToList();
                    if (Model.IsNew)
                    {
                        // With sub-statuses off, the sub-status picker is not filled, its index
                        // stays below 1, and Save keeps the existing SubStatusKey.
                        Model.EnableSubStatuses = false;
                    }

                    // Assigning BindingContext raises OnBindingContextChanged, which fills the
                    // pickers from Model, so Model must be set first.
                    BindingContext = Model;

                    // Set by hand so a null description becomes an empty string in the editor.
                    txtDescription.Text = Model.Issue.Description ?? string.Empty;

                    base.OnAppearing();

                    SetPanelsVisibility();

                    // Both flags are set only after a successful load, so a failed load is retried
                    // the next time the page appears; a successful retry enables saving again.
                    _isAppearanceLoaded = true;
                    _isInitialLoad = false;
                    _enableSaving = true;
                }
                else
                {
                    // A failed load leaves _isAppearanceLoaded false and blocks saving until a
                    // later appearance loads successfully.
                    _enableSaving = false;
                }
                UserDialogs.Instance.HideLoading();
            }

            // This subscription is removed in OnDisappearing, so it is added on every appearance.
            MessagingCenter.Subscribe<Activities.Edit>(this, "onEditActivitySave",
                async (sender) =>
                {
                    // Lets Activities.Edit trigger a save of this issue; the bool result is not
                    // used here.
                    await Save();
                }
            );
        }

        protected override void OnDisappearing()
        {
            // Pairs with the subscribe in OnAppearing, so a hidden page does not respond to
            // activity saves.
            MessagingCenter.Unsubscribe<Activities.Edit>(this, "onEditActivitySave");
        }

        /// <summary>
        /// Index 0 is the "none selected..." entry. This only ever shows the notify switch; hiding
        /// it is done in OnBindingContextChanged.
        /// </summary>
        protected void setSupplierPanelsVisibility()
        {
            if (pkrMySuppliers.SelectedIndex > 0)
            {
                dNotifySupplier.IsVisible = true;
            }
        }

        private void OnSupplierSelectedIndexChanged(object sender, EventArgs e)
        {
            setSupplierPanelsVisibility();
        }

        /// <summary>
        /// Matches the selected text against category names; the placeholder normally has no match,
        /// so nothing changes.
        /// </summary>
        private void OnCategoryChanged(object sender, EventArgs e)
        {
            if (pkrCategories.SelectedIndex >= 0)
            {
                var catSelected = Model.Categories.Where(s => s.Name == pkrCategories.Items[pkrCategories.SelectedIndex]).FirstOrDefault();
                if (catSelected != null)
                {
                    // The category's default user is only a fallback: SetAssignToUser still
                    // prefers the issue's current owner.
                    SetAssignToUser(catSelected.DefaultUserKey);
                }
            }
        }

        /// <summary>
        /// Rebuilds the assign-to list from users above IssuesOnly, or at IssuesOnly with
        /// AllowAssignToIssueOnly set. The selection is chosen in this order: current owner, then
        /// the given userKey, then the property default for new issues, then the first entry.
        /// </summary>
        private void SetAssignToUser(int? userKey = null)
        {
            pkrAssignTo.Items.Clear();
            int? selectedIndex = null;
            int? defaultCategoryIndex = null;
            int? defaultPropertyIndex = null;
            var userList = Model.Users.Where(u => u.AdminLevel > (int)XRest.Settings.AdminLevel.IssuesOnly || (u.AdminLevel == (int)XRest.Settings.AdminLevel.IssuesOnly && u.AllowAssignToIssueOnly == true)).ToList();
            for (var i = 0; i < userList.Count; i++)
            {
                var user = userList[i];
                pkrAssignTo.Items.Add(user.Email);
                if (user.UserKey == userKey)
                {
                    defaultCategoryIndex = i;
                }

                if (user.UserKey == Model.Issue.CurrentOwnerKey)
                {
                    selectedIndex = i;
                }

                if (Model.Issue.IssueKey <= 0)
                {
                    // The model's own default user wins; the property default from settings is
                    // used only when it is null.
                    if (user.UserKey == (Model.DefaultUserKey ?? App.CurrentSettings.CurrentPropertyDefaultUserKey))
                    {
                        defaultPropertyIndex = i;
                    }
                }
            }

            // Example: if the current owner is 0 and not listed, userKey 7 is at index 2 and the
            // property default is at index 4, index 2 is selected; with no matches at all, index 0
            // is selected.
            pkrAssignTo.SelectedIndex = selectedIndex ?? defaultCategoryIndex ?? defaultPropertyIndex ?? 0;
        }

        /// <summary>
        /// Disabling the button for the duration stops a second tap from starting a parallel save.
        /// </summary>
        private async void OnSave(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;

            await this.Save();

            ((Button)sender).IsEnabled = true;
        }

        /// <summary>
        /// Returns true only when validation passes, the server answers Ok and navigation is done.
        /// Otherwise it returns false and the page stays open, including when saving is disabled.
        /// </summary>
        public async Task<bool> Save()
        {
            if (this._enableSaving)
            {
                UserDialogs.Instance.ShowLoading("Saving data...");
                
                this.indicator.IsVisible = indicator.IsRunning = true;

                // This is the model's own object, so the fields written below change Model.Issue
                // even when the server rejects the save.
                var issue = Model.Issue;

                var lstValidationErrors = await ValidateInput(issue);
                if (lstValidationErrors.Count == 0)
                {
                    // The status picker has no placeholder and is filled from the same local
                    // status list, so the chosen name is looked up again to get its key.
                    issue.StatusKey = App.Database.Statuses_GetByName(pkrStatuses.Items[pkrStatuses.SelectedIndex]).StatusKey;
                    // Index 0 is "please select...", so only a higher index names a real category;
                    // otherwise the existing key is kept.
                    if (pkrCategories.SelectedIndex > 0)
                    {
                        issue.CategoryKey = Model.Categories.Where(s => s.Name == pkrCategories.Items[pkrCategories.SelectedIndex]).FirstOrDefault().CategoryKey;
                    }
                    else
                    {
                        issue.CategoryKey = Model.Issue.CategoryKey;
                    }

                    if (pkrPriorities.SelectedIndex > 0)
                    {
                        // The placeholder shifts the indexes by one: SelectedIndex 3 maps to
                        // Priorities[2].
                        issue.PriorityKey = Model.Priorities[pkrPriorities.SelectedIndex-1].Key;
                    }
                    else
                    {
                        issue.PriorityKey = Model.Issue.PriorityKey;
                    }

                    if (pkrSubStatuses.SelectedIndex > 0)
                    {
                        // Same one-place shift for the "N/A" entry at index 0.
                        issue.SubStatusKey = Model.SubStatuses[pkrSubStatuses.SelectedIndex-1].Key;
                    }
                    else
                    {
                        issue.SubStatusKey = Model.Issue.SubStatusKey;
                    }

                    // The supplier is found by company name; choosing the placeholder clears both
                    // the connection and the notify flag.
                    if (this.pkrMySuppliers.SelectedIndex > 0)
                    {
                        issue.SupplierPropertyConnectionKey =
                            Model.Suppliers.Where(s => s.CompanyName == pkrMySuppliers.Items[pkrMySuppliers.SelectedIndex]).FirstOrDefault().SupplierPropertyConnectionKey;
                        issue.NotifySupplier = this.chbNotifySupplier.IsToggled;
                    }
                    else
                    {
                        issue.SupplierPropertyConnectionKey = null;
                        issue.NotifySupplier = false;
                    }

                    if (pkrAssignTo.SelectedIndex >= 0)
                    {
                        // The picker shows emails, so the owner is found by email in the full user
                        // list, not the filtered one.
                        issue.CurrentOwnerKey = Model.Users.Where(s => s.Email == pkrAssignTo.Items[pkrAssignTo.SelectedIndex]).FirstOrDefault().UserKey;
                    }

                    // The raiser can only be set on new issues; the index maps straight into
                    // Model.Users in its sorted order.
                    if (Model.IsNew && pkrRaisedBy.SelectedIndex >= 0)
                    {
                        issue.LoggedByKey = Model.Users.ToArray()[pkrRaisedBy.SelectedIndex].UserKey;
                    }

                    issue.Description = txtDescription.Text;

                    issue.DateDue = dateNextDue.Date;

                    // The loading dialog is hidden before navigating so it does not stay over the
                    // next page.
                    if (await this.SaveData(issue))
                    {
                        UserDialogs.Instance.HideLoading();
                        await this.GoBack();
                        indicator.IsVisible = indicator.IsRunning = false;
                        return true;
                    }
                
                }
                else
                {
                    UserDialogs.Instance.HideLoading();
                    await this.DisplayAlert("Missing or incorrect fields", String.Join("\n", lstValidationErrors), "Ok");
                }

                // Reached after a failed validation or a failed server call; both return false.
                indicator.IsVisible = indicator.IsRunning = false;

                UserDialogs.Instance.HideLoading();

                return false;
            }

            return false;
        }

        private async void OnCancel(object sender, EventArgs e)
        {
           await this.GoBack();
        }

        /// <summary>
        /// The button stays disabled while the platform picker service is open. The chosen image
        /// becomes an XDocument holding its base64 data, added to the issue's documents.
        /// </summary>
        private async void OnPickDocumentLocal(object sender, EventArgs e)
        {
                    btnPickLocal.IsEnabled = false;
               
                    using var stream = await DependencyService.Get<IPicturePicker>().GetImageStreamAsync();

                              if (stream != null)
                    {
                        byte[] dataArray = null;

                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            dataArray = stream.ToByteArray();
                        });

                        var random = new Random();
                        // Random.Next excludes the upper bound, so the name ends in a number from
                        // 1 to 98.
                        var imageName = $"AppImage_{random.Next(1,99)}.jpg";
                        var oDoc = new XDocument(imageName, Convert.ToBase64String(dataArray));
                        Model.Issue.Documents.Add(oDoc);

                        RefreshDocumentsXAML();
                    }

                    btnPickLocal.IsEnabled = true;
        }


        /// <summary>
        /// Same flow as OnPickDocumentLocal, but without disabling a button during the pick.
        /// </summary>
        private async void OnPickDocument(object sender, EventArgs e)
        {
                using var stream = await DependencyService.Get<IPicturePicker>().GetImageStreamAsync();

                if (stream != null)
                {
                    byte[] dataArray = null;

                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        dataArray = stream.ToByteArray();
                    });

                    var random = new Random();
                    var imageName = $"AppImage_{random.Next(1,99)}.jpg";
                    var oDoc = new XDocument(imageName, Convert.ToBase64String(dataArray));
                    Model.Issue.Documents.Add(oDoc);

                    RefreshDocumentsXAML();
                }
        }

        /// <summary>
        /// Checks camera support, takes a photo, stores it as a base64 XDocument and redraws the
        /// list. The loading dialog is shown before the camera on Android and after it on iOS.
        /// </summary>
        private async void OnPickCamera(object sender, EventArgs e)
        {
            try
            {
                UserDialogs.Instance.ShowLoading("loading camera...");
                btnPickCamera.IsEnabled = false;

                var imageName = $"CameraImage_{new Random().Next(1,99)}.jpg";

                await Plugin.Media.CrossMedia.Current.Initialize();
                if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable ||
                    !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
                {
                    await DisplayAlert("No Camera", "No camera available.", "OK");
                    // Returning here still runs the finally block, which re-enables the button and
                    // hides the dialog.
                    return;
                }

                UserDialogs.Instance.HideLoading();

                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    UserDialogs.Instance.ShowLoading("Loading...");
                }

                // The custom size scales the photo to 90 percent of full size, and it is saved as
                // JPEG at quality 92 under the generated name.
                var file = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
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

                // TakePhotoAsync returns null when the user cancels, and then nothing is added.
                if (file != null)
                {
                    using (var stream = file.GetStream())
                    {
                        if (stream != null)
                        {
                            byte[] dataArray = null;

                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                dataArray = stream.ToByteArray();
                            });

                            var oDoc = new XDocument(imageName, Convert.ToBase64String(dataArray));

                            Model.Issue.Documents.Add(oDoc);

                            RefreshDocumentsXAML();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows the message to the user and reports the exception through App Center
                // Crashes.
                await this.DisplayAlert("Exception Caught", ex.Message, "OK");
                Crashes.TrackError(ex); 
            }
            finally
            {
                // Done on the main thread because both calls change the UI.
                Device.BeginInvokeOnMainThread(() =>
                {
                    btnPickCamera.IsEnabled = true;
                    UserDialogs.Instance.HideLoading();
                });
            }
        }
        /// <summary>
        /// CommandParameter holds the document name set in RefreshDocumentsXAML; the first document
        /// with that name is removed.
        /// </summary>
        private async void OnCancelDocument(object sender, EventArgs e)
        {
            var btnCancel = (Button)sender;

            var doc = Model.Issue.Documents.Where(s => s.Name == btnCancel.CommandParameter.ToString()).FirstOrDefault();
            this.Model.Issue.Documents.Remove(doc);

            RefreshDocumentsXAML();
        }

        /// <summary>
        /// Rebuilds the whole document panel from Model.Issue.Documents each time, running the
        /// layout changes on the main thread.
        /// </summary>
        private void RefreshDocumentsXAML()
        {
            Task.Run(() => {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.pnlShowDocuments.Children.Clear();

                    foreach (var doc in Model.Issue.Documents)
                    {
                        var stack = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal
                        };

                        var lblDoc = new Label()
                        {
                            Text = doc.Name,
                            VerticalTextAlignment = TextAlignment.Center,
                            HorizontalOptions = LayoutOptions.StartAndExpand
                        };

                        // Each row's trash button shows the IconTrash resource glyph in the FA-S
                        // font and carries its document's name for OnCancelDocument.
                        var btnCancel = new Button
                        {
                            FontFamily = "FA-S",
                            Text = (string) Application.Current.Resources["IconTrash"],
                            HorizontalOptions = LayoutOptions.End,
                            HeightRequest = 40,
                            WidthRequest = 50,
                            BackgroundColor = Color.FromHex("#fafafa"),
                            FontSize = 18,
                            TextColor = Color.FromHex("#42a5bd"),
                            CommandParameter = doc.Name,
                        };

                        // Rows are rebuilt on every refresh, so each new button gets its own
                        // handler; the cleared rows are dropped.
                        btnCancel.Clicked += OnCancelDocument;

                        stack.Children.Add(lblDoc);
                        stack.Children.Add(btnCancel);

                        this.pnlShowDocuments.Children.Add(stack);
                    }
                });
            });
        }

        /// <summary>
        /// For a new issue without a linked activity, it chooses the issues tab and re-renders the
        /// issue index through the master page instead of popping. All other cases pop this page.
        /// It always returns true.
        /// </summary>
        private async Task<bool> GoBack()
        {
            if (Model.Issue.IssueKey == 0)
            {
                if (this.ActivityKey == null || this.ActivityKey <= 0)
                {
                    // Example: an admin above IssuesOnly who assigned the new issue to themself
                    // lands on the My tab; everyone else lands on All.
                    if (App.CurrentSettings.CurrentUserAdminLevel > (int)XRest.Settings.AdminLevel.IssuesOnly)
                    {
                        if (Model.Issue.CurrentOwnerKey == App.CurrentSettings.CurrentUserKey)
                        {
                            App.IssueTab = App.IssuesSelectedTab.My;
                        }
                        else
                        {
                            App.IssueTab = App.IssuesSelectedTab.All;
                        }
                    }
                    else
                    {
                        App.IssueTab = App.IssuesSelectedTab.All;
                    }

                    ((MasterPage)Application.Current.MainPage).RenderMenu(typeof(Index));
                }
                else
                {
                    await this.Navigation.PopAsync();
                }
            }
            else
            {
                await this.Navigation.PopAsync();
            }
            
            return true;
        }

        /// <summary>
        /// Fills the pickers from Model whenever BindingContext changes. The null check skips calls
        /// made before the first load.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            if (Model != null)
            {
                SetAssignToUser();

                //Raised By Picker
                this.pkrRaisedBy.Items.Clear();
                var list = Model.Users;
                for (var i = 0; i < list.Count; i++)
                {
                    var user = list[i];
                    this.pkrRaisedBy.Items.Add(user.Name);

                    if (user.UserKey == App.CurrentSettings.CurrentUserKey)
                    {
                        // The raiser defaults to the current user when that user is in the list.
                        this.pkrRaisedBy.SelectedIndex = i;
                    }
                }

                // Status Picker
                pkrStatuses.Items.Clear();
                // Statuses come from the local database, not from the fetched model, and have no
                // placeholder entry.
                var statusList = App.Database.Statuses_All();

                for (var i = 0; i < statusList.Count; i++)
                {
                    var status = statusList[i];
                    pkrStatuses.Items.Add(status.StatusName);

                    if (status.StatusKey == Model.Issue.StatusKey)
                    {
                        pkrStatuses.SelectedIndex = i;
                    }
                }

                //Category Picker
                pkrCategories.Items.Clear();
                var categoryList = Model.Categories;
                pkrCategories.Items.Add("please select...");
                // Stays -1 when no category matches, so Save keeps the existing CategoryKey;
                // validation still requires an index above 0 when categories are enabled.
                pkrCategories.SelectedIndex = -1;
                for (var i = 0; i < categoryList.Count; i++)
                {
                    var category = categoryList[i];
                    pkrCategories.Items.Add(category.Name);

                    if (category.CategoryKey == Model.Issue.CategoryKey)
                    {
                        pkrCategories.SelectedIndex = i + 1;
                    }
                }

                if (Model.EnablePriorities)
                {
                    pkrPriorities.Items.Clear();
                    var priorityList = Model.Priorities;
                    pkrPriorities.Items.Add("please select...");
                    // Defaults to the placeholder, which ValidateInput rejects when priorities are
                    // enabled.
                    pkrPriorities.SelectedIndex = 0;
                    for (var i = 0; i < priorityList.Count; i++)
                    {
                        var priority = priorityList[i];
                        pkrPriorities.Items.Add(priority.Name);

                        if (priority.Key == Model.Issue.PriorityKey)
                        {
                            pkrPriorities.SelectedIndex = i + 1;
                        }
                    }
                }

                // Filled only when sub-statuses are enabled and supplied; OnAppearing turns them
                // off for new issues.
                if (Model.EnableSubStatuses && Model.SubStatuses != null)
                {
                    pkrSubStatuses.Items.Clear();
                    var subStatusList = Model.SubStatuses;
                    pkrSubStatuses.Items.Add("N/A");
                    pkrSubStatuses.SelectedIndex = 0;
                    for (var i = 0; i < subStatusList.Count; i++)
                    {
                        var subStatus = subStatusList[i];
                        pkrSubStatuses.Items.Add(subStatus.Name);

                        if(subStatus.Key == Model.Issue.SubStatusKey)
                        {
                            pkrSubStatuses.SelectedIndex = i + 1;
                        }
                    }
                }

                //Suppliers Picker
                pkrMySuppliers.Items.Clear();

                pkrMySuppliers.Items.Add("none selected...");
                pkrMySuppliers.SelectedIndex = 0;
                for (var i = 0; i < Model.Suppliers.Count; i++)
                {
                    var supplier = Model.Suppliers[i];
                    this.pkrMySuppliers.Items.Add(supplier.CompanyName);

                    if (supplier.SupplierPropertyConnectionKey == Model.Issue.SupplierPropertyConnectionKey)
                    {
                        pkrMySuppliers.SelectedIndex = i + 1;
                    }
                }

                // Sets both states first, because setSupplierPanelsVisibility only ever shows the
                // switch.
                dNotifySupplier.IsVisible = this.pkrMySuppliers.SelectedIndex > 0;
                setSupplierPanelsVisibility();
            }

            base.OnBindingContextChanged();
        }

        /// <summary>
        /// An existing issue is sent with PUT to its own URI. A new one is sent with POST carrying
        /// the activity key as lkey, which is empty when none is set. Returns true only for an Ok
        /// status.
        /// </summary>
        public async Task<bool> SaveData(XIssue issue)
        {
            WebApiResponse response;

            if (issue.IssueKey > 0)
            {
                response = await App.WebApi.
                   MakeApiCall(App.WebApi.GenerateUri($"issues/index/{issue.IssueKey}"), HttpMethod.Put, this, issue);
            }
            else
            {
                response = await App.WebApi.
                 MakeApiCall(App.WebApi.GenerateUri($"issues/index/{issue.IssueKey}?lkey={this.ActivityKey}"), HttpMethod.Post, this, issue);
            }

            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Gathers every failed rule instead of stopping at the first one; an empty list means the
        /// form may be saved.
        /// </summary>
        public async Task<List<string>> ValidateInput(XIssue issue)
        {
            var lstValidationErrors = new List<string>();

            if (string.IsNullOrEmpty(txtName.Text))
            {
                lstValidationErrors.Add(String.Format("Please enter title!"));
            }

            if (string.IsNullOrEmpty(txtDescription.Text))
            {
                lstValidationErrors.Add(String.Format("Please enter description!"));
            }

            double cost = -1;
            // The cost must parse as a double in the current culture: "12.5" passes, while "" or
            // "abc" fails.
            if (string.IsNullOrEmpty(txtCost.Text) ||
                !Double.TryParse(txtCost.Text, out cost))
            {
                lstValidationErrors.Add(String.Format("Please enter valid cost!"));
            }

            if (Model.EnableIssueCategories && pkrCategories.SelectedIndex <= 0)
            {
                lstValidationErrors.Add(String.Format("Please select a category first!"));
            }

            if (Model.EnablePriorities == true && this.pkrPriorities.SelectedIndex <= 0)
            {
                lstValidationErrors.Add(String.Format("Please select priority!"));
            }

            // Only -1 fails here; SetAssignToUser normally selects index 0 or above.
            if (pkrAssignTo.SelectedIndex < 0)
            {
                lstValidationErrors.Add(String.Format("Please assign the issue to a user!"));
            }
            
            if (Model.Issue != null && Model.Issue.Documents != null && Model.Issue.Documents.Count > 0)
            {
                // Sums the DataArray length of every document; 10485760 is 10 × 1024 × 1024, the
                // 10MB in the message.
                if (Model.Issue.Documents.Sum(s => s.DataArray.Length) > 10485760)
                {
                    lstValidationErrors.Add(String.Format("Quota of 10MB per request exceeded. Please either remove one or more file(s) or upload smaller. "));
                }
            }

            return lstValidationErrors;
        }
    }
}
