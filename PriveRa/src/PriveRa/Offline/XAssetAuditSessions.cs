/*
 * Stores an audit session for a location and property, started by a user, as a SQLite row. A new
 * session starts with IsUpdated true, while its keys and dates keep their defaults until set.
 */
using SQLite;
using System;

namespace PriveRa.Offline
{
    public class XAssetAuditSessions : Models.IXSyncable
    {
        [PrimaryKey]
        public int AuditSessionKey { get; set; }
        public int LocationKey { get; set; }
        public int PropertyKey { get; set; }
        public int UserKey { get; set; }
        public DateTime DOE { get; set; }
        public DateTime StartedOn { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsLocked { get; set; }

        public XAssetAuditSessions()
        {
            IsUpdated = true;
        }
    }
}
