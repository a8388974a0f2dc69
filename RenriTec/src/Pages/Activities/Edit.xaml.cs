/*
 * Builds a tabbed page titled with the activity's title, with a Details tab first and a Responses
 * tab second for the same activity, then applies Utils.SetToolBar.
 */
using PriveRa.Offline.Models;
using Xamarin.Forms;

namespace RenriTec.Pages.Activities
{
    public partial class Edit : TabbedPage
    {
        public Edit(XActivity activity)
        {
            InitializeComponent();

            Title = activity.Title;
            Children.Add(new Details(activity));
            Children.Add(new Responses(activity));
            Utils.SetToolBar(this);
        }
    }
}
