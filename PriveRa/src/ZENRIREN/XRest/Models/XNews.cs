/*
 * Stores a news item with a title and description as a SQLite row.
 */
using SQLite;

namespace ZENRIREN.XRest.Models
{
	public class XNews
	{
		[PrimaryKey]
		public int NewsKey { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
	}
}
