/*
 * Shows the response history of one issue, loaded once in the constructor and shown again from
 * BindingContext each time the page appears.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZENRIREN.XRest.Models;
using RenriTec.Pages.Issues;

namespace RenriTec.Pages.Issues
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Responses : ContentPage
    {
        /// <summary>
        /// The issue whose responses are listed; it is set before InitializeComponent and used for
        /// the lookup.
        /// </summary>
        public XIssue CurrentIssue;

        public Responses(XIssue issue)
        {
            CurrentIssue = issue;
            InitializeComponent();
            var responses = App.Database.IssueResponses_GetAllByIssueKey(CurrentIssue.IssueKey);
            this.BindingContext = responses;

            // The title shows the count only when responses exist; otherwise it keeps the XAML
            // title and shows the empty label.
            lblEmpty.IsVisible = responses.Count == 0;
            if (responses.Count > 0)
            {
                Title = string.Format("History ({0})", responses.Count);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Lists the responses loaded in the constructor rather than running a fresh query.
            listView.ItemsSource = (System.Collections.Generic.List<XIssueResponse>)this.BindingContext;
        }
    }
}
