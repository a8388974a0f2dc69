using RenriTec.Data;
using RenriTec.Pages.Online;
using System;
using System.Linq;
using Xamarin.Forms;

using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using ZENRIREN.XRest.Models;
using static ZENRIREN.XRest.Settings;
using Plugin.Connectivity;
using PriveRa.Online.Models;
using PriveRa.Offline;
using System.Threading.Tasks;
using PriveRa;
using System.Threading;
using Xamarin.Forms.Xaml;

namespace RenriTec
{
	public partial class App : Application
	{
        public static string RestfulApiDomain = "https://api4.example";
        public static string RestfulApiVersion = "2.1.0";
        public static string RestfulApiUrl => $"{RestfulApiDomain}/{RestfulApiVersion}";
        public static string RestfulApiKey = "{RESTFUL_API_KEY}";
        public static AppNames AppName => AppNames.mobileLiveApp;
		public static string TeamEmail = "support@helpdesk.example";
        public static string TeamTelephone = "01632 960 000";


        private static EveryDatabase database;
        private static XWebApiService apiService;

		/* used as static references to frequently used data */
		public const Int32 AppKey = 2;
        /// <summary>
        /// Static state shared across pages; every page sees the same value, and nothing here
        /// resets it on logoff.
        /// </summary>
        public static int AssetKey = 0;
        public static bool AssetEditReload = false;
        public static XAsset Asset;
		public static IssuesSelectedTab IssueTab;

		/* static reference to the app */
		public static App Instance = null;
		public static CancellationTokenSource CancellationToken { get; set; }

		private int _counter = 0;

		/* these are used when authed using RestfulAPI_1 */
		private static XUser _CurrentUser = null;
		private static XProperty _CurrentProperty = null;

		/* these are used when authed using RestfulAPI6 */
		private static XSettings _Settings = null;
		private static XAppSettings _AppSettings = null;

		public enum IssuesSelectedTab
		{
			My = 1,
			All = 2,
			Closed = 3,
			New = 4
		}

		public App()
		{
            InitializeComponent();
            MasterPage mp = new MasterPage();
            this.MainPage = mp;

            /* static property of App */
            Instance = this;
		}

		#region -------------------------------- Authentication, Navigation & Data Handling ------------------

		/// <summary>
		/// Clears the stored settings, marks the user and property as logged out in the database,
		/// then pushes the login page onto the given page's stack without clearing it.
		/// </summary>
		public async Task<Boolean> Logoff(Page page)
		{
			/* remove existing settings */
			if (CurrentSettings != null) Database.Settings_DeleteAll();

			/* remove existing user */
			var user = CurrentUser;
			if (user != null)
			{
				// The flag is saved as false so the getters below no longer find this user as
				// logged in after the cached field is nulled.
				user.CurrentlyLoggedIn = false;
					Database.Users_Save(user);
			}
			CurrentUser = null;

			/* remove existing properties */
			var property = CurrentProperty;
			if (property != null)
			{
				property.CurrentlyLoggedIn = false;
				Database.Property_Save(property);
			}
			CurrentProperty = null;

			// The menu is rebuilt without the user, so it holds only the login entry.
			((MasterPage) MainPage).RenderMenu();

			/* nav stack to login */
			await page.Navigation.PushAsync(new Pages.Online.Login());

			return true;
		}

		#region authorised user (RestfulAPI_1)

		/// <summary>
		/// When no user is cached, each read goes to the database, and the result is not stored
		/// back into the field.
		/// </summary>
		public static XUser CurrentUser
		{
			get
			{
				if (_CurrentUser == null) return App.Database.Users_GetCurrentLoggedIn();
				else return _CurrentUser;
			}
			set
			{
				_CurrentUser = value;
			}
		}

		/// <summary>
		/// Falls back to the database the same way as CurrentUser, re-querying on every read while
		/// the field is null.
		/// </summary>
		public static XProperty CurrentProperty
		{
			get
			{
				if (_CurrentProperty == null) return App.Database.Property_GetCurrentLoggedIn();
				else return _CurrentProperty;
			}
			set
			{
				_CurrentProperty = value;
			}
		}

		#endregion

		#region authorised user (RestfulAPI6)

		/// <summary>
		/// Has no setter here, so the field stays null and each read queries the database unless it
		/// is set elsewhere in this class.
		/// </summary>
		public static XSettings CurrentSettings
		{
			get
			{
				if (_Settings == null)
				{
					return Database.Settings_Get();
				}
				else return _Settings;
			}
		}

		public static XAppSettings CurrentAppSettings
		{
			get
			{
				if (_AppSettings == null)
				{
					return Database.AppSettings_Get();
				}
				else return _AppSettings;
			}
		}

		public static void ClearCurrentSettings()
		{
			_Settings = null;
		}
		public static void ClearCurrentAppSettings()
		{
			_AppSettings = null;
		}



		#endregion

