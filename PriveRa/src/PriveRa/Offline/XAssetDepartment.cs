/*
 * Stores an asset department as a SQLite row. Description is kept in the table but left out of
 * JSON by [JsonIgnore].
 */
using Newtonsoft.Json;
using SQLite;

namespace PriveRa.Offline
{
    public class XAssetDepartment
    {
        [PrimaryKey]
        public int DepartmentKey { get; set; }
        public int? PropertyKey { get; set; }
        public string Name { get; set; }
        [JsonIgnore]
        public string Description { get; set; }
    }
}
