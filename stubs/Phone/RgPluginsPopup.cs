// Stands in for the NuGet package Rg.Plugins.Popup (namespaces Rg.Plugins.Popup.Pages, .Contracts,
// .Services, .Extensions): popup pages and the stack of popups shown over the app's pages.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        /// <summary>Whether a tap on the background closes the popup: it does.</summary>
        protected virtual bool OnBackgroundClicked() => true;
    }
}

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupNavigation
    {
        Task PopAsync(bool animate = true);

        Task PopAllAsync(bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        /// <summary>The popups shown, the top one last.</summary>
        internal static readonly List<PopupPage> Stack = new List<PopupPage>();

        public static IPopupNavigation Instance { get; } = new Navigation();

        public static Task PopAllAsync(bool animate = true) => Instance.PopAllAsync(animate);

        private sealed class Navigation : IPopupNavigation
        {
            public Task PopAsync(bool animate = true)
            {
                if (Stack.Count == 0)
                {
                    throw new InvalidOperationException("No popup page is shown.");
                }
                Stack.RemoveAt(Stack.Count - 1);
                return Task.CompletedTask;
            }

            public Task PopAllAsync(bool animate = true)
            {
                Stack.Clear();
                return Task.CompletedTask;
            }
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    /// <summary>Navigation extensions; the app imports the namespace but calls none of them.</summary>
    public static class NavigationExtension
    {
    }
}
