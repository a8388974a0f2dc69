namespace PriveRa.Offline
{
    /// <summary>What a document is attached to (XAssetDocument.SourceType).</summary>
    public enum DocumentSourceType
    {
        Asset = 1
    }
}
