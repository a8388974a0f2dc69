using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages.Online
{
    public partial class DescPopup : PopupPage
    {
    }
}
