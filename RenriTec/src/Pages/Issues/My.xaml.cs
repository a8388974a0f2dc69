/*
 * Lists the current user's issues, loaded once in the constructor; the title shows their count,
 * and selecting an issue opens its Edit page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZENRIREN.XRest.Models;
using RenriTec.Pages.Issues;

namespace RenriTec.Pages.Issues
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class My : ContentPage
    {
        public My()
        {
            InitializeComponent();
            var currentUser = App.CurrentUser;
            var issues = App.Database.Issues_GetAllByUserKey(currentUser.UserKey);
            BindingContext = issues;
            Title = string.Format("My ({0})", issues.Count);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reuses the list loaded in the constructor, so issues saved after this page was built
            // are not shown until the page is recreated.
            listView.ItemsSource = (System.Collections.Generic.List<XIssue>)this.BindingContext;
        }

        private void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            var selectedItem = (XIssue)e.SelectedItem;
            Navigation.PushAsync(new Edit(selectedItem));
        }
    }
}
