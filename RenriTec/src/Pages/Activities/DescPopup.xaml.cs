/*
 * Declares a popup page type whose constructor does no work.
 */
using Rg.Plugins.Popup.Pages;

namespace RenriTec.Pages.Activities
{
    public partial class DescPopup : PopupPage
    {
        public DescPopup()
        {
        }
    }
}
