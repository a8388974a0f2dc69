/*
 * Wraps one asset together with lists of asset types, departments and locations. The asset is the
 * one passed in, and the three lists start empty, not null.
 */
using PriveRa.Offline.Models;
using System.Collections.Generic;
namespace PriveRa.Offline
{
    public class XvmAsset
    {
        public XvmAsset(XAsset asset)
        {
            this.Asset = asset;
            AssetTypes = new List<XAssetType>();
            Departments = new List<XAssetDepartment>();
            Locations = new List<XLocation>();
        }

        public XAsset Asset { get; set; }
        public List<XAssetType> AssetTypes { get; set; }
        public List<XAssetDepartment> Departments { get; set; }
        public List<XLocation> Locations { get; set; }
    }
}
