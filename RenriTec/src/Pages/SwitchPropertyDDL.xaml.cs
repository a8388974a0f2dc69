/*
 * Lets the user pick a property from a picker of property names. Saving moves the logged-in flag
 * to that property, makes it current and replaces this page with SyncBasic, which syncs data for
 * it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ZENRIREN.XRest.Models;
using Plugin.Connectivity;
using Plugin.FilePicker;
using PriveRa.Offline.Models;
using ZXing.Net.Mobile.Forms;
using ZXing;

namespace RenriTec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SwitchPropertyDDL : ContentPage
    {
        public SwitchPropertyDDL()
        {
            InitializeComponent();
            // Assigning the BindingContext triggers OnBindingContextChanged, which fills the
            // picker.
            BindingContext = App.CurrentUser;
        }

        async void OnSave(object sender, EventArgs e)
        {
            // The picker holds PL1Name values, so the selected text is looked up by name.
            var newSelectedProperty = App.Database.Property_GetByName(pkrSwitchProperty.Items[pkrSwitchProperty.SelectedIndex]);
            App.CurrentProperty.CurrentlyLoggedIn = false;
            App.Database.Property_Save(App.CurrentProperty);

            newSelectedProperty.CurrentlyLoggedIn = true;
            App.Database.Property_Save(newSelectedProperty);
            App.CurrentProperty = newSelectedProperty;

            await Navigation.PushAsync(new SyncBasic());
            // Removing this page after the push keeps back navigation from returning to the
            // picker.
            Navigation.RemovePage(this);
        }

        void OnCancel(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            pkrSwitchProperty.Items.Clear();

            var properties = App.Database.Property_All();

            for (int i = 0; i < properties.Count; i++)
            {
                var property = properties[i];
                pkrSwitchProperty.Items.Add(property.PL1Name);

                // The current property's entry is preselected, so saving without a change keeps
                // the same property but still runs the sync again.
                if (property.PL1Key == App.CurrentProperty.PL1Key)
                {
                    pkrSwitchProperty.SelectedIndex = i;
                }
            }
        }
    }
}
