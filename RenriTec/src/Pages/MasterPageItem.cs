/*
 * Menu entry data: a title, icon source and page type to open.
 */
using System;
using Xamarin.Forms;
namespace RenriTec.Pages
{
	class MasterPageItem
	{
		public string Title { get; set; }
		public string IconSource { get; set; }
		public Type TargetType { get; set; }
	}
}
