/*
 * Builds a tabbed editor for one asset. A key of 0 gives Details and Documents tabs bound to a new
 * XAsset. Any other key loads the asset from App.Database and adds Details, Notes, Documents and
 * Disposals tabs. The two string constructors open only a Details tab for a new asset, prefilled
 * with a visible ID and either a location key and audit session or type and department keys.
 */
using PriveRa.Offline;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace RenriTec.Pages.AM
{
    public partial class Edit : TabbedPage
    {
        #region Constructor and Presenter
        /// <summary>
        /// assetKey 0 means a new, unsaved asset; any other value is looked up in the database.
        /// </summary>
        public Edit(int assetKey = 0)
        {
            InitializeComponent();

            XAsset asset;
            if (assetKey == 0)
            {
                var model = new XAsset();

                // Details and Documents share the same model instance, so both tabs work on one
                // XAsset.
                Children.Add(new Pages.AM.Details(assetKey, model));
                Title = "New Asset";

                Children.Add(new Pages.AM.Documents(assetKey, model));

                // Returns early, so a new asset gets only the Details and Documents tabs.
                return;
            }
            else
            {
                // The loaded asset is shared by the Details and Documents tabs added below.
                asset = App.Database.Assets_GetByID(assetKey);
                Children.Add(new Pages.AM.Details(assetKey, asset));
                Title = "Edit Asset";
            }

            Children.Add(new Pages.AM.Notes(assetKey));
            Children.Add(new Pages.AM.Documents(assetKey, asset));
            Children.Add(new Pages.AM.Disposals(assetKey));
        }

        public Edit(string assetVisibleID, int assetLocationKey, XAssetAuditSessions auditSession = null)
        {
            InitializeComponent();

            Children.Add(new Pages.AM.Details(0, new XAsset(), assetVisibleID, assetLocationKey, auditSession));
            Title = "New Asset - AM";
        }

        public Edit(string assetVisibleID, int? assetTypeKey = null, int? assetDepartmentKey = null)
        {
            InitializeComponent();

            Children.Add(new Pages.AM.Details(0, new XAsset(), assetVisibleID, assetTypeKey, assetDepartmentKey));
            Title = "New Asset - AM";
        }

        #endregion Constructor and Presenter

        protected override void OnAppearing()
        {
            // ForSync and NotSynced show a loading dialog before pushing Edit; it is closed here
            // once the page is on screen.
            Acr.UserDialogs.UserDialogs.Instance.HideLoading();
        }

        protected override void OnDisappearing()
        {
        }

    }
}
