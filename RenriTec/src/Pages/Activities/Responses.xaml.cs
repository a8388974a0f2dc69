/*
 * Shows the change history for an activity as a list of four fixed sample responses. The activity
 * is kept in CurrentActivity, but the list is not built from it. The constructor stores the list
 * as BindingContext, and OnAppearing casts it back to set the list view's items.
 */
using PriveRa.Offline.Models;
using ZENRIREN.XRest.Models;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace RenriTec.Pages.Activities
{
    public partial class Responses : ContentPage
    {
        public XActivity CurrentActivity;

        public Responses(XActivity activity)
        {
            CurrentActivity = activity;
            InitializeComponent();

            var resp = new List<XIssueResponse>()
            {
                new XIssueResponse()
                {
                    Response = "Assigned to was changed from \"John Smith\" to \"A Boss\"",
                    DateLogged = DateTime.Now.AddDays(-1 * new Random().Next(0,30)),
                    LoggedByName = "John Smith"
                },
                new XIssueResponse()
                {
                    Response = "Assigned to was changed from \"Tom\" to \"Ana\"",
                    DateLogged = DateTime.Now.AddDays(-1 * new Random().Next(0, 30)),
                    LoggedByName = "Tom"
                },
                new XIssueResponse()
                {
                    Response = "Title was changed from \"Test\" to \"Internal & External Decorations - Periodic\"",
                    DateLogged = DateTime.Now.AddDays(-1 * new Random().Next(0, 30)),
                    LoggedByName = "Ana"
                },
                new XIssueResponse()
                {
                    Response = "Date Due was changed from \"21 Feb 2016\" to \"02 Feb 2016\" ",
                    DateLogged = DateTime.Now.AddDays(-1 * new Random().Next(0, 30)),
                    LoggedByName = "Mark"
                }
            };

            BindingContext = resp;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The cast relies on BindingContext still being the list set in the constructor.
            this.listView.ItemsSource = (List<XIssueResponse>)BindingContext;
        }
    }
}
