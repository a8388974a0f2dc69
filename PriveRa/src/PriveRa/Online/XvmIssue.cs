/*
 * Gathers what an issue form needs: the issue, choice lists for users, categories, suppliers and
 * completion hints, and the current user's feature switches and admin level. Computed properties,
 * kept out of JSON, decide whether the issue is new. From that and AdminLevel they choose between
 * a user picker and a text box for who logged the issue.
 */
using System.Collections.Generic;
using ZENRIREN.XRest;
using ZENRIREN.XRest.Models;
using Newtonsoft.Json;

namespace PriveRa.Online
{
    public class XvmIssue
    {
        public XvmIssue()
        {
            Issue = new XIssue ();
            Users = new List<XUserBase> ();
            Categories = new List<XCategory>();
            Suppliers = new List<XSupplierRoot>();
            HintsForCompletion = new List<XIssueHintForCompletion> ();
        }

        public XIssue Issue { get; set; }
        public List<XUserBase> Users { get; set; }
        public List<XCategory>Categories { get; set; }
        public List<XSupplierRoot> Suppliers { get; set; }
        public List<XIssueHintForCompletion> HintsForCompletion { get; set; }
        public int? DefaultUserKey { get; set; }
        public bool EnableIssueCategories { get; set; }
        public bool EnablePriorities { get; set; }
        public bool EnablePrioritiesIssueOnly { get; set; }
        public bool EnableSubStatuses { get; set; }
        public bool EnableIssueKeyVisibleToUser { get; set; }
        public int AdminLevel { get; set; }
        public bool ShowDueDateToIssueOnly { get; set; }

        [JsonIgnore]
        public bool IsLoggedByPickerVisible
        {
            // The picker and text box rules cover every case, so exactly one shows: a new issue
            // above IssuesOnly gets the picker, and all other cases get the text box.
            get { return IsNew && AdminLevel > (int)Settings.AdminLevel.IssuesOnly; }
        }

        [JsonIgnore]
        public bool IsLoggedByTextBoxVisible
        {
            get { return !IsNew || IsNew && AdminLevel <= (int)Settings.AdminLevel.IssuesOnly; }
        }

        [JsonIgnore]
        public bool IsLoggedByTextBoxReadonly
        {
            // The text box is read-only only for a new issue at IssuesOnly level or below.
            get { return IsNew && AdminLevel <= (int)Settings.AdminLevel.IssuesOnly; }
        }

        /// <summary>
        /// The constructor does not create these two lists, so they stay null until assigned.
        /// </summary>
        public IList<XIssueSubStatus> SubStatuses { get; set; }
        public IList<XIssuePriority> Priorities { get; set; }

        [JsonIgnore]
        public bool IsNew
        {
            // A key of zero or below counts as new; a null Issue counts as not new.
            get { return Issue != null && Issue.IssueKey <= 0; }
        }

        [JsonIgnore]
        public bool IsNotNew
        {
            get { return !IsNew; }
        }

        [JsonIgnore]
        public bool EnableHints
        {
            get { return HintsForCompletion != null && HintsForCompletion.Count > 0; }
        }
    }
}
