/*
 * Holds one button handler, which pushes a new Login page onto the navigation stack when the
 * button is clicked.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Templates : ContentPage
    {
        public Templates()
        {
            InitializeComponent();
        }

        async void OnButtonClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Login());
        }
    }
}