		/// <summary>
		/// Created lazily on first use; there is no lock, so two threads reaching this first could
		/// each build an instance.
		/// </summary>
		public static EveryDatabase Database
		{
			get
			{
				if (database == null)
				{
					database = new EveryDatabase();
				}
				return database;
			}
		}
		public static XWebApiService WebApi
		{
			get
			{
				if (apiService == null)
				{
					apiService = new XWebApiService();
				}
				return apiService;
			}
		}

		#endregion

		#region -------------------------------- Lifecycle ---------------------------------------------------

		protected override void OnStart()
		{
			// Handle when your app starts
			if (AppName == AppNames.mobileLiveApp)
			{
				// Returns straight away so only one AppCenter.Start call is made per launch.
				AppCenter.Start("ios={APPCENTER_IOS_SECRET_LIVE};android={APPCENTER_ANDROID_SECRET_LIVE};", typeof(Analytics), typeof(Crashes));
				return;
			}
			if (AppName == AppNames.mobileDevApp)
			{
				AppCenter.Start("ios={APPCENTER_IOS_SECRET_DEV};android={APPCENTER_ANDROID_SECRET_DEV};", typeof(Analytics), typeof(Crashes));
				return;
			}
			if (AppName == AppNames.patientPledgeApp)
			{
				AppCenter.Start("ios={APPCENTER_IOS_SECRET_PLEDGE};android={APPCENTER_ANDROID_SECRET_PLEDGE};", typeof(Analytics), typeof(Crashes));
				return;
			}
			// Used when AppName matches none of the names above.
			AppCenter.Start("ios={APPCENTER_IOS_SECRET_DEFAULT};android={APPCENTER_ANDROID_SECRET_DEFAULT};", typeof(Analytics), typeof(Crashes));
		}

		protected override void OnSleep()
		{
			// Handle when your app sleeps
		}

		protected override void OnResume()
		{
		}
		#endregion

		/// <summary>
		/// Loops every 30 seconds until CancellationToken is cancelled. Each call replaces the
		/// static source, so an earlier loop can no longer be cancelled through it.
		/// </summary>
		public async Task timer()
		{
            CancellationToken = new CancellationTokenSource();
            while (!CancellationToken.IsCancellationRequested)
            {
                try
                {
                    CancellationToken.Token.ThrowIfCancellationRequested();
                    // ContinueWith runs even when the delay is cancelled; the check inside keeps
                    // the sync from running then. Unwrap awaits the inner async lambda, so
                    // exceptions from AutoSync reach the catch below.
                    await Task.Delay(30000, CancellationToken.Token).ContinueWith(async (arg) =>
                    {
                        if (!CancellationToken.Token.IsCancellationRequested)
                        {
                            CancellationToken.Token.ThrowIfCancellationRequested();
                            await AutoSync();
                            // The alert and counter run on the main thread because DisplayAlert
                            // touches the UI.
                            Device.BeginInvokeOnMainThread(() => {
                                MainPage.DisplayAlert("completed", "auto sync", "can");
                                ++_counter;
                            });
                        }

                    }).Unwrap();
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                }
            }
        }

        /// <summary>
        /// Redirects the user to the login page after clearing the navigation stack
        /// </summary>
        /// <param name="navigation"></param>
        /// <returns></returns>
        public static async Task<int> RedirectToLogin(INavigation navigation)
		{
			/* clear the app's login navigation stack */
			await App.ClearNavigationStack(navigation);

			/* return user to login */
			Login loginPage = new Login();
			await navigation.PushAsync(loginPage);

			return 1;
		}

		/// <summary>
		/// clears the app's navigation stack (this will not clear for example a sharepoint/webview navigation stack)
		/// </summary>
		/// <param name="navigation"></param>
		/// <returns></returns>
		public static async Task<int> ClearNavigationStack(INavigation navigation)
		{
			/* clear the app's login navigation stack */
			var existingPages = navigation.NavigationStack.ToList();
			// Starts at 1 so the root page at index 0 stays; iterating over a copied list keeps
			// removals from shifting the indexes.
			for (int i = 1; i < existingPages.Count; i++)
			{
				navigation.RemovePage(existingPages[i]);
			}
			return 1;
		}

		public async Task<int> AutoSync()
		{
			if (CrossConnectivity.Current.IsConnected)
			{
				// Probes port 80 on the API host with a 5000 ms timeout, because being connected
				// does not prove the service can be reached.
				if (await CrossConnectivity.Current.IsRemoteReachable(RestfulApiDomain, 80, 5000))
				{
                    // Syncs only with a logged-in user and property that both have positive keys.
                    if (CurrentUser != null && CurrentProperty != null && CurrentUser.UserKey > 0 && CurrentProperty.PL1Key > 0)
                    {
					    /* sync data up and down */
					    var sync = new XRestService();
					    await sync.SyncDataAsync();
                    }
				}
			}

			// Always returns 0, whether or not a sync ran.
			return 0;
		}
    }
}
