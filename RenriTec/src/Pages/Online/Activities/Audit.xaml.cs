/*
 * Shows the audit trail notes for one activity type and lets the user open a note or a link inside
 * it. The constructor stores the key and shows an empty list, and each time the page appears
 * OnAppearing loads the notes through GetData and installs a pull-to-refresh command that loads
 * them the same way. GetData keeps the last good result in AuditTrailList, which raises a change
 * notification. Tapping a note opens the first href found in its HTML when that value is an
 * absolute address, and otherwise shows the decoded plain-text note in an alert.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Plugin.DeviceInfo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriveRa;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PriveRa.Online.Models;
using System.Net;

namespace RenriTec.Pages.Online.Activities
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Audit : ContentPage
    {
        /// <summary>
        /// Backing field for a bindable refresh flag; the setter raises a change notification.
        /// </summary>
        private bool _isRefreshing;
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Holds the last list the server returned, and is kept when a later call fails.
        /// </summary>
        private List<XActivityNote> _auditTrailList;
        public List<XActivityNote> AuditTrailList
        {
            get => _auditTrailList;
            set
            {
                _auditTrailList = value;
                OnPropertyChanged();
            }
        }
       
        /// <summary>
        /// Unlike the other properties, this raises no change notification; it is set once in the
        /// constructor and read when the request route is built.
        /// </summary>
        private int _activityTypeKey;
        public int ActivityTypeKey
        {
            get => _activityTypeKey;
            set
            {
                _activityTypeKey = value;
            }
        }

        public Audit(int activityTypeKey, string activityTitle)
        {
            ActivityTypeKey = activityTypeKey;
            _activityTypeTitle = activityTitle;
            InitializeComponent();
            // AuditTrailList is still null here, so the list starts empty with the footer message
            // until OnAppearing loads the data.
            SetListViewSource(AuditTrailList);
        }

        private string _activityTypeTitle;

        protected override async void OnAppearing()
        {
            SetListViewSource(await GetData());
            // The command is replaced every time the page appears, so only one handler is active
            // at a time.
            listView.RefreshCommand = new Command(async () =>
            {
                listView.IsRefreshing = true;
                SetListViewSource(await GetData());
                listView.IsRefreshing = false;
            });
        }
      
        public async Task<List<XActivityNote>> GetData()
        {
            var listNotes = new List<XActivityNote>();
            // With key 42 the route is "activities/audit/42"; the page itself is passed as the
            // third argument.
            var apiResponse = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri($"activities/audit/{ActivityTypeKey}"), HttpMethod.Get, this);
            // On any other status AuditTrailList keeps its previous value, which is null on the
            // first load, and the loading indicator stays visible.
            if (apiResponse.Status == WebApiResponse.Statuses.Ok)
            {
                AuditTrailList = JsonConvert.DeserializeObject<List<XActivityNote>>(apiResponse.ResponseContent);
                indicatorLogin.IsVisible = false;
                indicatorLogin.IsRunning = false;
            }

            return AuditTrailList;
        }

        protected void SetListViewSource(List<XActivityNote> items)
        {
            listView.ItemsSource = items;
            // Both a null list and an empty list show the footer message.
            if (items != null && items.Count > 0)
            {
                listView.Footer = string.Empty;
                listView.FooterTemplate = null;
            }
            else
            {
                listView.Footer = "No audit trail records yet.";
                listView.FooterTemplate = null;
            }
         }

        public async void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            var auditTrail = (XActivityNote)e.SelectedItem;

            // The leading space and the > 0 test mean the text must appear after the first
            // character, and case must match.
            if (auditTrail.ActivityNotesHtml.IndexOf(" href=") > 0)
            {
                // Group 1 takes either a double-quoted value or an unquoted run of non-space
                // characters, and only the first match is used. For href="a b" it is a b; for
                // href=x.html> it is x.html>, because the unquoted run stops only at whitespace.
                const string linkRegex = "href\\s*=\\s*(?:\"(?<1>[^\"]*)\"|(?<1>\\S+))";
                var match = Regex.Match(auditTrail.ActivityNotesHtml, linkRegex);
                var url = match.Groups[1].Value;
                // A value that is not an absolute address shows the note, as a note without a
                // link does.
                if (Uri.TryCreate(url, UriKind.Absolute, out var link))
                {
                    Device.OpenUri(link);
                }
                else
                {
                    // The alert shows the plain ActivityNotes field, not the HTML that held the
                    // link.
                    await DisplayAlert("Note", WebUtility.HtmlDecode(auditTrail.ActivityNotes), "OK");
                }
            }
            else
            {
                var note = WebUtility.HtmlDecode(auditTrail.ActivityNotes);
                await DisplayAlert("Note", note, "OK");
            }
        }
    }
}
