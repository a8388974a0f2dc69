/*
 * Shows a dashboard of summary cards for the current property and sends a tapped card to its
 * section. The constructor binds placeholder cards. GetData runs on each appearance and refresh
 * and builds the real cards: activity and issue counts from the property summary API for the
 * water, planning and issues apps, and asset count, value and sync state from the local database
 * for the water and asset apps. OnSelect matches a card by its Title text, so titles set here must
 * match its cases. OnGet, OnPut and OnPost each send one API request and do not use the result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Newtonsoft.Json;
using PriveRa.Online;
using PriveRa.Online.Models;
using Xamarin.Forms;
using Settings = ZENRIREN.XRest.Settings;

// ReSharper disable once CheckNamespace
namespace RenriTec.Pages.Online
{
    public partial class Switchboard
    {
        #region Constructor
        
        public Switchboard()
        {
            InitializeComponent();
            
            //Bind the callout data
            var model = new XvmSwitchboard
            {
                CurrentSettings = App.CurrentSettings,
                Items = new System.Collections.Generic.List<XSwitchboardItems>
                {
                    new XSwitchboardItems
                    {
                        Title = "Activities",
                        Opt1Label = "Overdue",
                        Opt1Value = 0,
                        Opt2Label = "4 Weeks",
                        Opt2Value = 5,
                        Opt3Label = "12 Weeks",
                        Opt3Value = 10,
                    },
                    new XSwitchboardItems
                    {
                        Title = "Issues",
                        Opt1Label = "My Issues",
                        Opt1Value = 0,
                        Opt2Label = "All Issues",
                        Opt2Value = 5,
                        Opt3Label = "Closed",
                        Opt3Value = 10,
                    },
                    new XSwitchboardItems
                    {
                        Title = "Contracts",
                        Opt1Label = "Overdue",
                        Opt1Value = 0,
                        Opt2Label = "4 Weeks",
                        Opt2Value = 5,
                        Opt3Label = "12 Weeks",
                        Opt3Value = 10,
                    },
                }
            };
            // These placeholder cards stay in the binding context. GetData sets the list view's
            // ItemsSource directly and never updates this model.
            this.BindingContext = model;
        }
        #endregion
        #region Events

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await GetData();
            // The refresh command is attached only after the first load completes, so pulling
            // before then does nothing.
            listView.RefreshCommand = new Command(async () =>
            {
                listView.IsRefreshing = true;
                await GetData();
                listView.IsRefreshing = false;
            });
        }

        
        public async Task<int> GetData()
        {
            // Each call starts a new card list, so cards from an earlier load are not kept. Only
            // the sections whose app conditions below match add cards.
            var model = new XvmSwitchboard
            {
                CurrentSettings = App.CurrentSettings,
                Items = new System.Collections.Generic.List<XSwitchboardItems>()
            };

            // Only these three apps get activity and issue cards; the asset app skips this
            // request.
            if (App.AppName == Settings.AppNames.xVikingWaterMgmt 
                || App.AppName == Settings.AppNames.xVikingPlanning
                || App.AppName == Settings.AppNames.xVikingPlasant
                )
            {
                var propSummaryUri = App.WebApi.GenerateUri("properties/propertySummary");

                var response = await App.WebApi.MakeApiCall(propSummaryUri, System.Net.Http.HttpMethod.Post, this);

                // Any other failure skips these two cards and goes on to the asset section. Only
                // RequireLogin stops the load early.
                if (response.Status == WebApiResponse.Statuses.Ok)
                {

                    // One XMultiProp carries the counts for the current property. A null
                    // IssueCosts shows as £0 through GetValueOrDefault.
                    var xmp = JsonConvert.DeserializeObject<XMultiProp>(response.ResponseContent);
                    model.Items.AddRange(
                        new System.Collections.Generic.List<XSwitchboardItems>
                        {
                            new XSwitchboardItems
                            {
                                // These titles must stay equal to the strings OnSelect switches
                                // on, or a tap on the card does nothing.
                                Title = "Activities",
                                Icon = Application.Current.Resources["IconClockO"] as string,
                                Opt1Label = $"Overdue: {xmp.OverdueActivities}",
                                Opt1Value = 0,
                                Opt2Label = $"4 Weeks: {xmp.FourWeekActivities}",
                                Opt2Value = 5,
                                Opt3Label = $"12 Weeks: {xmp.TwelveWeekActivities}",
                                Opt3Value = 10,
                            },
                            new XSwitchboardItems
                            {
                                Title = "Issues",
                                Icon = Application.Current.Resources["IconLightbulbO"] as string,
                                Opt1Label = $"Issues: {xmp.Issues}",
                                Opt1Value = 0,
                                Opt2Label = $"Cost: £{xmp.IssueCosts.GetValueOrDefault()}",
                                Opt2Value = 5,
                                Opt3Label = "",
                                Opt3Value = 10,
                            },
                        });
                }
                else if (response.RequireLogin)
                {
                    // The user was logged off: there is no property left to count.
                    return 0;
                }
            }

            // The water app gets both the summary cards and the asset card; the asset app gets
            // only the asset card.
            if (App.AppName == Settings.AppNames.xVikingWaterMgmt || App.AppName == Settings.AppNames.xVikingAssetMgmt)
            {
                var qty = (decimal)0.00;
                decimal? value = 0.00m;
                // Assets come from the local database for the current property, so this card does
                // not depend on the API call above.
                var items = App.Database.Assets_GetAll(App.CurrentSettings.CurrentPropertyKey);
                // A null result adds no Assets card, while an empty list still gives a card
                // showing zeros.
                if(items != null)
                {
                    // For example, assets with quantities 2 and 3 give "Count: 5".
                    qty = items.Sum(s => s.Quantity);
                    value = items.Sum(s => s.TotalCostCalculated);
                    value = value ?? 0;
                    model.Items.AddRange(
                        new System.Collections.Generic.List<XSwitchboardItems>
                        {
                            new XSwitchboardItems
                            {
                                // The sync flags use .Value of the nullable property key, so
                                // building this card needs a current property key.
                                Title = "Assets",
                                Icon = Application.Current.Resources["IconTag"] as string,
                                Opt1Label = $"Count: {qty}",
                                Opt1Value = 0,
                                Opt2Label = $"Total value: £{value.Value}",
                                Opt2Value = 5,
                                InitialSyncNeeded = App.Database.Sync_IsInitializationNeeded(App.CurrentSettings.CurrentPropertyKey.Value),
                                SyncNeeded = App.Database.Sync_IsNeeded(App.CurrentSettings.CurrentPropertyKey.Value),
                            },
                        });
                }
            }

            // Set directly on the list view, replacing whatever was shown before, including the
            // placeholder cards.
            listView.ItemsSource = model.Items;
            // The indicator is hidden whenever the load reaches this point, even if no card was
            // added. The RequireLogin return skips this.
            indicatorLogin.IsVisible = false;
            indicatorLogin.IsRunning = false;

            // Returns 1 when the list was bound; 0 is returned only when login is required.
            return 1;
        }

        private void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            var item = (XSwitchboardItems)e.SelectedItem;
            var menu = (MasterPage)Application.Current.MainPage;

            // Contracts renders this same page again. A title with no case falls through to the
            // Assets check below.
            switch (item.Title)
            {
                case "Issues":
                    menu.RenderMenu(typeof (Pages.Online.Issues.Index));
                    break;
                case "Activities":
                    menu.RenderMenu(typeof (Pages.Online.Activities.Index));
                    break;
                case "Contracts":
                    menu.RenderMenu(typeof (Pages.Online.Switchboard));
                    break;
            }

            // Only the Assets card needs the sync check, and with it a current property key.
            if (item.Title == "Assets")
            {
                var syncRequired = App.Database.Sync_IsInitializationNeeded(App.CurrentSettings.CurrentPropertyKey.Value);
                if (syncRequired)
                    menu.RenderMenu(typeof(Pages.AM.Sync));
                else
                    menu.RenderMenu(typeof(Pages.AM.Index));
            }
        }

        private async void OnGet(object sender, EventArgs e)
        {
            // Sends a GET for the user account; the response is not used here.
            var uri = App.WebApi.GenerateUri("account/getuser");

            await App.WebApi.MakeApiCall(uri, System.Net.Http.HttpMethod.Get, this);
        }

        private async void OnPut(object sender, EventArgs e)
        {
            // Sends a PUT to the overdue activities endpoint; the response is not used here.
            var uri = App.WebApi.GenerateUri("activities/overdue");

            await App.WebApi.MakeApiCall(uri, System.Net.Http.HttpMethod.Put, this);
        }

        private async void OnPost(object sender, EventArgs e)
        {
            // Same POST endpoint that GetData uses for the summary, but the response is not used
            // here.
            var uri = App.WebApi.GenerateUri("properties/PropertySummary");

            await App.WebApi.MakeApiCall(uri, System.Net.Http.HttpMethod.Post, this);
        }
        #endregion
    }
}
