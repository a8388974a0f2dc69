// Stands in for the NuGet package Xam.Plugin.Iconize (namespace Plugin.Iconize): the app uses
// IconButton as a plain button.
using Xamarin.Forms;

namespace Plugin.Iconize
{
    public class IconButton : Button
    {
    }
}
