/*
 * Sets up a page bound to an empty XAsset list that notes its first appearance in a flag.
 */
using Acr.UserDialogs;
using Newtonsoft.Json;
using PriveRa.Offline;
using PriveRa.Offline.Models;
using Rg.Plugins.Popup.Extensions;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace RenriTec.Pages.AM
{
    public partial class AssetType : ContentPage
    {
        /// <summary>
        /// Set on the first OnAppearing and never cleared afterwards.
        /// </summary>
        private bool _isAppearanceLoaded;
        private bool IsSearching;

        public AssetType()
        {
            this.InitializeComponent();
            // Bindings see an empty list, not null, until it is replaced.
            this.BindingContext = new List<XAsset>();
        }

        /// <summary>
        /// Only records the first appearance; later appearances do nothing.
        /// </summary>
        protected async override void OnAppearing()
        {
            if (!this._isAppearanceLoaded)
            {
                this._isAppearanceLoaded = true;
            }
        }
    }
}
