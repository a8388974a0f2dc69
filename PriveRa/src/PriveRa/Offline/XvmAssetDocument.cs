/*
 * Defines two models built around a newly constructed XAssetDocument. The first pairs it with an
 * empty list of documents and the second with the asset passed in. Nothing is filled beyond
 * creating these objects, so neither model has a null member right after construction.
 */
using System.Collections.Generic;
namespace PriveRa.Offline
{
    public class XvmAssetDocuments
    {
        public XvmAssetDocuments()
        {
            Document = new XAssetDocument();
            AssetDocuments = new List<XAssetDocument>();
        }

        public XAssetDocument Document { get; set; }
        public List<XAssetDocument> AssetDocuments { get; set; }
    }

    public class XvmAssetDocument
    {
        public XvmAssetDocument(XAsset asset)
        {
            Document = new XAssetDocument();
            this.Asset = asset;
        }

        public XAssetDocument Document { get; set; }
        public XAsset Asset { get; set; }
    }
}
