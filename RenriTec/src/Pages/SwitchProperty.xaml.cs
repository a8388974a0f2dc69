/*
 * Lists all stored properties; on selection it makes the chosen one the logged-in current property
 * and opens a new MasterPage navigation stack.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZENRIREN.XRest.Models;
using Plugin.Connectivity;
using Plugin.FilePicker;
using ZXing.Net.Mobile.Forms;
using ZXing;
using PriveRa.Offline.Models;

namespace RenriTec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SwitchProperty : ContentPage
    {
        public SwitchProperty()
        {
            InitializeComponent();
            var properties = App.Database.Property_All();
            BindingContext = properties;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            listView.ItemsSource = App.Database.Property_All();
        }

        private void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            var selectedItem = (XProperty)e.SelectedItem;

            // The previous property is cleared and saved before the chosen one is marked and
            // saved. App.CurrentProperty is then replaced, so later pages read the new property.
            var property = App.CurrentProperty;
            property.CurrentlyLoggedIn = false;
            App.Database.Property_Save(property);

            selectedItem.CurrentlyLoggedIn = true;
            App.Database.Property_Save(selectedItem);
            App.CurrentProperty = selectedItem;

            // Wraps the MasterPage in its own NavigationPage with the bar hidden, and pushes that
            // page onto the current stack.
            var navigationPage = new NavigationPage(new MasterPage());
            NavigationPage.SetHasNavigationBar(navigationPage, false);
            Navigation.PushAsync(navigationPage);
        }
    }
}
