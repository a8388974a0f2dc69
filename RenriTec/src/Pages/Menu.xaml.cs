/*
 * Builds a list of four menu entries (Home, Activities, Switch property, News), each pointing at a
 * page type, and binds it to listView. Unlike the list in MasterPage, every entry here uses
 * icon.png.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Microsoft.AppCenter.Analytics;

namespace RenriTec.Pages
{
    public partial class Menu : ContentPage
    {
		public Menu()
		{
			InitializeComponent();

			var masterPageItems = new List<MasterPageItem>();
			masterPageItems.Add(new MasterPageItem
			{
				Title = "Home",
				IconSource = "icon.png",
				TargetType = typeof(Switchboard)
			});

			masterPageItems.Add(new MasterPageItem
			{
				Title = "Activities",
				IconSource = "icon.png",
				TargetType = typeof(Activities.Index)
			});

			masterPageItems.Add(new MasterPageItem
			{
				Title = "Switch property",
				IconSource = "icon.png",
				TargetType = typeof(SwitchProperty)
			});

			masterPageItems.Add(new MasterPageItem
			{
				Title = "News",
				IconSource = "icon.png",
				TargetType = typeof(News)
			});

			// The list is assigned once; List<T> raises no change notifications, so entries added
			// later would not show.
			listView.ItemsSource = masterPageItems;
		}
	}
}
