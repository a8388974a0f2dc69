/*
 * Stores a category as a SQLite row. ParentCategoryKey and DefaultUserKey are optional keys to
 * other rows.
 */
using SQLite;

namespace ZENRIREN.XRest.Models
{
    public class XCategory
    {
        [PrimaryKey]
        public int CategoryKey { get; set; }
        public int? ParentCategoryKey { get; set; }
        public string Name { get; set; }
        public int? DefaultUserKey { get; set; }
    }
}
