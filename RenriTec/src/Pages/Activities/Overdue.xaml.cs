/*
 * Lists a fixed set of overdue sample activities, lets the user filter them by text and opens an
 * Edit page for a chosen one. The constructor binds the page to one copy of the Model list, and
 * the search handler filters that copy. OnAppearing and the button handlers read Model again,
 * which rebuilds the list. Row selection and the edit and complete buttons all push Edit; the info
 * button shows the decoded description in an alert.
 */
using PriveRa.Offline.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xamarin.Forms;

namespace RenriTec.Pages.Activities
{
    public partial class Overdue : ContentPage
    {
        /// <summary>
        /// Builds a new list on every read, so each call yields new XActivity objects with DateDue
        /// recomputed from the current time; for example the first item is due four days before the
        /// moment of the read.
        /// </summary>
        public List<XActivity> Model
        {
            get
            {
                return new List<XActivity>
                {
                    new XActivity
                    {
                        ActivityKey = 70238,
                        FrequencyMeasure = "Daily",
                        LoggedByName = "Tom",
                        Title = "Internal & External Decorations - Periodic",
                        CategoryKey = 1,
                        CurrentOwnerKey = 1,
                        EstCost = 100,
                        LoggedByKey = 1,
                        PropertyKey=1,
                        DateDue = DateTime.Now.AddDays(-4),
                        Description = @"Annually inspect internal and external finishes, including tiling, masonry and paintwork and report major defects and/or serious damage. Kitchens should be checked for flaking paint and treated. Kitchen walls above 2 metres require cleaning every 12 months and entire kitchen repainted every three years."
                    },
                    new XActivity
                    {
                        ActivityKey = 70241,
                        FrequencyMeasure = "Weekly",
                        LoggedByName = "Ana",
                        Title = "Emergency Lighting - 3 Month Test",
                        CategoryKey = 1,
                        CurrentOwnerKey = 1,
                        EstCost = 100,
                        LoggedByKey = 1,
                        PropertyKey=1,
                        DateDue = DateTime.Now.AddDays(-34),
                        Description = @"Emergency Lighting should be tested and where remedial work is identified this work should be completed. A certificate should be completed and displayed"
                    },
                    new XActivity
                    {
                        ActivityKey = 70247,
                        FrequencyMeasure = "Daily",
                        LoggedByName = "Mark",
                        Title = "Water Supply Systems - Supply & Distribution",
                        CategoryKey = 1,
                        CurrentOwnerKey = 1,
                        EstCost = 100,
                        LoggedByKey = 1,
                        PropertyKey=1,
                        DateDue = DateTime.Now.AddDays(-74),
                        Description = @"Periodic inspection and ad hoc repair of cold water supply and distribution pipe-work. Consider a service contract to check pipe-work for leaks and stop valves for correct operation. "
                    },
                    new XActivity
                    {
                        ActivityKey = 92962,
                        FrequencyMeasure = "Monthly",
                        LoggedByName = "Lena",
                        Title = "BCP review",
                        CategoryKey = 1,
                        CurrentOwnerKey = 1,
                        EstCost = 100,
                        LoggedByKey = 1,
                        PropertyKey=1,
                        DateDue = DateTime.Now.AddDays(-10),
                        Description = @"Review and update BCP"
                    }
                };
            }
        }

        public Overdue()
        {
            InitializeComponent();
            // The search handler filters this list; it is a separate copy from the one OnAppearing
            // shows, though both hold the same keys and texts.
            BindingContext = Model;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Each time the page appears the list is reset to all four items, which also drops any
            // filter the search text applied.
            this.listView.ItemsSource = Model;
        }

        void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, and that change also raises this
            // event.
            if (e.SelectedItem == null) return;
            var activity = (XActivity)e.SelectedItem;
            // The selection is not cleared, so tapping the same row again raises no new event.
            Navigation.PushAsync(new Edit(activity));
        }

        void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Matching uses string.Contains, which is case-sensitive: "BCP" keeps activity 92962,
            // "bcp" keeps none, and empty or whitespace-only text shows the whole list again.
            listView.BeginRefresh();
            var list = (List<XActivity>)BindingContext;
            if (!string.IsNullOrWhiteSpace(e.NewTextValue))
            {
                // Each keystroke filters the full bound list, not the previous result, so deleting
                // characters widens the match again.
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
            // The button's CommandParameter must render as a whole number such as "70241";
            // int.Parse throws on anything else.
            var activityKey = int.Parse(button.CommandParameter.ToString());
            // The key is looked up in a freshly built Model, so Edit receives a new object with
            // the same data, not the one shown in the row; FirstOrDefault gives null when no key
            // matches.
            var activity = Model.Where(s => s.ActivityKey == activityKey).FirstOrDefault();

            Navigation.PushAsync(new Edit(activity));
        }

        /// <summary>
        /// Does the same as OnEdit: it opens the Edit page for the keyed activity.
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

            // Description is HTML-decoded before display, so entities such as "&amp;" appear as
            // "&".
            await DisplayAlert("Info", WebUtility.HtmlDecode(activity.Description), "OK");
        }
    }
}
