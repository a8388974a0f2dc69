/*
 * Builds a two-tab page for one activity: an Issues.Edit page titled "New" and a LinkIssuesPicker
 * for linking existing issues, both given the activity key and title.
 */
using RenriTec.Pages.Online.Issues;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages.Online.Activities
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LinkIssuesTab : TabbedPage
    {
       public LinkIssuesTab(int itemKey, string itemTitle)
        {
            InitializeComponent();

            Issues.Edit newIssuePage = new Issues.Edit(0, "", itemKey, itemTitle);
            newIssuePage.Title = "New";
            this.Children.Add(newIssuePage);

            LinkIssuesPicker linkIssuesPicker = new LinkIssuesPicker(itemKey, itemTitle);

            this.Children.Add(linkIssuesPicker);
        }
        protected override async void OnAppearing()
        {                       
        }
    }
}
