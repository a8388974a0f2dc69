/*
 * Editor that invalidates its measure on every text change, so its height can follow its text.
 */
using Xamarin.Forms;

namespace RenriTec
{
    public class EditorCR:Editor
    {                                          
        public EditorCR()
        {
            this.TextChanged += (sender, e) =>
            {
                this.InvalidateMeasure();
            };
        }
    }
}
