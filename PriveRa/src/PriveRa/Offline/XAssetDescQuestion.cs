/*
 * Stores a description question as a SQLite row: its text, a type key and its valid answers as one
 * string, optionally tied to a property. IsUpdated and IsLocked start false.
 */
using SQLite;
using System;

namespace PriveRa.Offline
{
    public class XAssetDescQuestion : Models.IXSyncable
    {
        [PrimaryKey]
        public int DescQuestionKey { get; set; }
        public int? PropertyKey { get; set; }
        public int DescQuestionTypeKey { get; set; }
        public DateTime DOE { get; set; }
        public string Text { get; set; }
        public string ValidAnswers { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsLocked { get; set; }

    }
}
