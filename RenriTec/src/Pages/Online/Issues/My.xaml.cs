namespace RenriTec.Pages.Online.Issues
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Acr.UserDialogs;
    using Newtonsoft.Json;
    using Plugin.Iconize;
    using PriveRa;
    using PriveRa.Online;
    using ZENRIREN.XRest.Models;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// My page.
    /// </summary>
    public partial class My : ContentPage
    {
        private XvmIssuesList _model;
        private int countAppearanceLoaded;
        private bool IsSearching;

        /// <summary>
        /// Gets or sets the Model object.
        /// </summary>
        protected XvmIssuesList Model
        {
            get
            {
                // A missing model yields a fresh empty instance on each read; it is never stored,
                // so changes made to it are lost.
                if (this._model == null)
                {
                    return new XvmIssuesList();
                }
                else
                {
                    return this._model;
                }
            }

            set
            {
                this._model = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="My"/> class.
        /// </summary>
        public My()
        {
            this.countAppearanceLoaded = 0;

            this.InitializeComponent();
            // The binding context is an empty list; the list view gets its items through
            // SetListViewSource instead.
            this.BindingContext = new List<XIssue>();
            this.lblResultsCount.IsVisible = true;

            this.listView.RefreshCommand = new Command(async () =>
            {
                this.listView.IsRefreshing = true;

                if (!this.IsSearching)
                {
                    this.SetListViewSource(await this.GetData());
                }

                this.listView.IsRefreshing = false;
            });
        }

        /// <summary>
        /// Called when OnAppearing.
        /// </summary>
        protected override async void OnAppearing()
        {
            // The counter only increases and is not read anywhere on this page.
            this.countAppearanceLoaded++;
            // Any loading dialog left open by the page being left is hidden before a new one is
            // shown.
            UserDialogs.Instance.HideLoading();
            UserDialogs.Instance.ShowLoading("loading...");

            var items = await this.GetData();
            this.SetListViewSource(items);
            UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// Called when OnDisappearing.
        /// </summary>
        protected override void OnDisappearing()
        {
        }

        /// <summary>
        /// Handles the OnSelect event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">SelectedItemChangedEventArgs.</param>
        private void OnSelect(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;
            // The loading dialog opened here is closed by the next OnAppearing call on this page.
            UserDialogs.Instance.ShowLoading("loading...");
            var item = (XIssue)e.SelectedItem;

            this.Navigation.PushAsync(new Edit(item.IssueKey, item.Title));
        }

        /// <summary>
        /// Handles the OnTextChanged event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">TextChangedEventArgs.</param>
        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            this.IsSearching = true;
            
            try
            {
                this.listView.BeginRefresh();
                // Searching only filters the local cache, newest due date first, and makes no web
                // call.
                var items = App.Database.Issues_Search(e.NewTextValue).OrderByDescending(s => s.DateDue).ToList();
                this.SetListViewSource(items);
                this.UpdateItemsCountLabels(items);
                this.listView.EndRefresh();
            }
            finally
            {
                this.IsSearching = false;
            }
        }

        /// <summary>
        /// Handles the OnEdit event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">EventArgs.</param>
        public async void OnEdit(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading("loading...");
            Button btnEdit = (Button)sender;
            btnEdit.IsEnabled = false;
            var item = (XIssue)btnEdit.CommandParameter;

            await this.Navigation.PushAsync(new Edit(item.IssueKey, item.Title));
            btnEdit.IsEnabled = true;
        }

        /// <summary>
        /// Handles the OnCloseIssue event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">EventArgs.</param>
        public async void OnCloseIssue(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading("loading...");
            Button btnComplete = (Button)sender;
            btnComplete.IsEnabled = false;
            var item = (XIssue)btnComplete.CommandParameter;
            // The Close page receives the current model, which may be an empty instance if no load
            // has succeeded yet.
            await this.Navigation.PushAsync(new Close(item, this.Model));
            btnComplete.IsEnabled = true;
        }

        /// <summary>
        /// Handles the OnInfo event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">EventArgs.</param>
        public async void OnInfoClicked(object sender, EventArgs e)
        {
            IconButton button = (IconButton)sender;
            await this.DisplayAlert("Info", WebUtility.HtmlDecode(button.CommandParameter.ToString()), "OK");
        }

        /// <summary>
        /// Get data async.
        /// </summary>
        /// <param name="search">Search value.</param>
        /// <param name="cachedItemsOnly">Cached items only.</param>
        /// <returns>Task.</returns>
        public async Task<List<XIssue>> GetData(string search = null, bool cachedItemsOnly = false)
        {
            // With cachedItemsOnly the web service is skipped and the local cache is returned.
            if (cachedItemsOnly)
            {
                return App.Database.Issues_Search(search).OrderByDescending(s => s.DateDue).ToList();
            }

            // The cache is replaced only after a successful call, so a failed call leaves it as it
            // was.
            var response = await App.WebApi.MakeApiCall(App.WebApi.GenerateUri("issues/my"), HttpMethod.Get, this);

            if (response.Status == WebApiResponse.Statuses.Ok)
            {
                this.Model = JsonConvert.DeserializeObject<XvmIssuesList>(response.ResponseContent);
                // Results are saved and then read back through the cache, so the search filter and
                // due-date ordering match local searches.
                App.Database.Issues_DeleteAll();
                App.Database.Issues_SaveAll(this.Model.Issues);
                this.Model.Issues = App.Database.Issues_Search(search).OrderByDescending(s => s.DateDue).ToList();
                this.SetListViewSource(this.Model.Issues);
                this.UpdateItemsCountLabels(this.Model.Issues);
                this.indicatorLogin.IsVisible = false;
                this.indicatorLogin.IsRunning = false;
            }

            // After a failed call this returns the issues of the previous model, or of a new empty
            // model.
            return this.Model.Issues;
        }

        /// <summary>
        /// Set list view source.
        /// </summary>
        /// <param name="items">Items to show.</param>
        protected void SetListViewSource(List<XIssue> items)
        {
            this.listView.ItemsSource = items;

            if (items != null && items.Count > 0)
            {
                this.listView.Footer = string.Empty;
            }
            else
            {
                this.listView.Footer = "No issues.";
            }
        }

        /// <summary>
        /// Update Items Count Labels.
        /// </summary>
        /// <param name="items">Items.</param>
        protected void UpdateItemsCountLabels(List<XIssue> items)
        {
            // items must not be null here, because Count is read without a null check.
            this.lblResultsCount.Text = $"({items.Count})";
        }
    }
}
