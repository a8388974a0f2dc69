/*
 * Stores a SQLite row joining a user to a property. Both keys are declared as SQLiteNetExtensions
 * foreign keys.
 */
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ZENRIREN.XRest.Models
{
	public class XUserPropertyLink
    {
        [PrimaryKey]
        public int UserPropertyLinkKey { get; set; }
        [ForeignKey(typeof(XUser))]
        public int UserKey { get; set; }
        [ForeignKey(typeof(XProperty))]
        public int PropertyKey { get; set; }
    }
}
