/*
 * Stores a status key and its display name as a SQLite row.
 */
using SQLite;

namespace ZENRIREN.XRest.Models
{
    public class XStatus
	{
		[PrimaryKey]
		public int StatusKey { get; set; }
		public string StatusName { get; set; }
	}
}
