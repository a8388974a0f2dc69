/*
 * Stores an issue category for a property as a SQLite row. It has an optional default user,
 * declared as a SQLiteNetExtensions foreign key.
 */
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ZENRIREN.XRest.Models
{
	public class XIssueCategory
	{
		[PrimaryKey]
		public int CategoryKey { get; set; }
		public string Name { get; set; }
		[ForeignKey(typeof(XProperty))]
		public int PropertyKey { get; set; }
		[ForeignKey(typeof(XUser))]
		public int? DefaultUserKey { get; set; }
		public bool EnableForIssueOnly { get; set; }
	}
}
