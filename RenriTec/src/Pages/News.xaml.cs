/*
 * Shows news items read from the local database. The constructor sets the list as the binding
 * context. OnAppearing loads the list into listView again each time the page is shown, so items
 * saved in the meantime appear.
 */
using ZENRIREN.XRest.Models;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages
{
    public partial class News : ContentPage
    {
        #region CTOR
        /// <summary>
        /// Default Constructor               
        /// </summary>
        public News()
        {
            InitializeComponent();
            List<XNews> list = App.Database.News_GetAll();

            this.BindingContext = list;

            Utils.SetToolBar(this);
        }
        #endregion

        protected override void OnAppearing()
        {
            base.OnAppearing();


            listView.ItemsSource = App.Database.News_GetAll();

        }


    }
}
