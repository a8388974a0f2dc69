namespace RenriTec.Pages.Online.Issues
{
    using Xamarin.Forms;

    /// <summary>
    /// LinkActivitiesTab page.
    /// </summary>
    public partial class LinkActivitiesTab : TabbedPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LinkActivitiesTab"/> class.
        /// </summary>
        /// <param name="itemKey">Item Key.</param>
        /// <param name="itemTitle">Item title.</param>
        public LinkActivitiesTab(int itemKey, string itemTitle)
        {
            this.InitializeComponent();
            // Key 0 with an empty title is passed to the Edit page along with this issue's key and
            // title.
            var pCreateLinkActivities = new Pages.Online.Activities.Edit(0, string.Empty, itemKey, itemTitle);
            this.Children.Add(pCreateLinkActivities);
            var pSearchActivityLinks = new LinkActivitiesPicker(itemKey, itemTitle);
            this.Children.Add(pSearchActivityLinks);
        }

        /// <summary>
        /// Called when OnAppearing.
        /// </summary>
        protected override async void OnAppearing()
        {
        }
    }
}
