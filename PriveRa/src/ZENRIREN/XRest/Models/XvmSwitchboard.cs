/*
 * Shapes switchboard data: the current property and user, plus titled items with three label and
 * value options and an icon.
 */
using System.Collections.Generic;

namespace ZENRIREN.XRest.Models
{
    public class XvmSwitchboard
    {
        public XProperty CurrentProperty { get; set; }
        public XUser CurrentUser { get; set; }
        public List<XSwitchboardItems> Items { get; set; }
    }

    /// <summary>
    /// Options are fixed fields, so adding a fourth needs new properties.
    /// </summary>
    public class XSwitchboardItems
    {
        public string Title { get; set; }
        public string Opt1Label { get; set; }
        public int Opt1Value { get; set; }
        public string Opt2Label { get; set; }
        public int Opt2Value { get; set; }
        public string Opt3Label { get; set; }
        public int Opt3Value { get; set; }
        public string Icon { get; set; }
    } 
}
