/*
 * Extends an activity with group, notification, supplier, category, owner, status, cost and base64
 * file fields, and gives them defaults for a new entry. The three constructors chain from most to
 * least specific. Each one applies the base defaults first, then this class's defaults, then the
 * owner key, and finally the owner's names.
 */
using System;
using ZENRIREN.XRest;
using ZENRIREN.XRest.Models;
using Newtonsoft.Json;

namespace PriveRa.Online.Models
{
    public class XActivityTypeEdit : XActivityType
    {
        public XActivityTypeEdit()
            :base()
        {
			GroupName = "Custom";
            StatusKey = (int) ActivityStatus.ToDo;
            Title = Description = string.Empty;
            CategoryKey = 0;
            // The base constructor has already filled DateNextDue from its one-month fallback, so
            // both values start one month ahead.
            NextDue = DateTime.Now.AddMonths (1);
            NotifySupplier = 0;
            NotifyNumber = 1;
            NotifyMeasure = "Month";
            EstCost = 0;
            Archived = false;
            DOE = DateTime.Now;
        }

        public XActivityTypeEdit(int ownerKey)
            : this()
        {
            this.OwnerKey = ownerKey;
        }

        public XActivityTypeEdit(int ownerKey, string firstName, string lastName)
            : this(ownerKey)
        {
            this.OwnerFirstName = firstName;
            this.OwnerLastName = lastName;
        }
		public string GroupName { get; set; }
		public double? NotifyNumber {get;set;}
		public string NotifyMeasure {get;set;}
		public int? NotifySupplier { get; set; }
		public bool Statutory {get;set;}
		public int? SupplierPropertyConnectionKey { get; set; }
		public int? CategoryKey { get; set; }
		public int? OwnerKey { get; set; }
		public bool Archived { get; set; }
        public string FileBase64 { get; set; }
        public int StatusKey { get; set; }
        public string CurrentContractor { get; set; }
        public decimal EstCost { get; set; }
        public DateTime DOE { get; set; }
    }
}
