/*
 * Stores one answer value for an asset as a SQLite row, keyed to the asset and to a
 * question-per-asset-type row. IsUpdated starts false here.
 */
using SQLite;
using System;

namespace PriveRa.Offline
{
    public class XAssetDescAnswer : Models.IXSyncable
    {
        [PrimaryKey]
        public int DescriptionAnswerKey { get; set; }
        public int AssetKey { get; set; }
        public int DescAssetTypeQuestionKey { get; set; }
        public DateTime DOE { get; set; }
        public string AnswerValue { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsLocked { get; set; }
    }
}
