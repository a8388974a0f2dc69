/*
 * Hosts the drawer menu and the detail area. On first appearance it builds the menu, and when a
 * user key is stored it reports the app version to the server and picks a start page. That page is
 * MyAccount when a newer build exists, and otherwise depends on the multisite flag and the app
 * name; with no user it shows Login. RenderMenu rebuilds the drawer list from the current settings
 * and app name, then selects the item for a requested page type. Selection runs
 * OnMenuItemSelected, which puts a new instance of that page into Detail, so other pages navigate
 * by calling RenderMenu.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using RenriTec.Data;

namespace RenriTec.Pages.Online
{
    public partial class MasterPage : MasterDetailPage
    {
        /// <summary>
        /// Guards the startup logic so it runs on the first appearance only; later appearances of
        /// this page do nothing, not even the base call.
        /// </summary>
        private bool _isAppearingLoaded;

        public MasterPage()
        {
            InitializeComponent();
        }

        private void OnMenuItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Null arrives when the selection is cleared; returning avoids calling Activator with
            // a null type.
            if (e.SelectedItem == null) return;
            // Each selection builds a fresh page through its parameterless constructor, so page
            // state is never reused. Choosing "Log out" constructs Logoff, whose constructor
            // performs the logout.
            var page = new NavigationPage((Page) Activator.CreateInstance(((MasterPageItem) e.SelectedItem).TargetType));
            Detail = page;

            // Closes the drawer after navigating.
            IsPresented = false;
        }

        protected override async void OnAppearing()
        {
            if (!_isAppearingLoaded)
            {
                base.OnAppearing();

                // Default menu
                RenderMenu();

                // Default startup page
                if (App.CurrentSettings.CurrentUserKey != null)
                {
                    var versionModel = new PriveRa.Offline.Models.XvmVersion
                    {
                        AppName = App.AppName,
                        OS = DeviceInfo.Platform.ToString()
                    };

                    // DependencyService.Get returns null when no platform implementation is
                    // registered; the resulting exception is caught and the version is reported as
                    // "n/a".
                    try
                    {
                        var versionDependency = DependencyService.Get<IVersion>();
                        versionModel.Version = versionDependency.Version;
                        versionModel.BuildNumber = versionDependency.BuildNumber;
                    }
                    catch (Exception)
                    {
                        versionModel.Version = "n/a";
                        versionModel.BuildNumber = "n/a";
                    }

                    XRest.Models.XRelease currentRelease = null;
                    // A failed version lookup leaves currentRelease null, so startup continues
                    // with the normal start page.
                    try
                    {
                        currentRelease = await App.WebApi.GetVersionInfo(Detail, versionModel);
                    }
                    catch (Exception)
                    {
                        
                    }

                    // A newer build sends the user to MyAccount, which shows the update notice.
                    // The flag is set here because the return skips the assignment at the end.
                    if (currentRelease != null && currentRelease.IsNewerVersionAvailable(versionModel.BuildNumber))
                    {
                        RenderMenu(typeof(MyAccount));

                        _isAppearingLoaded = true;
                        return;
                    }

                    if (!App.CurrentSettings.CurrentUserIsMultisite)
                    {
                        if (App.AppName == XRest.Settings.AppNames.Activities)
                        {
                            RenderMenu(typeof(Activities.Index));
                        }
                        else if (App.AppName == XRest.Settings.AppNames.Issues)
                        {
                            RenderMenu(typeof(Issues.Index));
                        }
                        else if (App.AppName == XRest.Settings.AppNames.Assets)
                        {
                            // Requires a current property key, since .Value throws
                            // InvalidOperationException on an empty nullable; the Assets app opens
                            // Sync until that property has had its initial sync.
                            if (App.Database.Sync_IsInitializationNeeded(App.CurrentSettings.CurrentPropertyKey.Value))
                            {
                                RenderMenu(typeof(RenriTec.Pages.AM.Sync));
                            }
                            else
                            {
                                RenderMenu(typeof(RenriTec.Pages.AM.Index));
                            }
                        }
                        else
                        {
                            RenderMenu(typeof(Switchboard));
                        }
                    }
                    else
                    {
                        RenderMenu(typeof(SwitchProperty));
                    }
                }
                else
                {
                    // RenderMenu has already selected the Login item when no user is stored;
                    // replacing Detail here gives a Login page with its navigation bar hidden.
                    var loginPage = new Login();
                    NavigationPage.SetHasNavigationBar(loginPage, false);
                    Detail = new NavigationPage(loginPage);
                }

                _isAppearingLoaded = true;
            }
        }

        /// <summary>
        /// Rebuilds the drawer items on each call. When nobody is logged in, selectedPageType is
        /// overridden to Login, so callers cannot navigate elsewhere without a user.
        /// </summary>
        public void RenderMenu(Type selectedPageType = null, string search = null)
        {

            var masterPageItems = new List<MasterPageItem>();

            if (App.CurrentSettings != null && App.CurrentSettings.CurrentUserKey != null)
            {
                if (App.CurrentSettings.CurrentUserIsMultisite)
                {
                    masterPageItems.Add(new MasterPageItem
                    {
                        Title = "Multisite",
                        IconSource = (string)Application.Current.Resources["IconUsers"],
                        TargetType = typeof(SwitchProperty)
                    });
                }

                // The None app name marks the combined build, which gets the Switchboard plus
                // every module below.
                if (App.AppName == XRest.Settings.AppNames.None)
                {
                    masterPageItems.Add(new MasterPageItem
                    {
                        Title = "Switchboard",
                        IconSource = (string)Application.Current.Resources["IconListUl"],
                        TargetType = typeof(Switchboard)
                    });
                }

                if (App.AppName == XRest.Settings.AppNames.None || App.AppName == XRest.Settings.AppNames.Activities)
                {
                    masterPageItems.Add(new MasterPageItem
                    {
                        Title = "Activities",
                        IconSource = (string)Application.Current.Resources["IconClockO"],
                        TargetType = typeof(Activities.Index)
                    });
                }

                if (App.AppName == XRest.Settings.AppNames.None || App.AppName == XRest.Settings.AppNames.Issues)
                {
                    masterPageItems.Add(new MasterPageItem
                    {
                        Title = "Issues",
                        IconSource = (string)Application.Current.Resources["IconLightbulbO"],
                        TargetType = typeof(Issues.Index)
                    });
                }

                if (App.AppName == XRest.Settings.AppNames.None || App.AppName == XRest.Settings.AppNames.Assets)
                {
                    // The Assets entry points to Sync until the current property's initial sync is
                    // done, then to the asset index.
                    var assetSyncRequired =
                        App.Database.Sync_IsInitializationNeeded(App.CurrentSettings.CurrentPropertyKey.Value);

                    masterPageItems.Add(new MasterPageItem
                    {
                        Title = "Assets",
                        IconSource = (string) Application.Current.Resources["IconTag"],
                        TargetType = assetSyncRequired ? typeof(RenriTec.Pages.AM.Sync) : typeof(RenriTec.Pages.AM.Index)
                    });

                    masterPageItems.Add(new MasterPageItem
                    {
                        Title = "Sync",
                        IconSource = (string)Application.Current.Resources["IconRefresh"],
                        TargetType = typeof(RenriTec.Pages.AM.Sync)
                    });
                }

                masterPageItems.Add(new MasterPageItem
                {
                    Title = "Settings",
                    IconSource = (string)Application.Current.Resources["IconCog"],
                    TargetType = typeof(MyAccount)
                });

                masterPageItems.Add(new MasterPageItem
                {
                    Title = "Log out",
                    IconSource = (string)Application.Current.Resources["IconSignOut"],
                    TargetType = typeof(Logoff)
                });
            }
            else
            {
                // The logged-out menu holds only this item, with the app name appended for
                // single-app builds.
                var loginItem = new MasterPageItem
                {
                    Title = "Login to Every ",
                    IconSource = "icon.png",
                    TargetType = typeof(Login)
                };

                if (App.AppName != XRest.Settings.AppNames.None)
                {
                    loginItem.Title += App.AppName;
                }

                masterPageItems.Add(loginItem);

                selectedPageType = typeof(Login);
            }

            navigationDrawerList.ItemsSource = masterPageItems;
            if (selectedPageType != null)
            {
                // The loop does not stop at the first match, so the last matching item wins. With
                // assets still needing sync, both "Assets" and "Sync" target the Sync page, and
                // "Sync" ends up selected.
                foreach (var mpi in masterPageItems)
                {
                    if (selectedPageType == mpi.TargetType)
                    {
                        navigationDrawerList.SelectedItem = mpi;
                    }
                }
            }
        }
    }
}
