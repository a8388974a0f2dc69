// Stands in for the NuGet package Acr.UserDialogs: the loading message (ShowLoading / HideLoading),
// shown on the phone's screen (Phone.Screen).
using Phone;

namespace Acr.UserDialogs
{
    /// <summary>The mask behind the loading message; the app passes none.</summary>
    public enum MaskType
    {
    }

    public interface IUserDialogs
    {
        void ShowLoading(string title = null, MaskType? maskType = null);

        void HideLoading();
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; } = new Dialogs();

        private sealed class Dialogs : IUserDialogs
        {
            public void ShowLoading(string title = null, MaskType? maskType = null)
            {
                Screen.Loading = title ?? string.Empty;
            }

            public void HideLoading()
            {
                Screen.Loading = null;
            }
        }
    }
}
