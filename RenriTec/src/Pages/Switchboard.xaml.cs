/*
 * Shows three switchboard cards (Activities, Issues, Contracts) and opens a page when one is
 * tapped. The constructor builds the page, sets a binding-context model holding the current
 * property and user plus a label-only card set, and adds the toolbar. OnAppearing then gives the
 * list a second card set with icons and counts written into the labels. OnSelect reads the tapped
 * card's Title and pushes the matching page onto this page's navigation stack. The Opt values are
 * the same fixed 0, 5 and 10 on every card in both sets.
 */
using ZENRIREN.XRest.Models;
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Microsoft.AppCenter.Analytics;

namespace RenriTec.Pages
{
    public partial class Switchboard : ContentPage
    {
        #region CTOR
        /// <summary>
        /// Default Constructor               
        /// </summary>
        public Switchboard()
        {
            // Must run first, since it creates the XAML-named elements such as listView that
            // OnAppearing later fills.
            InitializeComponent();

            // This first set of items only sets the binding context. OnAppearing replaces the
            // list's ItemsSource with a different set, and that set is what the list shows.
            XvmSwitchboard switchboard = new XvmSwitchboard()
            {
                CurrentProperty = App.CurrentProperty,
                CurrentUser = App.CurrentUser,
                Items = new List<XSwitchboardItems>()
                {
                    new XSwitchboardItems()
                    {                        
                        // Every card uses the same Opt values in steps of five, 0, 5 and 10, in
                        // both card sets.
                        Title = "Activities",
                        Opt1Label = "Overdue",
                        Opt1Value = 00,

                        Opt2Label = "4 Weeks",
                        Opt2Value = 05,

                        Opt3Label = "12 Weeks",
                        Opt3Value = 10,
                                        
                    },
                    new XSwitchboardItems()
                    {
                        Title = "Issues",
                        Opt1Label = "My Issues",
                        Opt1Value = 00,

                        Opt2Label = "All Issues",
                        Opt2Value = 05,

                        Opt3Label = "Closed",
                        Opt3Value = 10,
                    },
                    new XSwitchboardItems()
                    {
                        Title = "Contracts",
                        Opt1Label = "Overdue",
                        Opt1Value = 00,

                        Opt2Label = "4 Weeks",
                        Opt2Value = 05,

                        Opt3Label = "12 Weeks",
                        Opt3Value = 10,
                    },
                },
            };

            // The model keeps the App.CurrentProperty and App.CurrentUser references read at
            // construction, so reassigning either later does not change this page's model.
            this.BindingContext = switchboard;

            // Called last, after the binding context is set, and is passed the page itself.
            Utils.SetToolBar(this);
        }
        #endregion



        #region EVENTS

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Rebuilt on every appearance. The counts are fixed text inside the labels, not values
            // read from data.
            XvmSwitchboard switchboard = new XvmSwitchboard()
            {
                CurrentProperty = App.CurrentProperty,
                CurrentUser = App.CurrentUser,
                Items = new List<XSwitchboardItems>()
                {
                    new XSwitchboardItems()
                    {
                        // The resource indexer throws if the key is missing. The "as string" cast
                        // gives a null icon if the stored value is not a string.
                        Title = "Activities",
                        Icon = Application.Current.Resources["IconClockO"] as string,
                        Opt1Label = "Overdue: 2",
                        Opt1Value = 00,

                        Opt2Label = "4 Weeks: 6",
                        Opt2Value = 05,

                        Opt3Label = "12 Weeks: 10",
                        Opt3Value = 10,

                    },
                    new XSwitchboardItems()
                    {
                        Title = "Issues",
                        Icon = Application.Current.Resources["IconLightbulbO"] as string,
                        Opt1Label = "My Issues: 3",
                        Opt1Value = 00,

                        Opt2Label = "All Issues: 5",
                        Opt2Value = 05,

                        Opt3Label = "Closed: 123",
                        Opt3Value = 10,
                    },
                    new XSwitchboardItems()
                    {
                        Title = "Contracts",
                        Icon = Application.Current.Resources["IconEdit"] as string,
                        Opt1Label = "Overdue: 5",
                        Opt1Value = 00,

                        Opt2Label = "4 Weeks: 6",
                        Opt2Value = 05,

                        Opt3Label = "12 Weeks: 3",
                        Opt3Value = 10,
                    },
                },
            };

            // Binds the list directly, which takes precedence over the BindingContext set in the
            // constructor.
            listView.ItemsSource = switchboard.Items;


        }

        private void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            // A null selection would make item.Title throw below, so it is ignored.
            if (e.SelectedItem == null) return;
            // A direct cast, which would throw if the list held anything but XSwitchboardItems.
            // Both card sets hold only that type.
            XSwitchboardItems item = (XSwitchboardItems)e.SelectedItem;

            // Dispatch matches on the Title text, so renaming an item also means changing its case
            // here. Unknown titles do nothing.
            switch (item.Title)
            {
                case "Issues":
                    // PushAsync is not awaited, so the handler returns before the navigation
                    // finishes.
                    this.Navigation.PushAsync(new Issues.Index());
                    break;

                case "Activities":
                    this.Navigation.PushAsync(new Activities.Index());
                    break;

                // Contracts opens another Switchboard.
                case "Contracts":
                    // Each tap builds a new page, which runs the constructor again and adds one
                    // more page to the stack.
                    this.Navigation.PushAsync(new Switchboard());
                    break;



                // No current card reaches this case, since all three titles have their own case.
                default:
                    break;
            }
        }
        #endregion



    }
}
