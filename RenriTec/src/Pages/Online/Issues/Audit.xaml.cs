/*
 * Shows the audit trail of one issue, fetched from the web API, in a list view. The constructor
 * binds the still-empty list, so the no-records footer shows at first. OnAppearing loads the
 * records through GetData and wires pull-to-refresh to the same load. Every load goes through
 * SetListViewSource, which sets the items and picks the footer. Tapping an entry opens the first
 * link found in its HTML, or else shows its decoded text.
 */
using ZENRIREN.XRest.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages.Online.Issues
{
    public partial class Audit : ContentPage
    {
        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        private bool _isRefreshing;

        /// <summary>
        /// The setter raises property-changed. GetData assigns this only when a call succeeds, so
        /// after a failed call it still holds the earlier result, or null before the first success.
        /// </summary>
        public List<XIssueResponse> AuditTrailList
        {
            get { return _auditTrailList; }
            set
            {
                _auditTrailList = value;
                OnPropertyChanged(nameof(AuditTrailList));
            }
        }

        private List<XIssueResponse> _auditTrailList;

        private int _itemKey;

        public int ItemKey
        {
            get { return _itemKey; }
            set { _itemKey = value; }
        }

        private string _itemTitle;

        /// <summary>
        /// ItemKey must be set before any load, since GetData builds the request path from it.
        /// InitializeComponent must run before SetListViewSource, which touches listView.
        /// </summary>
        public Audit(int itemKey, string itemTitle)
        {
            ItemKey = itemKey;
            _itemTitle = itemTitle;
            InitializeComponent();

            // Setup the list view for the response
            SetListViewSource(AuditTrailList);
        }

        protected override async void OnAppearing()
        {
            SetListViewSource(await GetData());

            // A new command is created on each appearance and replaces the one from an earlier
            // visit.
            listView.RefreshCommand = new Command(async () =>
            {
                listView.IsRefreshing = true;
                // A pull-to-refresh goes through SetListViewSource too, so the empty-list footer
                // follows the new list.
                SetListViewSource(await GetData());
                listView.IsRefreshing = false;
            });
        }

        /// <summary>
        /// Requests issues/audit/{ItemKey}. On an Ok status the JSON body is parsed into
        /// AuditTrailList and the loading indicator is hidden. On any other status the indicator
        /// stays up and the earlier list is returned.
        /// </summary>
        public async Task<List<XIssueResponse>> GetData()
        {
            var list = new List<XIssueResponse>();
            var response =
                await App.WebApi.MakeApiCall(
                    App.WebApi.GenerateUri($"issues/audit/{ItemKey}"),
                    HttpMethod.Get, this
                );

            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                AuditTrailList =
                    JsonConvert.DeserializeObject<List<XIssueResponse>>(response.ResponseContent);
                indicatorLogin.IsVisible = false;
                indicatorLogin.IsRunning = false;
            }

            return AuditTrailList;
        }

        protected void SetListViewSource(List<XIssueResponse> items)
        {
            listView.ItemsSource = items;
            // Null and empty are treated alike and both get the text footer. Any items clear the
            // footer.
            if (items != null && items.Count > 0)
            {
                listView.Footer = string.Empty;
                listView.FooterTemplate = null;
            }
            else
            {
                // Special logic for no items
                listView.Footer = "No audit trail records yet.";
                listView.FooterTemplate = null;
            }
        }

        public async void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            // Test for the existing of an ahref value in the HTML, and pick it up and navigate to that Link
            XIssueResponse obj = (XIssueResponse)e.SelectedItem;

            // IndexOf gives -1 when the text is absent and 0 when the HTML begins with it, and
            // both cases fall to the text alert.
            if (obj.ResponseHtml.IndexOf(" href=") > 0)
            {
                // Group 1 takes a double-quoted value or, failing that, the run of non-space
                // characters. For href="page" it yields page, which is not absolute, so the alert
                // below shows instead.
                string hrefValue = Regex.Match(obj.ResponseHtml, @"href\s*=\s*(?:""(?<1>[^""]*)""|(?<1>\S+))").Groups[1].Value;

                // A value that is not an absolute address shows the text, as an entry without a
                // link does.
                if (Uri.TryCreate(hrefValue, UriKind.Absolute, out var link))
                {
                    Device.OpenUri(link);
                }
                else
                {
                    // Response is HTML-decoded so that entities display as characters.
                    await DisplayAlert("Info", WebUtility.HtmlDecode(obj.Response), "OK");
                }
            }
            else
            {
                await DisplayAlert("Info", WebUtility.HtmlDecode(obj.Response), "OK");
            }
        }
    }
}
