// Stands in for the NuGet package ZXing.Net.Mobile.Forms (namespace ZXing.Net.Mobile.Forms), built
// on the real ZXing.Net: the scanner view (the phone hands it the code the user types), its
// default overlay, and the barcode image view.
using System;
using Xamarin.Forms;
using ZXing.Common;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public event Action<Result> OnScanResult;

        /// <summary>Whether the camera runs.</summary>
        public bool IsScanning { get; set; }

        /// <summary>Whether what the camera sees is decoded and reported.</summary>
        public bool IsAnalyzing { get; set; } = true;

        public bool IsTorchOn { get; set; }

        public void ToggleTorch()
        {
            IsTorchOn = !IsTorchOn;
        }

        /// <summary>Reports a code the camera read, while the view analyses.</summary>
        internal void Scanned(Result result)
        {
            if (IsAnalyzing)
            {
                OnScanResult?.Invoke(result);
            }
        }
    }

    /// <summary>A grid of the top text, the bottom text and the flash button.</summary>
    public class ZXingDefaultOverlay : Grid
    {
        private readonly Label top = new Label();
        private readonly Label bottom = new Label { VerticalOptions = LayoutOptions.End };
        private readonly Button flash = new Button { IsVisible = false, HorizontalOptions = LayoutOptions.End };

        public ZXingDefaultOverlay()
        {
            flash.Clicked += (sender, e) => FlashButtonClicked?.Invoke(flash, e);
            Children.Add(top);
            Children.Add(bottom);
            Children.Add(flash);
        }

        public event EventHandler FlashButtonClicked;

        public string TopText
        {
            get => top.Text;
            set => top.Text = value;
        }

        public string BottomText
        {
            get => bottom.Text;
            set => bottom.Text = value;
        }

        public bool ShowFlashButton
        {
            get => flash.IsVisible;
            set => flash.IsVisible = value;
        }
    }

    public class ZXingBarcodeImageView : Image
    {
        public BarcodeFormat BarcodeFormat { get; set; }

        public EncodingOptions BarcodeOptions { get; set; } = new EncodingOptions();

        public string BarcodeValue { get; set; }
    }
}
