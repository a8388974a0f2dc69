using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZENRIREN.XRest.Models;
using RenriTec.Pages.Issues;
using System.Linq;

namespace RenriTec.Pages.Issues
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class All : ContentPage
    {
        /// <summary>
        /// BindingContext keeps the current property's issues as the source for searching; the
        /// title count is taken from that list.
        /// </summary>
        public All()
        {
            InitializeComponent();
            var issues = App.Database.Issues_GetAllByPropertyKey(App.CurrentProperty.PL1Key);
            BindingContext = issues;
            Title = string.Format("All ({0})", issues.Count);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The visible list is limited to the current property, like the BindingContext list
            // used by the search.
            listView.ItemsSource = App.Database.Issues_GetAllByPropertyKey(App.CurrentProperty.PL1Key);
        }

        private void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            var selectedItem = (XIssue)e.SelectedItem;
            Navigation.PushAsync(new Edit(selectedItem));
        }

        void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            listView.BeginRefresh();
            var issues = (System.Collections.Generic.List<XIssue>)BindingContext;

            if (!string.IsNullOrWhiteSpace(e.NewTextValue))
            {
                // Matching is case-sensitive, and an issue with a null title or description throws
                // here.
                issues = issues.Where(i => i.Title.Contains(e.NewTextValue) || i.Description.Contains(e.NewTextValue)).ToList();
            }
            listView.ItemsSource = issues;

            ((TabbedPage)Parent).Children[1].Title = string.Format("All ({0})", issues.Count);
            listView.EndRefresh();
        }
    }
}
