/*
 * Builds a page whose only content is a ZXing image view that renders a fixed text value as a QR
 * code.
 */
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace RenriTec.Pages.AM
{
    public class BarcodePage : ContentPage
    {
        private ZXingBarcodeImageView barcode;

        public BarcodePage()
        {
            barcode = new ZXingBarcodeImageView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                AutomationId = "zxingBarcodeImageView",
            };

            // zxing init
            barcode.BarcodeFormat = ZXing.BarcodeFormat.QR_CODE;
            // Equal width and height keep the generated QR code square, and the margin adds blank
            // space around it.
            barcode.BarcodeOptions.Width = 300;
            barcode.BarcodeOptions.Height = 300;
            barcode.BarcodeOptions.Margin = 10;
            barcode.BarcodeValue = "ZXing.Net.Mobile";

            Content = barcode;
        }
    }
}
