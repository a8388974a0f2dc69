/*
 * Label subclass adding no members, so it behaves as a plain Label.
 */
using Xamarin.Forms;


namespace RenriTec
{
    public class HtmlFormattedLabel : Label
    {
    }
}
