/*
 * Bundles an activity being edited with the user, category and supplier choice lists. The
 * constructor fills every member, so none of them starts as null.
 */
using System.Collections.Generic;
using ZENRIREN.XRest.Models;
using Newtonsoft.Json;

namespace PriveRa.Online.Models
{
    public class XvmActivityType
    {
        public XvmActivityType()
        {
            Activity = new XActivityTypeEdit();
            Users = new List<XUserBase>();
            Categories = new List<XCategory>();
            Suppliers = new List<XSupplierRoot>();
        }

        public XActivityTypeEdit Activity { get; set; }

        [JsonIgnore]
        public List<string> DueTimePeriods { get { return new List<string>() { "Day(s)", "Week(s)", "Month(s)", "Year(s)" }; } }

        public List<XUserBase> Users {get;set;}
        public List<XCategory>Categories {get;set;}
        public List<XSupplierRoot> Suppliers {get;set;}

    }
}
