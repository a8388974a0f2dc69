/*
 * Defines the issue record, used both as a SQLite row and as a JSON payload, plus two small lookup
 * types for priorities and sub-statuses. Display values such as the due-date colour, names and
 * initials are computed on each read from the stored fields. Attributes keep the document list and
 * the linked-activity data out of the table, and the computed display values out of JSON, as each
 * is marked. IsUpdated and IsLocked stay in the table but are left out of JSON.
 */
using System;
using System.Collections.Generic;
using SQLite;
using SQLiteNetExtensions.Attributes;
using Newtonsoft.Json;

namespace ZENRIREN.XRest.Models
{
    public class XIssue
    {
        /// <summary>
        /// Holds a name set explicitly. When it is null or empty, LoggedByName falls back to
        /// joining the first and last name fields.
        /// </summary>
        private string _LoggedByName;

        /// <summary>
        /// All three dates start from one DateTime.Now reading, so they are equal. StatusKey starts
        /// at 5 and Documents starts as an empty list.
        /// </summary>
        public XIssue()
        {
            this.DateDue = this.DateAmended = DateTime.Now;
            this.DateLogged = this.DateDue;
            this.StatusKey = 5;
            this.Documents = new List<XDocument>();
        }

        /// <summary>
        /// Runs the default constructor first, so every default above applies before the category
        /// is set.
        /// </summary>
        public XIssue(int categoryKey) : this()
        {
            this.CategoryKey = categoryKey;
        }

        [PrimaryKey]
        public int IssueKey { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public int LoggedByKey { get; set; }
        public int PropertyKey { get; set; }
        public int? CategoryKey { get; set; }
        public int CurrentOwnerKey { get; set; }
        public string CurrentOwnerFirstName { get; set; }
        public string CurrentOwnerLastName { get; set; }
        public string LoggedByFirstName { get; set; }
        public string LoggedByLastName { get; set; }
        public int? SupplierPropertyConnectionKey { get; set; }
        public int StatusKey { get; set; }
        public double EstCost { get; set; }
        public DateTime DateLogged { get; set; }
        public DateTime DateAmended { get; set; }
        public DateTime DateDue { get; set; }
        public bool NotifySupplier { get; set; }
        public string Response { get; set; }
        public int? PriorityKey { get; set; }
        public int? SubStatusKey { get; set; }

        /// <summary>
        /// Kept out of the table but not out of JSON, so documents are held in memory and
        /// serialized but never stored in SQLite.
        /// </summary>
        [Ignore]
        public List<XDocument> Documents { get; set; }

        [JsonIgnore]
        public bool IsUpdated { get; set; }

        [JsonIgnore]
        public bool IsLocked { get; set; }

        /// <summary>
        /// Picks a colour by how far DateDue is from now: due or past gives DarkRed, within 28 days
        /// gives Orange, within 84 days gives Green, and anything later gives Black. For example, a
        /// date 30 days ahead is past 28 but within 84, so it is Green. The current time is read
        /// again at each check.
        /// </summary>
        [JsonIgnore]
        public string StatusColor
        {
            get
            {
                if (this.DateDue <= DateTime.Now)
                {
                    return "DarkRed";
                }

                if (this.DateDue <= DateTime.Now.AddDays(28))
                {
                    return "Orange";
                }

                if (this.DateDue <= DateTime.Now.AddDays(84))
                {
                    return "Green";
                }

                return "Black";
            }
        }

        /// <summary>
        /// Joins the first and last name with a space and trims, so a missing part leaves no stray
        /// space. If both parts are null the result is an empty string.
        /// </summary>
        [JsonIgnore]
        public string CurrentOwnerName
        {
            get
            {
                return string.Format("{0} {1}", this.CurrentOwnerFirstName, this.CurrentOwnerLastName).Trim();
            }
        }

        /// <summary>
        /// This property has no [JsonIgnore], so it is serialized. Its getter can return the
        /// composed name even when nothing was set.
        /// </summary>
        public string LoggedByName
        {
            get
            {
                if (string.IsNullOrEmpty(_LoggedByName))
                {
                    return string.Format("{0} {1}", this.LoggedByFirstName, this.LoggedByLastName).Trim();
                }

                return _LoggedByName;
            }
            set
            {
                _LoggedByName = value;
            }
        }
        /// <summary>
        /// Takes the first letter of each name part, using an empty string for a part that is null
        /// or empty. For example, "Ann" and "Lee" give "AL", and a missing last name gives "A".
        /// </summary>
        [JsonIgnore]
        public string CurrentOwnerAbbriviation
        {
            get
            {
                string firstInit = this.CurrentOwnerFirstName != null && this.CurrentOwnerFirstName.Length > 0
                                       ? this.CurrentOwnerFirstName.Substring(0, 1)
                                       : string.Empty;
                string lastInit = this.CurrentOwnerLastName != null && this.CurrentOwnerLastName.Length > 0
                                      ? this.CurrentOwnerLastName.Substring(0, 1)
                                      : string.Empty;

                return firstInit + lastInit;
            }
        }

        /// <summary>
        /// Applies the same rule to the logged-by name parts.
        /// </summary>
        [JsonIgnore]
        public string LoggedByAbbriviation
        {
            get
            {
                string firstInit = this.LoggedByFirstName != null && this.LoggedByFirstName.Length > 0
                                       ? this.LoggedByFirstName.Substring(0, 1)
                                       : string.Empty;
                string lastInit = this.LoggedByLastName != null && this.LoggedByLastName.Length > 0
                                      ? this.LoggedByLastName.Substring(0, 1)
                                      : string.Empty;

                return firstInit + lastInit;
            }
        }

        /// <summary>
        /// Neither stored nor serialized. IsNotLinkedToActivities below always returns its
        /// negation.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public bool IsLinkedToActivities { get; set; }

        [JsonIgnore]
        [Ignore]
        public bool IsNotLinkedToActivities { get { return !IsLinkedToActivities; } }

        /// <summary>
        /// Kept out of the table but not out of JSON, and null unless assigned.
        /// </summary>
        [Ignore]
        public IEnumerable<int> ActivitiesLinked { get; set; }
    }

    /// <summary>
    /// Priority lookup type that carries no SQLite attributes.
    /// </summary>
    public class XIssuePriority
    {
        public int Key { get; set; }
        public int Weight { get; set; }
        public int PropertyKey { get; set; }
        public bool IsDefault { get; set; }
        public string Name { get; set; }
    }

    public class XIssueSubStatus
    {
        public int Key { get; set; }
        public int PropertyKey { get; set; }
        public string Name { get; set; }
    }
}
