/*
 * Lets the user switch to another user of the current property, chosen by email in a picker.
 * Saving moves the logged-in flag to that user, makes it App.CurrentUser and closes the page.
 */
using ZENRIREN.XRest.Models;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SwitchUser : ContentPage
    {
        public SwitchUser()
        {
            InitializeComponent();
            BindingContext = App.CurrentUser;
        }

        void OnSave(object sender, EventArgs e)
        {
            // With no user chosen (the current one may not belong to this property) nothing
            // changes.
            if (pkrSwithcUsers.SelectedIndex < 0) return;
            // The picker entries are emails, so the selection is mapped back to a user row by
            // email.
            var selectedUser =  App.Database.Users_GetByEmail(pkrSwithcUsers.Items[pkrSwithcUsers.SelectedIndex]);
            // The old user is cleared and saved before the new one is marked and saved, and
            // App.CurrentUser is replaced last.
            App.CurrentUser.CurrentlyLoggedIn = false;
            App.Database.Users_Save(App.CurrentUser);

            selectedUser.CurrentlyLoggedIn = true;
            App.Database.Users_Save(selectedUser);
            App.CurrentUser = selectedUser;

            Navigation.PopAsync();
        }

        void OnCancel(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            pkrSwithcUsers.Items.Clear();

            var users = App.Database.Users_AllByPropertyID(App.CurrentProperty.PL1Key);

            for (int i = 0; i < users.Count; i++)
            {
                var user = users[i];
                pkrSwithcUsers.Items.Add(user.Email);

                // The current user is preselected when it is listed among the property's users.
                if (user.UserKey == App.CurrentUser.UserKey)
                {
                    pkrSwithcUsers.SelectedIndex = i;
                }
            }
        }
    }
}
