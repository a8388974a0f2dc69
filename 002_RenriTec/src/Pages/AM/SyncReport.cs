using Microsoft.AppCenter.Crashes;
using PriveRa.Offline;
using RenriTec.ViewModels.AM;
using Xamarin.Forms;

namespace RenriTec.Pages.AM
{
    public partial class SyncReport : TabbedPage
    {
        public SyncReport()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Selects the given page as the current tab; when it has the same type as the second
        /// child, that existing child is selected instead.
        /// </summary>
        public SyncReport(Page page) : this()
        {
            if (page != null)
            {
                this.CurrentPage = page;
                // This comparison assumes the tabbed page has at least two children.
                if (page.GetType() == this.Children[1].GetType())
                {
                    this.CurrentPage = this.Children[1];
                }
            }
        }

    }
}
