/*
 * Shows one activity bound as the page's BindingContext; Save and Cancel both just pop the page,
 * and neither handler stores anything.
 */
using PriveRa.Offline.Models;
using Xamarin.Forms;

namespace RenriTec.Pages.Activities
{
    public partial class Details : ContentPage
    {
        public Details(XActivity activity)
        {
            InitializeComponent();
            BindingContext = activity;

        }

        void OnSave(object sender, System.EventArgs e)
        {
            Navigation.PopAsync();
        }

        void OnCancel(object sender, System.EventArgs e)
        {
            Navigation.PopAsync();
        }
    }
}
