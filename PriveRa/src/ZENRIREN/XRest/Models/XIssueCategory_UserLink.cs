/*
 * Stores a SQLite row joining an issue category key to a user key held in DeniedUserKey.
 */
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ZENRIREN.XRest.Models
{
	public class XIssueCategory_UserLink
	{
		[PrimaryKey]
		public int Key { get; set; }
		[ForeignKey(typeof(XIssueCategory))]
		public int IssueCategoryKey { get; set; }
		[ForeignKey(typeof(XUser))]
		public int DeniedUserKey { get; set; }
	}
}
