/*
 * Records an asset together with a reason type, a free-text note and an event time, as a subclass
 * of XAsset so it shares its columns. The copy constructor first runs this(), which runs the base
 * defaults and sets EventDate, then overwrites the key, title, cost, quantity and classification
 * fields from the given asset.
 */
using System;
using SQLite;
using PriveRa.Offline.Models;

namespace PriveRa.Offline
{
    public class XAssetNotSynced : XAsset
    {
        public XAssetNotSynced()
            : base()
        {
            this.EventDate = DateTime.Now;
        }

        public XAssetNotSynced(XAsset asset, string type, string note)
            : this()
        {
            // Fields not copied here, such as GUID, SerialNumber, Notes and the dates, keep the
            // base constructor's defaults, so the copy gets its own new GUID.
            this.AssetKey = asset.AssetKey;
            this.Title = asset.Title;
            this.Description = asset.Description;
            this.AssetVisibleID = asset.AssetVisibleID;
            this.TotalCostCalculated = asset.TotalCostCalculated;
            this.UnitCost = asset.UnitCost;
            this.Quantity = asset.Quantity;
            this.PropertyKey = asset.PropertyKey;
            this.AssetTypeKey = asset.AssetTypeKey;
            this.LocationKey = asset.LocationKey;
            this.DepartmentKey = asset.DepartmentKey;
            this.CategoryKey = asset.CategoryKey;
            this.AssetTypeFullName = asset.AssetTypeFullName;
            this.LocationFullName = asset.LocationFullName;
            this.ReasonType = type;
            this.ReasonNote = note;
        }

        public string ReasonType { get; set; }
        public string ReasonNote { get; set; }
        public DateTime EventDate { get; set; }
    }
}
