using System.Linq;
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
        /// Selects the child of the given page's type as the current tab (the given page itself
        /// is not one of the tabs).
        /// </summary>
        public SyncReport(Page page) : this()
        {
            if (page != null)
            {
                this.CurrentPage = this.Children.FirstOrDefault(c => c.GetType() == page.GetType()) ?? page;
            }
        }

    }
}
