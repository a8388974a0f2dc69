/*
 * Side-drawer shell of the app. The constructor puts four menu entries (Home, Activities, Switch
 * property, News) into the drawer list, each tied to a page type, and opens Switchboard inside a
 * NavigationPage as the first detail. When an entry is picked, a new instance of its page type is
 * created, wrapped in a new NavigationPage and shown as the detail, and the drawer closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Microsoft.AppCenter.Analytics;

namespace RenriTec.Pages
{
    public partial class MasterPage : MasterDetailPage
    {
        Menu masterPage;

        public MasterPage()
        {
            this.InitializeComponent();

            var masterPageItems = new List<MasterPageItem>();
            // Two entries take their icon from the app resources by key; the `as string` cast
            // gives null if the resource is not a string.
            masterPageItems.Add(new MasterPageItem
            {
                Title = "Home",
                IconSource = Application.Current.Resources["IconCalculator"] as string,
                TargetType = typeof(Switchboard)
            });

            masterPageItems.Add(new MasterPageItem
            {
                Title = "Activities",
                IconSource = "icon.png",
                TargetType = typeof(Activities.Index)
            });

            masterPageItems.Add(new MasterPageItem
            {
                Title = "Switch property",
                IconSource = Application.Current.Resources["IconCar"] as string,
                TargetType = typeof(SwitchProperty)
            });

            masterPageItems.Add(new MasterPageItem
            {
                Title = "News",
                IconSource = "icon.png",
                TargetType = typeof(News)
            });

            navigationDrawerList.ItemsSource = masterPageItems;



            // Activate
            NavigationPage navigationPage = new NavigationPage(new Switchboard());
            this.Detail = navigationPage;

        }

        private void OnMenuItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared; there is no page to open then.
            if (e.SelectedItem == null) return;
            var item = e.SelectedItem as MasterPageItem;


            // TargetType must be a Page type with a public parameterless constructor, otherwise
            // creation or the cast throws.
            NavigationPage page = new NavigationPage((Page)Activator.CreateInstance(item.TargetType));


            this.Detail = page;

            // Hides the drawer so the newly chosen page is visible.
            this.IsPresented = false;
        }
    }

}
