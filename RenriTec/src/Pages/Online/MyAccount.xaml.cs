/*
 * Shows account and app settings bound to an XvmMyAccount model. The model holds the current
 * settings objects, the app version and build, and the support contacts. Each appearance resets
 * the version tap counter and asks the server whether a newer release exists, showing a red notice
 * if so. Event handlers are attached once, guarded by _initialized. Torch checkbox changes save
 * the app settings, five taps on the version label reveal the export panel, and the export button
 * backs up the local database.
 */
using System;
using Xamarin.Essentials;
using PriveRa.Offline.Models;
using PriveRa.Online.Models;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;
using Acr.UserDialogs;

namespace RenriTec.Pages.Online
{
    public partial class MyAccount : ContentPage
    {
        private bool _initialized;
        private int _versionClickCount;

        public XvmMyAccount Model { get; set; }

        public MyAccount()
        {
            InitializeComponent();

            Model = new XvmMyAccount
            {
                Settings = App.CurrentSettings,
                AppSettings = App.CurrentAppSettings
            };

            // A missing platform version service makes the access fail; version and build then
            // show "n/a", and ShowTorchSettings keeps its default because its assignment is
            // skipped.
            try
            {
                var versionDependency = DependencyService.Get<IVersion>();
                Model.Version = versionDependency.Version;
                Model.BuildNumber = versionDependency.BuildNumber;
                Model.ShowTorchSettings = App.AppName == XRest.Settings.AppNames.Assets ||
                                          App.AppName == XRest.Settings.AppNames.None;
            }
            catch (Exception)
            {
                Model.Version = "n/a";
                Model.BuildNumber = "n/a";
            }

            Model.TeamEmail = App.TeamEmail;
            Model.TeamTelephone = App.TeamTelephone;

            BindingContext = Model;

            Utils.SetToolBarOnlineMyAccount(this);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Restarts the count on every visit, so reaching the export panel needs five taps
            // within a single visit.
            _versionClickCount = 0;

            var model = new XvmVersion
            {
                AppName = App.AppName,
                Version = Model.Version,
                BuildNumber = Model.BuildNumber,
                OS = DeviceInfo.Platform.ToString()
            };

            XRest.Models.XRelease currentRelease = null;
            try
            {
                // Version lookup failures are logged to App Center and the page carries on without
                // the notice.
                currentRelease = await App.WebApi.GetVersionInfo(this, model);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            if (currentRelease != null && currentRelease.IsNewerVersionAvailable(model.BuildNumber))
            {
                lblNewVersion.IsVisible = lblNewVersionUpdate.IsVisible = true;
                lblNewVersion.TextColor = lblNewVersionUpdate.TextColor = Color.Red;
                // With PrimaryNumber 2, SecondaryNumber 1 and OptionalNumber 0 this reads " (new
                // version 2.1.0 available)".
                lblNewVersion.Text =
                    $" (new version {currentRelease.PrimaryNumber}.{currentRelease.SecondaryNumber}.{currentRelease.OptionalNumber} available)";
            }

            // OnAppearing runs on every visit; without this guard each visit would attach another
            // copy of the handlers, saving and counting taps several times.
            if (!_initialized)
            {
                _initialized = true;

                // Setup torch settings
                chbTourchOnDefault.PropertyChanged += (s,e) =>
                {
                    // PropertyChanged fires for any property of the checkbox, not only its checked
                    // state, so the app settings are saved on each such change.
                    var appSettings = ((XvmMyAccount) BindingContext).AppSettings;
                    App.Database.AppSettings_Save(appSettings);
                };

                var lblVersionTap = new TapGestureRecognizer();
                lblVersionTap.Tapped += (s, e) =>
                {
                    // The check comes before the increment, so taps one to four see counts 0 to 3
                    // and the fifth tap, at count 4, shows the panel.
                    if (_versionClickCount >= 4)
                    {
                        // show exportDB button
                        pnlExportDb.IsVisible = true;
                    }

                    _versionClickCount++;
                };
                lblVersion.GestureRecognizers.Add(lblVersionTap);

                btnExportDb.Clicked += async (s, e) =>
                {
                    var button = (Button)s;
                    // Disabling the button keeps a second backup from starting while one is
                    // running; finally re-enables it even after an error.
                    button.IsEnabled = false;

                    try
                    {
                        UserDialogs.Instance.ShowLoading("Backing up database, please wait..");
                        var backupFilespec = await App.Database.BackupDatabase();
                        // BackupDatabase returns the path of the backup, shown relative to
                        // internal storage.
                        await DisplayAlert("Backup succeeded", "Please find the DB backup here: InternalStorage/" + backupFilespec + ".", "OK");
                    }
                    catch (Exception ex)
                    {
                        await DisplayAlert("Error", ex.Message, "OK");
                        Crashes.TrackError(ex);
                    }
                    finally
                    {
                        UserDialogs.Instance.HideLoading();
                        button.IsEnabled = true;
                    }
                };
            }
        }
    }
}
