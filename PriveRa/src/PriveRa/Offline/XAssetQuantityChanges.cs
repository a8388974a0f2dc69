/*
 * Records a change to an asset's quantity as a SQLite row. Two display helpers build readable text
 * from the stored fields and are left out of JSON.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace PriveRa.Offline
{
    public class XAssetQuantityChanges : Models.IXSyncable
    {
        /// <summary>
        /// Starts at quantity zero and stamps DateOfOperation with the local time. DOE keeps
        /// DateTime.MinValue until it is set.
        /// </summary>
        public XAssetQuantityChanges()
        {
            Quantity = 0M;
            DateOfOperation = DateTime.Now;
        }

        [PrimaryKey]
        public int QuantityChangesKey { get; set; }
        public int UserKey { get; set; }
        public int AssetKey { get; set; }
        public int PropertyKey { get; set; }
        public DateTime DOE { get; set; }
        public String Description { get; set; }
        public decimal? DisposalProceeds { get; set; }
        public int Type { get; set; }
        public decimal Quantity { get; set; }
        public DateTime DateOfOperation { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsLocked { get; set; }
        
        /// <summary>
        /// Builds text such as "Quantity: 2", and appends " | Proceeds: 150.5" only when
        /// DisposalProceeds has a value. The numbers are formatted with the current culture.
        /// </summary>
        [JsonIgnore]
        public string DisposalInfo
        {
            get
            {
                string format = string.Format("Quantity: {0}", this.Quantity);

                if (this.DisposalProceeds.HasValue)
                {
                    return string.Format("{0} | Proceeds: {1}", format, this.DisposalProceeds.ToString());
                }

                return format;
            }
        }

        /// <summary>
        /// False for a null or empty Description. Text made only of whitespace still counts as a
        /// description.
        /// </summary>
        [JsonIgnore]
        public bool HasDescription
        {
            get { return (Description != null) && !string.IsNullOrEmpty(Description); }
        }
    }
}
