/*
 * A tabbed page that sets up the online toolbar and renames its first tab whenever an Overdue page
 * sends the "activity_tab_title_changed" message carrying a new title string.
 */
using RenriTec.Pages.Online.Issues;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages.Online.Activities
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Index : TabbedPage
    {
       public Index()
        {
            InitializeComponent();
            Utils.SetToolBarOnline(this);

            MessagingCenter.Subscribe<Overdue, string>(this, "activity_tab_title_changed", (sender, arg) => {
                this.Children[0].Title = arg;
            });
        }
        protected override async void OnAppearing()
        {                       
        }
    }
}
