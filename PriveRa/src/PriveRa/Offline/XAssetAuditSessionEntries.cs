/*
 * Stores one audit session entry as a SQLite row, linked by key to its session and to an asset. A
 * newly constructed entry starts with IsUpdated set to true.
 */
using SQLite;
using System;

namespace PriveRa.Offline
{
    public class XAssetAuditSessionEntries : Models.IXSyncable
    {
        [PrimaryKey]
        public int AuditSessionEntryKey { get; set; }
        public int AuditSessionKey { get; set; }
        public int AssetKey { get; set; }
        public int TypeOfAction { get; set; }
        public DateTime LastUpdated { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsLocked { get; set; }

        public XAssetAuditSessionEntries()
        {
            IsUpdated = true;
        }
    }
}
