/*
 * View model for an asset list. It holds the assets, the audited assets, asset types, departments,
 * locations, the current location and an audit-mode flag. The constructor creates every list and
 * the location, so a new instance holds empty lists and no null members. Setters only store the
 * value and raise no change notification. The count properties and LocationSelected are derived on
 * each read: the counts report 0 when a list has been set to null, and LocationSelected tests the
 * current location's key.
 */
using PriveRa.Offline;
using System.Collections.Generic;

namespace RenriTec.ViewModels.AM
{
    public class XvmAssetsList
    {
        #region CTOR
        public XvmAssetsList()
        {
            // Location starts as a new object rather than null, so LocationSelected depends on
            // that object's LocationKey.
            this.Location = new XLocation();
            this.Assets = new List<XAsset>();
            this.AssetsAudited = new List<XAsset>();
            this.AssetTypes = new List<XAssetType>();
            this.Departments = new List<XAssetDepartment>();
            this.Locations = new List<XLocation>();
        }
        #endregion

        #region Properties

        private List<XAsset> _Assets;
        private List<XAsset> _AssetsAudited;
        private List<XAssetDepartment> _Departments;
        private List<XLocation> _Locations;
        private XLocation _Location;
        /// <summary>
        /// Backing field for EnableAuditMode; it is false until set.
        /// </summary>
        private bool _EnableAuditMode;

        /// <summary>
        /// Gets the number of assets
        /// </summary>
        public int AssetsCount
        {
            get
            {
                // The setter accepts null, so a null list counts as 0; e.g. three assets give 3,
                // null gives 0.
                if (this.Assets == null)
                    return 0;
                return this.Assets.Count;
            }
        }

        /// <summary>
        /// Gets the number of audited assets
        /// </summary>
        public int AssetsAuditedCount
        {
            get
            {
                // Same rule as AssetsCount: null reports 0, otherwise the list's Count.
                if (this.AssetsAudited == null)
                    return 0;
                return this.AssetsAudited.Count;
            }
        }
        /// <summary>
        /// List of the assets
        /// </summary>
        public List<XAsset> Assets
        {
            get
            {
                return _Assets;
            }

            set
            {
                _Assets = value;
            }
        }

        public List<XAsset> AssetsAudited
        {
            get
            {
                return _AssetsAudited;
            }

            set
            {
                _AssetsAudited = value;
            }
        }

        /// <summary>
        /// List of locations
        /// </summary>
        public List<XLocation> Locations
        {
            get
            {
                return _Locations;
            }

            set
            {
                _Locations = value;
            }
        }

        /// <summary>
        /// List of departments
        /// </summary>
        public List<XAssetDepartment> Departments
        {
            get
            {
                return _Departments;
            }

            set
            {
                _Departments = value;
            }
        }

        /// <summary>
        /// Current location
        /// </summary>
        public XLocation Location
        {
            get
            {
                return this._Location;
            }

            set
            {
                this._Location = value;
            }
        }

        /// <summary>
        /// Current setting if audit mode is enabled
        /// </summary>
        public bool EnableAuditMode
        {
            get
            {
                return this._EnableAuditMode;
            }

            set
            {
                this._EnableAuditMode = value;
            }
        }

        public bool LocationSelected
        {
            get
            {
                // True only with a location whose key is above 0; e.g. null or key 0 gives false,
                // key 12 gives true.
                return this.Location != null && this.Location.LocationKey > 0;
            }
        }

        /// <summary>
        /// Types of assets that exist
        /// </summary>
        public List<XAssetType> AssetTypes;

        #endregion
    }
}
