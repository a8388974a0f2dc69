/*
 * Links a description question to an asset type as a SQLite row, with its valid answers and a
 * required flag. AssetTypeKey and PropertyKey may be null.
 */
using SQLite;

namespace PriveRa.Offline
{
    public class XAssetDescAssetTypeQuestions : Models.IXSyncable
    {
        [PrimaryKey]
        public int DescAssetTypeQuestionKey { get; set; }
        public int? AssetTypeKey { get; set; }
        public int DescQuestionKey { get; set; }
        public string ValidAnswers { get; set; }
        public bool Required { get; set; }
        public int? PropertyKey { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsLocked { get; set; }
    }
}
