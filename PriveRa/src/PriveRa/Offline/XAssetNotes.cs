/*
 * Stores one text note on an asset, keyed by AssetNotesKey, with its author, entry date and the
 * same IsUpdated and IsLocked flags as XAsset and XAssetDocument.
 */
using System;
using PriveRa.Offline.Models;

namespace PriveRa.Offline
{
    public class XAssetNotes : IXSyncable
    {
        public XAssetNotes() { }

        [SQLite.PrimaryKey]
        public int AssetNotesKey { get; set; }
        public string Text { get; set; }
        public DateTime DOE { get; set; }
        public int AssetKey { get; set; }
        public int PropertyKey { get; set; }
        public int UserKey { get; set; }
        public string UserFullName { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsLocked { get; set; }
    }
}
