/*
 * Shows a fixed list of three sample activities with text filtering, and opens an Edit page for
 * the row or button the user picks. BindingContext keeps the list built in the constructor for the
 * search handler. OnAppearing and the button handlers call Model again and so get newly built
 * objects. The info button shows the activity's description, HTML-decoded, in an alert.
 */
using PriveRa.Offline.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xamarin.Forms;

namespace RenriTec.Pages.Activities
{
    public partial class Weekly : ContentPage
    {
        /// <summary>
        /// Each read returns a new list; all three items are due four days before that read,
        /// whatever FrequencyMeasure says.
        /// </summary>
        public List<XActivity> Model
        {
            get
            {
                return new List<XActivity>
                {
                    new XActivity
                    {
                        ActivityKey = 70242,
                        FrequencyMeasure = "Daily",
                        LoggedByName = "John Smith",
                        Title = "Display Energy Certificate",
                        CategoryKey = 1,
                        CurrentOwnerKey = 1,
                        EstCost = 100,
                        LoggedByKey = 1,
                        PropertyKey=1,
                        DateDue = DateTime.Now.AddDays(-4),
                        Description = @"The DEC (valid for 1 year) is accompanied by an Advisory Report (valid for 7 years) and both must be produced by an accredited energy assessor."
                    },
                    new XActivity
                    {
                        ActivityKey = 70239,
                        FrequencyMeasure = "Monthly",
                        LoggedByName = "Tom",
                        Title = "Portable Appliance Testing",
                        CategoryKey = 1,
                        CurrentOwnerKey = 1,
                        EstCost = 100,
                        LoggedByKey = 1,
                        PropertyKey=1,
                        DateDue = DateTime.Now.AddDays(-4),
                        Description = @"All portable appliances must be tested on the correct frequency and labelled and dated to confirm the test according to The Electricity At Work regulations 1989, and in accordance with the IEE Code of Practice for Service Inspection and Testing of Electrical Equipment"
                    },
                    new XActivity
                    {
                        ActivityKey = 70244,
                        FrequencyMeasure = "Yearly",
                        LoggedByName = "John Smith",
                        Title = "Fences, boundary walls and gates",
                        CategoryKey = 1,
                        CurrentOwnerKey = 1,
                        EstCost = 100,
                        LoggedByKey = 1,
                        PropertyKey=1,
                        DateDue = DateTime.Now.AddDays(-4),
                        Description = @"Check gates for correct operation, inspect and maintain boundary walls, fences etc., in safe condition and request ad hoc repairs as required."
                    }
                };
            }
        }

        public Weekly()
        {
            InitializeComponent();
            // This stored list is the source the search filter narrows; it is never changed, so
            // clearing the search text restores all three.
            BindingContext = Model;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reassigning on each appearance shows the full list again, even if the search bar
            // still holds text.
            this.listView.ItemsSource = Model;
        }

        void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection raises this event with a null item, which is ignored here.
            if (e.SelectedItem == null) return;
            // The row stays selected, so tapping it again fires nothing.
            var activity = (XActivity)e.SelectedItem;
            Navigation.PushAsync(new Edit(activity));
        }

        void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Filtering is case-sensitive: "Gates" matches nothing, while "gates" matches activity
            // 70244 through its title and description; whitespace-only text counts as empty.
            listView.BeginRefresh();
            var list = (List<XActivity>)BindingContext;
            if (!string.IsNullOrWhiteSpace(e.NewTextValue))
            {
                list =
                    list.Where(i => i.Title.Contains(e.NewTextValue) || i.Description.Contains(e.NewTextValue))
                        .ToList();
            }
            this.listView.ItemsSource = list;
            listView.EndRefresh();
        }

        async void OnOpenPupup(object sender, EventArgs e)
        {
        }

        public void OnEdit(object sender, EventArgs e)
        {
            var button = (Button)sender;
            // CommandParameter is read as text and parsed, so a value like "70239" selects
            // Portable Appliance Testing; a non-numeric value throws FormatException.
            var activityKey = int.Parse(button.CommandParameter.ToString());
            // The search runs over a newly built Model, so Edit gets a fresh copy of the activity;
            // an unknown key yields null.
            var activity = Model.Where(s => s.ActivityKey == activityKey).FirstOrDefault();

            Navigation.PushAsync(new Edit(activity));
        }

        /// <summary>
        /// Behaves like OnEdit and opens the Edit page for the keyed activity.
        /// </summary>
        public void OnComplete(object sender, EventArgs e)
        {
            var button = (Button)sender;
            var activityKey = int.Parse(button.CommandParameter.ToString());
            var activity = Model.Where(s => s.ActivityKey == activityKey).FirstOrDefault();

            Navigation.PushAsync(new Edit(activity));
        }

        public async void OnInfoClicked(object sender, EventArgs e)
        {
            var button = (Button)sender;
            var activityKey = int.Parse(button.CommandParameter.ToString());
            var activity = Model.Where(s => s.ActivityKey == activityKey).FirstOrDefault();

            // HtmlDecode turns entities such as "&amp;" into "&" before the text is shown.
            await DisplayAlert("Info", WebUtility.HtmlDecode(activity.Description), "OK");
        }
    }
}
