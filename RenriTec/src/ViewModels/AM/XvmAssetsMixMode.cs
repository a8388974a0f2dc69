/*
 * Data for a mixed asset view. XvmAssetsMixMode holds a list of rows plus lists of assets and
 * audited assets, all created empty by its constructor. Each AssetsMixModeItem row has a key, a
 * title, an optional barcode and a type. IsAsset, IsItem and Icon are derived from that type, and
 * HasBarcode from the barcode text.
 */
using PriveRa.Offline;
using RenriTec.Pages.AM;
using System;
using System.Collections.Generic;

namespace RenriTec.ViewModels.AM
{
    public class XvmAssetsMixMode
    {
        #region CTOR
        public XvmAssetsMixMode()
        {
            this.Items = new List<AssetsMixModeItem>();
            this.Assets = new List<XAsset>();
            this.AssetsAudited = new List<XAsset>();
        }
        #endregion

        #region GET/SET
        public List<AssetsMixModeItem> Items { get; set; }
        public List<XAsset> Assets { get; set; }
        public List<XAsset> AssetsAudited { get; set; }
        #endregion

    }

    public class AssetsMixModeItem
    {
        #region CTOR
        public AssetsMixModeItem()
        {
            
        }
        #endregion

        #region GET/SET
        /// <summary>
        /// Nullable, so a row may carry no key.
        /// </summary>
        public int? ItemKey { get; set; }

        public string Title { get; set; }

        public string Barcode { get; set; }

        public AssetFilterTypes Type { get; set; }

        public bool IsAsset
        {
            get
            {
                return Type == AssetFilterTypes.Asset;
            }
        }

        /// <summary>
        /// Exact complement of IsAsset: every type other than Asset counts as an item.
        /// </summary>
        public bool IsItem
        {
            get
            {
                return Type != AssetFilterTypes.Asset;
            }
        }

        public bool HasBarcode
        {
            get
            {
                // True for any non-empty string, whitespace included; null or "" give false.
                return this.Barcode != null && !string.IsNullOrEmpty(this.Barcode);
            }
        }

        public string Icon
        {
            get
            {
                // Asset rows and any type not listed fall to the default icon; e.g. Department
                // gives tree.png, Asset gives pricetags.png.
                switch (Type)
                {
                    case AssetFilterTypes.AssetType:
                        return "puzzle_piece.png";  
                    case AssetFilterTypes.Location:
                        return "map_marker.png";
                    case AssetFilterTypes.Department:
                        return "tree.png";
                    default:
                        return "pricetags.png";
                }
            }
        }
        #endregion
    }
}
