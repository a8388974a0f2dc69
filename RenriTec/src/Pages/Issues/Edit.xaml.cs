/*
 * Shows one issue as tabs titled with the issue's title: a Details page and a Responses page built
 * from the same issue object, plus the toolbar set by Utils.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZENRIREN.XRest.Models;
using RenriTec.Pages.Issues;

namespace RenriTec.Pages.Issues
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Edit : TabbedPage
    {
        public Edit(XIssue issue)
        {
            InitializeComponent();
            Title = issue.Title;
            Children.Add(new Details(issue));
            Children.Add(new Responses(issue));
            Utils.SetToolBar(this);
        }
    }
}
