/*
 * Logs out as soon as the page is constructed. It clears stored activity types, issues and
 * settings, and also asset data for the Assets or combined build. It then drops the current user,
 * redraws the menu in its logged-out form and pushes a Login page without a navigation bar.
 */
using Xamarin.Forms;

namespace RenriTec.Pages.Online
{
	public partial class Logoff : ContentPage
	{
		public Logoff ()
		{
			InitializeComponent ();

		    App.Database.ActivityType_DeleteAll();
		    App.Database.Issues_DeleteAll();
		    App.Database.Settings_DeleteAll();

		    if (App.AppName == XRest.Settings.AppNames.None || App.AppName == XRest.Settings.AppNames.Assets)
		    {
		        App.Database.ClearAssetData();
            }

            App.CurrentUser = null;
            
		    var login = new Login();
            ((MasterPage) Application.Current.MainPage).RenderMenu();
            Navigation.PushAsync(login);

            NavigationPage.SetHasNavigationBar(login, false);
        }
	}
}
