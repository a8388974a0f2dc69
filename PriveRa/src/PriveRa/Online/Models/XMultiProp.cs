/*
 * Summarises one property linked to a user: its name, counts of overdue and upcoming contracts and
 * activities, issue totals and feature switches. It is stored as a SQLite row keyed by PropertyKey
 * and read from JSON. Each feature switch is a public bool over a private nullable backing
 * property. The switch reports a fixed default until it is first assigned. The JSON-ignored
 * members hold screen and asset-sync state that is not serialized.
 */
using Newtonsoft.Json;
using SQLite;

namespace PriveRa.Online.Models
{
	public class XMultiProp
	{
		public int UserPropertyLinkKey { get; set; }
		public int UserKey { get; set; }
		/// <summary>
		/// Keyed by PropertyKey alone, so the table holds at most one row per property, whatever
		/// the UserKey or UserPropertyLinkKey.
		/// </summary>
		[SQLite.PrimaryKey]
		public	int PropertyKey {	get;set;	}
		public 	string Name	{	get;set;	}

		public int OverdueContracts { get; set; }
		public int FourWeekContracts { get; set; }
		public int TwelveWeekContracts { get; set; }
		public int OverdueActivities { get; set; }
		public int FourWeekActivities { get; set; }
		public int TwelveWeekActivities { get; set; }
		public int Issues { get; set; }
        public int IssuesMy { get; set; }
        public double? IssueCosts { get; set; }
        public int Activities_NeedData { get; set; }
        public int Activities_DoneNoProof { get; set; }

        private bool? _EnableIssuesSubStatus  {get;set;}
        public bool EnableIssuesSubStatus  {
			get
			{
				// An unset value reads as false; once the setter runs, the backing value is never
				// null again.
				if (_EnableIssuesSubStatus.HasValue == false)
					return false;
                
			    return _EnableIssuesSubStatus.Value; 
			}
		
			set { _EnableIssuesSubStatus =  value; }
		}

        private bool? _EnableIssuesPriorities { get; set; }
        public bool EnableIssuesPriorities
		{
			get
			{
				if (_EnableIssuesPriorities.HasValue == false)
					return false;
                
			    return _EnableIssuesPriorities.Value; 
			}
		
			set { _EnableIssuesPriorities =  value; }
		}

        private bool? _IssuesOnlyEnableIssuesPriorities { get; set; }
        public bool IssuesOnlyEnableIssuesPriorities
		{
			get
			{
				// Unlike the other switches, an unset value reads as true.
				if (_IssuesOnlyEnableIssuesPriorities.HasValue == false)
					return true;
                
			    return _IssuesOnlyEnableIssuesPriorities.Value; 
			}
		
			set { _IssuesOnlyEnableIssuesPriorities =  value; }
		}

        private bool? _AssetMgmtUniqueAssetID {get;set;}
        public bool AssetMgmtUniqueAssetID
		{
			get
			{
				if (_AssetMgmtUniqueAssetID.HasValue == false)
					return false;
                
			    return _AssetMgmtUniqueAssetID.Value; 
			}
		
			set { _AssetMgmtUniqueAssetID =  value; }
		}

		[JsonIgnore]
		public bool ShowIssues { get; set; }
		[JsonIgnore]
		public bool ShowActivities { get; set; }

		[JsonIgnore]
		public bool ShowAssets { get; set; }

        [JsonIgnore]
        public bool IsAssetsAppOnly { get; set; }
        [JsonIgnore]
        public bool AssetsInitialSyncNeeded { get; set; }
        [JsonIgnore]
        public bool AssetsSyncNeeded { get; set; }
        /// <summary>
        /// Always the inverse of AssetsInitialSyncNeeded, with no setter of its own.
        /// </summary>
        [JsonIgnore]
        public bool AssetsInitialSyncNotNeeded { get { return !AssetsInitialSyncNeeded; } }
        [JsonIgnore]
        public decimal AssetsCount { get; set; }
        [JsonIgnore]
        public decimal? AssetsTotalValue { get; set; }
	}
}
