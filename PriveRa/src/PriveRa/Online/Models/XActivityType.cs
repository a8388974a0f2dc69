/*
 * Models one recurring activity with its owner, due date and repeat frequency, stored as a SQLite
 * row and exchanged as JSON. Display properties kept out of JSON derive status text, a colour and
 * an HTML dot from how far NextDue lies ahead. They also suggest a next due date by adding the
 * frequency to NextDue or to DateComepleted. The constructor defaults the frequency to one month
 * and creates an empty document list. The document list and linked issue keys are kept out of the
 * SQLite table.
 */
using System;
using System.Collections.Generic;
using ZENRIREN.XRest.Models;
using Newtonsoft.Json;
using SQLite;

namespace PriveRa.Online.Models
{
	public class XActivityType
	{
		public XActivityType ()
		{
            DateComepleted = DateTime.Now;
            // NextDue is still null while this constructor runs, so this always yields one month
            // from now.
            DateNextDue = NextDue ?? DateTime.Now.AddMonths(1);
            Comment = string.Empty;
            FrequencyNumber = 1;
            FrequencyMeasure = "Month";
            Documents = new List<XDocument> ();
		}
	
		[SQLite.PrimaryKey]
		public int ActivityKey { get; set; }
		public string Title{ get; set; }
		public string Description{ get; set; }
		public DateTime? NextDue { get; set; }
		public Boolean? WeeklySchedule { get; set; }
		public string OwnerFirstName{ get; set; }
		public string OwnerLastName { get; set; }
    
		public double? FrequencyNumber { get; set; }
		public string FrequencyMeasure {get; set;}

		public DateTime? DateComepleted {get;set;}
		public DateTime? DateNextDue {get;set;}
		public string Comment {get;set;}
    
		[JsonIgnore]
		public string StatusDue{
			get {

				// A null NextDue makes every lifted comparison false, so it yields an empty
				// string. Example: 30 days ahead fails the 28-day test and passes the 84-day one,
				// giving "12 wks".
				if (NextDue <= DateTime.Now)
					return "Overdue";

				if (NextDue <= DateTime.Now.AddDays (28))
					return "4 wks";

				if (NextDue <= DateTime.Now.AddDays (84))
					return "12 wks";

				return string.Empty;
			}
		}

		[JsonIgnore]
		public string StatusColor{
			get {
				// Uses the same thresholds as StatusDue, so the colours pair with it: Overdue is
				// Red, 4 wks is Orange, 12 wks is Green, and the rest, including a null NextDue,
				// is Black.
				if (NextDue <= DateTime.Now)
					return "Red";

				if (NextDue <= DateTime.Now.AddDays (28))
					return "Orange";

				if (NextDue <= DateTime.Now.AddDays (84))
					return "Green";

				return "Black";
			}
		}

        [JsonIgnore]
        public string HtmlField
        {
            get
            {
                return string.Format(
                    "<div style='width: 12px;height: 12px;-webkit-border-radius: 6px;-moz-border-radius: 6px;border-radius: 6px;background: {0};'></div>",  
                         StatusColor);
            }
        }

		[JsonIgnore]
		public DateTime? DateNextDueSuggested {
			get { 
				DateTime? nextDate = default(DateTime?);
				if (NextDue.HasValue)
				{
					var t = 1;
					if (FrequencyNumber.HasValue)
					{
						// The frequency is parsed from its text; a whole number such as 2.0 prints
						// as "2" and becomes 2.
						int.TryParse (FrequencyNumber.ToString(), out t);
					}

					if (!string.IsNullOrEmpty(this.FrequencyMeasure))
					{
						// Matches without regard to case; any text other than day, week or year
						// counts as months. NextDue plus frequency 2 and "Week" gives 14 days
						// later. A null or empty measure returns null.
						switch(FrequencyMeasure.ToLower())
						{
							case "day": nextDate = NextDue.Value.AddDays (t); break;
							case "week": 	nextDate = NextDue.Value.AddDays (7 * t); break;
							case "year": 	nextDate = NextDue.Value.AddYears (t); break;
							default: nextDate = NextDue.Value.AddMonths (t); break;
						}
					}
				}

				return nextDate;
			}
		}

		[JsonIgnore]
		public DateTime? DateNextDueSuggestedFromCompleted {
			get { 
				DateTime? nextDate = default(DateTime?);
				// Same steps as DateNextDueSuggested, but it counts from the completion date.
				if (DateComepleted.HasValue)
				{
					var t = 1;
					if (FrequencyNumber.HasValue)
					{
						int.TryParse (FrequencyNumber.ToString(), out t);
					}

					if (!string.IsNullOrEmpty(this.FrequencyMeasure))
					{
						switch(FrequencyMeasure.ToLower())
						{
							case "day": nextDate = DateComepleted.Value.AddDays (t); break;
							case "week": 	nextDate = DateComepleted.Value.AddDays (7 * t); break;
							case "year": 	nextDate = DateComepleted.Value.AddYears (t); break;
							default: nextDate = DateComepleted.Value.AddMonths (t); break;
						}
					}
				}

				return nextDate;
			}
		}

		[JsonIgnore]
		public string StatusFrequency{
			get {
				string s = string.Empty;
				// Only a true WeeklySchedule gives text; null or false gives an empty string.
				// "Day" must match exactly to get "Daily".
				if (WeeklySchedule == true)
				{
					if (this.FrequencyMeasure == "Day")
						s = "Daily";
					else
						s = "Weekly";
				}

				return s;
			}
		}
    
		[JsonIgnore]
		public string OwnerAbbriviation {
			get {
				// Takes the first letter of each name and skips a null or empty part: "Ann" and
				// "Lee" give "AL"; a null first name gives "L".
				return  (OwnerFirstName != null && OwnerFirstName.Length > 0 ? this.OwnerFirstName.Substring(0, 1) : string.Empty) +     (OwnerLastName != null && OwnerLastName.Length > 0 ? OwnerLastName.Substring(0, 1) : string.Empty);
			}
		}
    
		[JsonIgnore]
		public string OwnerFullName {
			get {
				// Trim removes the joining space when one name is missing.
				return string.Format("{0} {1}", this.OwnerFirstName, OwnerLastName).Trim();
			}
		}

        /// <summary>
        /// Skipped by SQLite but still serialized to JSON, unlike IsLinkedToIssue, which both skip.
        /// </summary>
        [SQLite.Ignore]
        public List<XDocument> Documents { get; set; }

        [SQLite.Ignore]
        public IEnumerable<int> IssuesLinked { get; set; }

        [JsonIgnore]
        [SQLite.Ignore]
        public bool IsLinkedToIssue { get; set; }
        public bool IsNotLinkedToIssue { get { return !IsLinkedToIssue; } }
    }
}
