/*
 * Holds one asset record that is stored as a SQLite row and serialized to JSON, and tracks whether
 * it must go out in a sync. A new asset starts with current timestamps, a quantity of 1 and a
 * fresh GUID. A negative AssetKey, together with the IsUpdated flag, decides IsSyncNeeded.
 * Attached documents live only in memory: SQLite and JSON both skip the list, and it is created on
 * the first add.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using PriveRa.Offline.Models;
using SQLite;


namespace PriveRa.Offline
{
    public class XAsset : IXSyncable
    {

        #region ctor
        public XAsset()
        {
            DateTime now = DateTime.Now;
            DatePurchased = DOE = DateTime.Now;
            LastUpdated = LastChecked = now;
            Quantity = 1M;
            GUID = Guid.NewGuid();
        }
        #endregion

        [SQLite.PrimaryKey]
        public int AssetKey { get; set; }
        public string Title { get; set; }
        public string AssetVisibleID { get; set; }
        public string Description { get; set; }
        public DateTime DOE { get; set; }
        public decimal? TotalCostCalculated { get; set; }
        public decimal? UnitCost { get; set; }
        public decimal Quantity { get; set; }

        public int PropertyKey { get; set; }

        public int AssetTypeKey { get; set; }
        public string AssetTypeFullName { get; set; }

        public int? CategoryKey { get; set; }

        public int? LocationKey { get; set; }
        public string LocationFullName { get; set; }

        public int? DepartmentKey { get; set; }

        public string DisposalInfo { get; set; }

        public Guid? GUID { get; set; }

        public bool Archived { get; set; }
        public string QRCode { get; set; }
        public int? Bookable { get; set; }
        public string SerialNumber { get; set; }
        public string Notes { get; set; }
        public decimal? LifeExpected { get; set; }
        public decimal? LifeExpectedCalculated { get; set; }
        public DateTime? WarrantyEndDate { get; set; }
        public DateTime? LastChecked { get; set; }
        public DateTime DatePurchased { get; set; }
        public DateTime? LastUpdated { get; set; }
        /// <summary>
        /// Flag when asset is not needed anymore but we still need to track the asset on server.
        /// After sync we can delete the asset, even it is new.
        /// </summary>
        public bool NotInUse { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsLocked { get; set; }

        [JsonIgnore]
        public bool IsNew 
        { 
            // Only keys below zero count as new: -3 gives true, while 0 and 5 give false.
            get { return AssetKey < 0; }
        }

        [JsonIgnore]
        public bool IsSyncNeeded 
        { 
            // Key 12 with IsUpdated false gives false; key -1 gives true whatever IsUpdated holds.
            get { return IsNew || IsUpdated; }
        }

        /// <summary>
        /// Not a column and not in JSON, so an asset read from SQLite or JSON has this as null
        /// until AddAssetDocument runs.
        /// </summary>
        [JsonIgnore, SQLite.Ignore]
        public List<XAssetDocument> AssetDocuments {get;set;}

        public void AddAssetDocument(XAssetDocument document)
        {
            // No constructor creates the list, so it is made on first use here.
            if (AssetDocuments == null)
                AssetDocuments = new List<XAssetDocument>();

            AssetDocuments.Add(document);
        }
        
    }

}
