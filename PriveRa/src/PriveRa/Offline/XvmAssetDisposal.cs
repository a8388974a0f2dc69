/*
 * Defines two models for an asset's quantity changes: one holds a list of changes and the other a
 * single new change. Both keep the asset passed in. The single change starts at quantity zero,
 * with DateOfOperation set to now by its own constructor.
 */
using System.Collections.Generic;

namespace PriveRa.Offline
{
    public class XvmAssetDisposals
    {
        public XvmAssetDisposals(XAsset asset)
        {
            Disposals = new List<XAssetQuantityChanges>();
            Asset = asset;
        }

        public List<XAssetQuantityChanges> Disposals { get; set; }
        public XAsset Asset { get; set; }
    }

    public class XvmAssetDisposal
    {
        public XvmAssetDisposal(XAsset asset)
        {
            Disposal = new XAssetQuantityChanges();
            Asset = asset;
        }

        public XAssetQuantityChanges Disposal { get; set; }
        public XAsset Asset { get; set; }
    }
}
