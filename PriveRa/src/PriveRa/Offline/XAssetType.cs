/*
 * Keeps one asset type as a SQLite row keyed by AssetTypeKey. It has an optional parent key, so
 * types can nest, and a FullTitle next to its own Title. Default life and cost each come as a
 * value, an AutoSet flag and a calculated value, plus an ordering index.
 */
namespace PriveRa.Offline
{
    public class XAssetType
    {
        public XAssetType() { }

        [SQLite.PrimaryKey]
        public int AssetTypeKey { get; set; }
        public int? AssetTypeParentKey { get; set; }
        public string Title { get; set; }
        public string FullTitle { get; set; }
        public string Description { get; set; }
        public int PropertyKey { get; set; }
        public int? DepreciationKey { get; set; }
        public decimal? DefaultLifeExpected { get; set; }
        public bool DefaultLifeExpectedAutoSet { get; set; }
        public decimal? DefaultLifeExpectedCalculated { get; set; }
        public decimal? DefaultCost { get; set; }
        public bool DefaultCostAutoSet { get; set; }
        public decimal? DefaultCostCalculated { get; set; }
        public int? OrderingIndex { get; set; }
    }
}
