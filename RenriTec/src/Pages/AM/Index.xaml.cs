using PriveRa.Offline;

using Xamarin.Forms;

namespace RenriTec.Pages.AM
{
    public partial class Index : TabbedPage
    {
        #region Constructor and Presenter
        public Index()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null page leaves the default first tab selected.
        /// </summary>
        public Index(Page page) : this()
        {
            if (page != null)
            {
                CurrentPage = page;
            }
        }

        #endregion Constructor and Presenter
    }
}
