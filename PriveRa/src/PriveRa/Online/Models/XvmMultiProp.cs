/*
 * Carries the linked properties together with flags for whether the issue, activity and asset
 * sections are shown.
 */
using System.Collections.Generic;

namespace PriveRa.Online.Models
{
    public class XvmMultiProp
    {
        public List<XMultiProp> MultiProps { get; set; }

        public bool ShowActivities { get; set; }
        public bool ShowIssues { get; set; }
        public bool ShowAssets { get; set; }
    }
}
