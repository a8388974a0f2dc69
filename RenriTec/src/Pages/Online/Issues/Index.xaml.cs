/*
 * Picks which tab opens, based on the user's admin level and the remembered App.IssueTab. Users
 * above IssuesOnly get all four tabs. Lower levels see the third tab titled "Opened" and lose the
 * second tab.
 */
namespace RenriTec.Pages.Online.Issues
{
    using System;
    using Xamarin.Forms;

    /// <summary>
    /// Index page.
    /// </summary>
    public partial class Index : TabbedPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Index"/> class.
        /// </summary>
        public Index()
        {
            this.InitializeComponent();
            Utils.SetToolBarOnlineIssuesIndex(this);

            // Admin levels above IssuesOnly map each remembered tab value to its own child page
            // index.
            if (App.CurrentSettings.CurrentUserAdminLevel > (int)XRest.Settings.AdminLevel.IssuesOnly)
            {
                if (App.IssueTab == App.IssuesSelectedTab.All)
                {
                    this.CurrentPage = this.Children[2];
                    return;
                }
                else if (App.IssueTab == App.IssuesSelectedTab.New)
                {
                    this.CurrentPage = this.Children[0];
                    return;
                }
                else if (App.IssueTab == App.IssuesSelectedTab.Closed)
                {
                    this.CurrentPage = this.Children[3];
                    return;
                }
                else
                {
                    // Any App.IssueTab value not matched above selects the second child.
                    this.CurrentPage = this.Children[1];
                }
            }
            else
            {
                // At IssuesOnly or lower, the third child is retitled. Only the All value moves
                // the selection; any other value leaves the default first child selected.
                this.Children[2].Title = "Opened";

                if (App.IssueTab == App.IssuesSelectedTab.All)
                {
                    this.CurrentPage = this.Children[2];
                }

                // The second child is removed only after the third has been picked as a page
                // reference. The count check makes sure a page is removed only while all four are
                // present.
                if (this.Children.Count == 4)
                {
                    this.Children.RemoveAt(1);
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Index"/> class.
        /// </summary>
        /// <param name="page">Page.</param>
        public Index(Page page)
            : this()
        {
            // The parameterless constructor has already chosen a tab. A non-null page overrides
            // that choice, and null keeps it.
            if (page != null)
            {
                this.CurrentPage = page;
            }
        }

        /// <summary>
        /// Called when OnAppearing.
        /// </summary>
        protected override async void OnAppearing()
        {
        }
    }
}
