/*
 * Stores a location within a property as a SQLite row. ParentKey and OrderingIndex are optional,
 * and LocationID is kept in the table but left out of JSON.
 */
using SQLite;
using Newtonsoft.Json;

namespace PriveRa.Offline
{
    public class XLocation
    {
        [PrimaryKey]
        public int LocationKey { get; set; }
        public int PropertyKey { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public int? ParentKey { get; set; }
        [JsonIgnore]
        public string LocationID { get; set; }
        public int? OrderingIndex { get; set; }
    }
}
