/*
 * Lists the disposal records of the asset held in App.AssetKey and shows their count in the page
 * title. When a user key above zero is set, the id constructor adds "Dispose items" toolbar
 * entries that push DispolsalsAdd. Every time the page appears it reloads from the database, and
 * pull-to-refresh reloads it again.
 */
using PriveRa.Offline;
using RenriTec.Pages;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages.AM
{
    public partial class Disposals : ContentPage
    {
        private bool _isRefreshing;
        public bool IsRefreshing
        {
            get
            {
                return _isRefreshing;
            }
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }
        public Disposals()
        {
            InitializeComponent();
            // Only iOS gets a tab icon.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                IconImageSource = "disposals_blue_32.png";
            }
        }

        public Disposals(int id) : this()
        {
            if (App.CurrentSettings != null)
            {
                // If CurrentUserKey is null the comparison is false, so no toolbar items are
                // added.
                if (App.CurrentSettings.CurrentUserKey > 0)
                {
                    this.ToolbarItems.Add(new ToolbarItem("Dispose items", "plus.png", async () =>
                    { await Navigation.PushAsync(new DispolsalsAdd(id)); },
                    ToolbarItemOrder.Primary));
                    // Android gets a second copy of the action in the secondary menu as well.
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        this.ToolbarItems.Add(new ToolbarItem("Dispose items", null, async () =>
                        { await Navigation.PushAsync(new DispolsalsAdd(id)); },
                        ToolbarItemOrder.Secondary));
                    }
                }
            }
            // Called here only so the title shows the count; the returned model is discarded.
            GetData();
        }

        protected override void OnAppearing()
        {
            // Reloading on every appearance means a disposal saved in DispolsalsAdd shows up after
            // that page pops.
            var vm = GetData();
            SetListViewSource(vm.Disposals);
            listView.RefreshCommand = new Command(() => {
                listView.IsRefreshing = true;
                // The refresh command sets ItemsSource directly, so the footer text is not changed
                // by a refresh.
                listView.ItemsSource = GetData().Disposals;
                listView.IsRefreshing = false;
            });
        }

        public XvmAssetDisposals GetData()
        {
            XvmAssetDisposals vm = this.GetModel(App.AssetKey);

            // For example, three records give the title "Disp. (3)".
            this.Title = string.Format("Disp. ({0})", vm.Disposals.Count);

            return vm;
        }

        protected void SetListViewSource(List<XAssetQuantityChanges> items)
        {
            this.listView.ItemsSource = items;
            // An empty footer hides the message; a null or empty list shows "No disposals yet."
            // instead.
            if (items != null && items.Count > 0)
            {
                this.listView.Footer = string.Empty;
                this.listView.FooterTemplate = null;
            }
            else
            {
                this.listView.Footer = "No disposals yet.";
                this.listView.FooterTemplate = null;
            }
        }

        protected XvmAssetDisposals GetModel(int id)
        {
            // Pairs the asset with its quantity-change records, both looked up by App.AssetKey.
            return new XvmAssetDisposals(App.Database.Assets_GetByID(App.AssetKey))
            {
                Disposals = App.Database.XAssetQuantityChanges_GetAllByAsset(App.AssetKey)
            };
        }
    }
}
