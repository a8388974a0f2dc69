using System;
using System.Linq;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace RenriTec.Pages.AM
{
    public partial class ScanCustom : ContentPage
    {

		#region Properties

        private ZXingScannerView zxing;
        private ZXingDefaultOverlay overlay;

        private ScanModes _mode;
        public ScanModes Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
            }
        }
        private int scannedTimes;

        private bool _isTorchOn;
        #endregion

        public ScanCustom(IScannablePage page, ScanModes mode = ScanModes.AssetVisibleID)
        {
            // The torch's starting state comes from the app settings, and the flash button is
            // labelled to match once the overlay exists.
            _isTorchOn = App.CurrentAppSettings.TorchOnWhenScan;

            zxing = new ZXingScannerView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                AutomationId = "zxingScannerView",
                IsTorchOn = _isTorchOn,
            };

            Mode = mode;

            // Wait for results
            zxing.OnScanResult += (result) =>
            {

                // Stop analyzing and hand the result back to the calling page
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The scanner can report several results before analysis stops, so only the
                    // first one is acted on. The counter is never reset, so each page instance
                    // hands back at most one value.
                    scannedTimes++;
                    zxing.IsAnalyzing = false;

                    // only on the first result
                    if (scannedTimes == 1)
                    {
                        // This is set before the pop, so the flag is already true when the calling
                        // page reappears.
                        page.IsComeFromScan = true;

                        // Pop page
                        await Navigation.PopAsync();

                        // Mode is read when the scan arrives, not at construction. Any mode other
                        // than SerialNumber is treated as a visible ID.
                        if (Mode == ScanModes.SerialNumber)
                        {
                            await page.SetSerialNumber(result.Text);
                        }
                        else
                        {
                            await page.SetAssetVisibleID(result.Text);
                        }
                    }
                });
            };

            var bottomText = "Scanning will happen automatically.";

            // For iOS
            if (Xamarin.Essentials.DeviceInfo.Platform == Xamarin.Essentials.DevicePlatform.iOS)
            {
                bottomText += "\nIf not try turning the scanner\n to landscape mode";
            }

            // Create overlay
            overlay = new ZXingDefaultOverlay
            {
                TopText = "Hold your phone up to the barcode",
                BottomText = bottomText,
                ShowFlashButton = true,
                AutomationId = "zxingDefaultOverlay",
            };

            // ToggleTorch flips the torch, and the button is then relabelled from the new
            // IsTorchOn.
            overlay.FlashButtonClicked += (sender, e) =>
            {
                zxing.ToggleTorch();
                UpdateTorchState();
            };


            // Create grid
            Grid grid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // add views
            grid.Children.Add(zxing);
            // The overlay is added after the scanner so it draws on top of the camera view.
            grid.Children.Add(overlay);

            // Update torch state right away
            UpdateTorchState();

            // Add view to page
            Content = grid;
        }

        #region Private Methods

        /// <summary>
        /// Updates the torch state but does NOT alter the zxingview.IsTorchon status
        /// </summary>
        private void UpdateTorchState()
        {
            // Setup Flash Button

            // Get button
            Button btn = (Button)overlay
                                .Children
                                .FirstOrDefault(c => c.GetType() == typeof(Button));


            // Set state if found
            if (btn != null)
            {
                if (zxing.IsTorchOn)
                {
                    btn.Text = "Turn Off Flash";
                    btn.BackgroundColor = Color.Red;
                }
                else
                {
                    btn.Text = "Turn On Flash";
                    btn.BackgroundColor = Color.Green;
                }
                // _isTorchOn is only synced when the overlay's flash button is found.
                _isTorchOn = zxing.IsTorchOn;
            }

        }

        #endregion


        #region Custom Methods

        /// <summary>
        /// This will check if the torch is on, and if it is toggle it off (used when in validation mode to turn off flash for user)
        /// </summary>
        public virtual void CheckTorch()
        {
            // check if torch is on, if so turn it off
            if (_isTorchOn)
            {
                // toggle from on to off since the zxingview.IsTorchOn is not valid
                zxing.IsTorchOn = false;
                // turn off torch
                zxing.ToggleTorch();
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// When the page appears, check to see if zxing torch is on, if so update _isTorchOn
        /// and set IsScanning to true. Some phone (such as Samsung S8+, require setting this 
        /// via the View lifecycle
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            _isTorchOn = zxing.IsTorchOn;
            // Scanning starts here rather than in the constructor, and OnDisappearing stops it when
            // the page leaves.
            zxing.IsScanning = true;
        }

        /// <summary>
        /// When the page disappears we want to set the IsScanning to false, discovered issue
        /// with some phones have problems unless we set this in the ViewLifeCycle
        /// </summary>
        protected override void OnDisappearing()
        {
            zxing.IsScanning = false;
            base.OnDisappearing();
        }
        #endregion
    }

}
