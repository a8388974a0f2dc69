/*
 * Bundles the issues for a list screen with the sub-statuses, priorities and completion hints
 * needed to show them, plus the two feature switches. The constructor creates every list, so none
 * starts as null.
 */
using System.Collections.Generic;
using ZENRIREN.XRest.Models;
using Newtonsoft.Json;

namespace PriveRa.Online
{
    public class XvmIssuesList
    {
        public XvmIssuesList()
		{
			Issues = new List<XIssue>();
			SubStatuses = new List<XIssueSubStatus>();
			Priorities = new List<XIssuePriority>();
            HintsForCompletion = new List<XIssueHintForCompletion>();
		}

        public List<XIssueHintForCompletion> HintsForCompletion { get; set; }
        public List<XIssue> Issues { get; set; }
        public List<XIssueSubStatus> SubStatuses { get; set; }
        public List<XIssuePriority> Priorities { get; set; }
        public bool EnablePriorities { get; set; }
        public bool EnableSubStatuses { get; set; }

    }

	public class XvmHintsForCompletion
	{
        /// <summary>
        /// A public field with no initializer, so it is null until assigned.
        /// </summary>
        public List<XIssueHintForCompletion> Hints;


	}
}
