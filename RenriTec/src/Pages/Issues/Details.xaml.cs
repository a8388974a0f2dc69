/*
 * Edits one issue object in place, both for new issues (IssueKey 0) and for stored ones. When the
 * constructor assigns the issue as BindingContext, OnBindingContextChanged runs; it fills the
 * assignee, status and category pickers from the local database and preselects the entries that
 * match the issue's keys. On save, ValidateForm gathers every problem into one message. If there
 * are none, OnSave turns each picker's selected text back into a database row, copies that row's
 * key onto the issue and stores the issue; for a new issue it also adds a first response recording
 * who logged it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZENRIREN.XRest.Models;
using RenriTec.Pages.Issues;

namespace RenriTec.Pages.Issues
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Details : ContentPage
    {
        public Details(XIssue issue)
        {
            InitializeComponent();
            BindingContext = issue;

            // A key of 0 marks an issue that is not yet stored; OnSave and the assignee default
            // use the same test.
            if (issue.IssueKey == 0)
            {
                Title = "Log new issue";
                txtLoggedBy.Text = App.CurrentUser.FullName;
            }
            else
            {
                Title = "Details";
                // An existing issue shows the user who logged it, looked up by LoggedByKey, rather
                // than the current user.
                txtLoggedBy.Text = App.Database.Users_GetByID(issue.LoggedByKey).FullName;
            }
        }

        /// <summary>
        /// Returns the problems as newline-ended lines, or an empty string when the form is valid.
        /// Every check runs, so one alert lists them all; for example, no title and an EstCost of
        /// -5 give the title line followed by the cost line.
        /// </summary>
        private string ValidateForm(XIssue issue)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (string.IsNullOrEmpty(issue.Title))
            {
                sb.Append("Title field is not set.\n");
            }

            if (string.IsNullOrEmpty(issue.Description))
            {
                sb.Append("Description field is not set.\n");
            }

            // A cost of zero is accepted; only negative values fail.
            if (issue.EstCost < 0)
            {
                sb.Append("Cost field is not valid.\n");
            }

            // Each picker text is mapped back to a row on save, so each needs a selection.
            if (pkrAssignTo.SelectedIndex < 0)
            {
                sb.Append("Assign to field is not set.\n");
            }

            if (pkrStatuses.SelectedIndex < 0)
            {
                sb.Append("Status field is not set.\n");
            }

            if (pkrCategories.SelectedIndex < 0)
            {
                sb.Append("Category field is not set.\n");
            }

            return sb.ToString();
        }

        async void OnSave(object sender, EventArgs e)
        {
            var currentIssue = (XIssue)this.BindingContext;
            var validationMessage = ValidateForm(currentIssue);

            if (string.IsNullOrEmpty(validationMessage))
            {
                // The picker entries are user emails, so the selected text is looked up by email.
                // ValidateForm has already ensured that each picker's index is at least 0.
                var assignedToUser = App.Database.Users_GetByEmail(pkrAssignTo.Items[pkrAssignTo.SelectedIndex]);
                currentIssue.CurrentOwnerKey = assignedToUser.UserKey;
                var status = App.Database.Statuses_GetByName(pkrStatuses.Items[pkrStatuses.SelectedIndex]);
                currentIssue.StatusKey = status.StatusKey;
                var category = App.Database.IssueCategories_GetByName(pkrCategories.Items[pkrCategories.SelectedIndex]);
                currentIssue.CategoryKey = category.CategoryKey;

                // A new issue is logged by the current user; an edit keeps its logger. Every save
                // records the current property as the issue's property.
                var isNew = currentIssue.IssueKey == 0;
                if (isNew) currentIssue.LoggedByKey = App.CurrentUser.UserKey;
                currentIssue.PropertyKey = App.CurrentProperty.PL1Key;

                currentIssue.IsUpdated = true;
                // IsUpdated is set before saving, and the key that Issues_Save returns replaces
                // IssueKey, so a new issue carries its stored key into the response below.
                currentIssue.IssueKey = App.Database.Issues_Save(currentIssue);

                // new issue logged
                if (isNew)
                {
                    // The response copies the new issue's cost, status and logger, and takes its
                    // own key from IssueResponses_GetLastInsertedID.
                    var issueResponse = new XIssueResponse
                    {
                        IssueKey = currentIssue.IssueKey,
                        EstCost = currentIssue.EstCost,
                        RespondeeKey = currentIssue.LoggedByKey,
                        Response = string.Format("Issue logged by {0}", App.CurrentUser.FullName),
                        StatusKey = currentIssue.StatusKey,
                        IssueResponseKey = App.Database.IssueResponses_GetLastInsertedID(),
                        IsUpdated = true
                    };

                    App.Database.IssueResponses_Save(issueResponse);
                }

                // The page closes only after a save; when validation fails it stays open under the
                // alert.
                await Navigation.PopAsync();
            }
            else
            {
                await DisplayAlert("Missing fields", validationMessage, "OK");
            }
        }

        void OnCancel(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        /// <summary>
        /// Clears each picker before refilling it, so entries are not duplicated, then selects the
        /// entry whose key matches the issue. Assignees come from Users_AllByPropertyID for the
        /// current property.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            var issue = (XIssue)this.BindingContext;
            pkrAssignTo.Items.Clear();

            var users = App.Database.Users_AllByPropertyID(App.CurrentProperty.PL1Key);
            for (int i = 0; i < users.Count; i++)
            {
                var user = users[i];
                pkrAssignTo.Items.Add(user.Email);

                // A match on the owner selects that row, and for a new issue the property's
                // default user is selected when the loop reaches it. SelectedIndex is simply
                // reassigned, so the last match wins. Example: a new issue with owner key 0 and
                // the default user at index 2 ends with index 2 selected; with no match, this loop
                // selects nothing and ValidateForm reports the field.
                if (user.UserKey == issue.CurrentOwnerKey)
                {
                    pkrAssignTo.SelectedIndex = i;
                }
                else
                {
                    if (issue.IssueKey == 0 && user.UserKey == App.CurrentProperty.DefaultUserKey)
                    {
                        pkrAssignTo.SelectedIndex = i;
                    }
                }
            }

            pkrStatuses.Items.Clear();
            var statuses = App.Database.Statuses_All();
            for (int i = 0; i < statuses.Count; i++)
            {
                var status = statuses[i];
                pkrStatuses.Items.Add(status.StatusName);

                if (status.StatusKey == ((XIssue)this.BindingContext).StatusKey)
                {
                    pkrStatuses.SelectedIndex = i;
                }
            }

            pkrCategories.Items.Clear();
            var categories = App.Database.IssueCategories_All();
            for (int i = 0; i < categories.Count; i++)
            {
                var category = categories[i];
                pkrCategories.Items.Add(category.Name);

                if (category.CategoryKey == ((XIssue)this.BindingContext).CategoryKey)
                {
                    pkrCategories.SelectedIndex = i;
                }
            }
        }
    }
}
