/*
 * Loads the tabbed page's XAML and adds the toolbar set by Utils.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages.Issues
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Index : TabbedPage
    {
        public Index()
        {
            InitializeComponent();
            Utils.SetToolBar(this);
        }
    }
}
