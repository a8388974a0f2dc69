// Stands in for the NuGet package Rg.Plugins.Popup (namespaces Rg.Plugins.Popup.Pages, .Contracts,
// .Services, .Extensions): popup pages and their navigation. The app pushes no popup, so this
// phone shows none and there is none to pop.
using System;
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
        public static IPopupNavigation Instance { get; } = new Navigation();

        public static Task PopAllAsync(bool animate = true) => Instance.PopAllAsync(animate);

        private sealed class Navigation : IPopupNavigation
        {
            public Task PopAsync(bool animate = true) => throw new InvalidOperationException("No popup page is shown.");

            public Task PopAllAsync(bool animate = true) => Task.CompletedTask;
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
