/*
 * Full-page barcode scanner. The constructor creates a scanner view with the torch on and scanning
 * started, and makes it the whole page content. On a scan result it stops analysis, shows the
 * scanned text in an alert and closes the page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ZXing.Net.Mobile.Forms;

namespace RenriTec.Pages
{
    public partial class Scan : ContentPage
    {
        ZXingScannerView zxing;
        ZXingDefaultOverlay overlay;

        public Scan()
        {
            InitializeComponent();
            zxing = new ZXingScannerView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsTorchOn = true,
                IsScanning = true
            };
            zxing.OnScanResult += (result) =>
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Stops analysis so later frames do not raise more results while the page
                    // closes.
                    zxing.IsAnalyzing = false;
                    this.DisplayAlert("Scanned Barcode", result.Text, "OK");

                    this.Navigation.PopAsync();
                });
            Content = zxing;
        }
    }
}
