/*
 * Stores an activity as a SQLite-net row, with foreign-key attributes linking it to user, property
 * and category rows. LoggedByName is not stored in the table and must be filled separately. The
 * abbreviation property derives initials from that name each time it is read.
 */
using System;
using SQLite;
using SQLiteNetExtensions.Attributes;
using System.Text;
using ZENRIREN.XRest.Models;

namespace PriveRa.Offline.Models
{
    public class XActivity
    {
        /// <summary>
        /// A new activity starts with StatusKey 1 instead of the int default of 0.
        /// </summary>
        public XActivity()
        {
            this.StatusKey = 1;
        }

        [PrimaryKey]
        public int ActivityKey { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        [ForeignKey(typeof(XUser))]
        public int LoggedByKey { get; set; }
        [ForeignKey(typeof(XProperty))]
        public int PropertyKey { get; set; }
        [ForeignKey(typeof(XCategory))]
        public int? CategoryKey { get; set; }
        [ForeignKey(typeof(XUser))]
        public int CurrentOwnerKey { get; set; }
        public string FrequencyMeasure { get; set; }
        public int FrequencyNumber { get; set; }
        public int StatusKey { get; set; }
        public double EstCost { get; set; }
        public DateTime DateDue { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsLocked { get; set; }

        [Ignore]
        public string LoggedByName { get; set; }

        /// <summary>
        /// Collects at most four uppercase letters from LoggedByName, in order, and skips lowercase
        /// letters, spaces and other characters. The count is checked before each character, so a
        /// fifth capital is never added. For example, "John Van Der Berg" gives "JVDB" and "mary
        /// smith" gives an empty string.
        /// </summary>
        [Ignore] 
        public string LoggedByNameAbbriviation
        {
            get
            {
                if (LoggedByName != null)
                {
                    StringBuilder abbriviation = new StringBuilder();

                    var iterationCount = 0;

                    foreach (char c in LoggedByName)
                    {
                        if (iterationCount > 3)
                        {
                            break;
                        }

                        if (Char.IsUpper(c))
                        {
                            abbriviation.Append(c);

                            iterationCount++;
                        }
                    }

                    return abbriviation.ToString();
                }
                else
                {
                    // A null name yields an empty string rather than null, so callers always get a
                    // string back.
                    return string.Empty;
                }
            }
        }
    }
}
