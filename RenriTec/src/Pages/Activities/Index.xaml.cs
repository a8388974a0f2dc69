/*
 * A tabbed page that loads its XAML, then passes itself to Utils.SetToolBar.
 */
using Xamarin.Forms;

namespace RenriTec.Pages.Activities
{
    public partial class Index : TabbedPage
    {
        public Index()
        {
            InitializeComponent();
            Utils.SetToolBar(this);
        }
    }
}
