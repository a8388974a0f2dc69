/*
 * Defines the sync envelopes passed between device and server and the payloads they carry. XSync
 * is the header: a new Guid for each new instance, device details, status and type stored as ints
 * behind enum-typed properties, and server and client times. Each XvmSync subclass pairs that
 * header with a Data payload, and its copy constructor reuses a received header while starting
 * with an empty payload. The payloads build on each other: XvmBase has property lists,
 * XvmBasicInfo adds suppliers, statuses, categories, users and links, and XvmMain adds issues and
 * responses. Every payload list starts empty, not null.
 */
using System;
using System.Collections.Generic;
using ZENRIREN.XRest;
using ZENRIREN.XRest.Models;
using SQLite;

namespace PriveRa.Offline.Models
{
    public class XSync
    {
        [PrimaryKey]
        public int SyncKey { get; set; }

        /// <summary>
        /// Only this constructor generates a new SyncGuid. The copy constructor takes the Guid from
        /// its source, so a copy keeps the same identity.
        /// </summary>
        public XSync()
        {
            SyncGuid = Guid.NewGuid();
        }

        public Guid SyncGuid { get; set; }
        public string DeviceId { get; set; }
        public string DeviceInfo { get; set; }

        /// <summary>
        /// Typed view over StatusKey: reading casts the stored int to SyncStatus, and writing
        /// stores the enum's int. With the enum's numbering, StatusKey 1 reads as Ok and 0 as
        /// SendFromDevice.
        /// </summary>
        public Settings.SyncStatus Status
        {
            get { return (Settings.SyncStatus) StatusKey; }
            set { this.StatusKey = (int) value; }
        }

        /// <summary>
        /// StatusKey and TypeKey are public fields, not properties, and the enum properties read
        /// and write them.
        /// </summary>
        public int StatusKey;

        /// <summary>
        /// Uses the same int-backed pattern for the sync type. A new instance has TypeKey 0, which
        /// matches no named SyncType member because that enum starts at Login = 1.
        /// </summary>
        public Settings.SyncType Type
        {
            get { return (Settings.SyncType) TypeKey; }
            set { this.TypeKey = (int) value; }
        }

        public int TypeKey;
        public DateTime? ServerTime { get; set; }
        public DateTime ClientTime { get; set; }
        public DateTime? PreviousSyncServerTime { get; set; }
        public int? UserKey { get; set; }
        public int PropertyKey { get; set; }

        /// <summary>
        /// Kept out of the SQLite table by [Ignore], and null unless assigned.
        /// </summary>
        [Ignore]
        public List<XError> Errors { get; set; }

        /// <summary>
        /// Copies the header fields except SyncKey, which stays 0. Errors is assigned by reference,
        /// so the copy and the source share one list.
        /// </summary>
        public XSync(XSync copy)
        {
            this.ClientTime = copy.ClientTime;
            this.DeviceId = copy.DeviceId;
            this.DeviceInfo = copy.DeviceInfo;
            this.Errors = copy.Errors;
            this.PreviousSyncServerTime = copy.PreviousSyncServerTime;
            this.ServerTime = copy.ServerTime;
            this.Status = copy.Status;
            this.SyncGuid = copy.SyncGuid;
            this.Type = copy.Type;
            this.UserKey = copy.UserKey;
            this.PropertyKey = copy.PropertyKey;
        }
    }

    public class XvmSyncLogin : XSync
    {
        public XvmSyncLogin()
        {
            Data = new XvmLogin();
        }

        /// <summary>
        /// Keeps the header from copy but starts with a new, empty XvmLogin payload.
        /// </summary>
        public XvmSyncLogin(XSync copy) : base(copy)
        {
            Data = new XvmLogin();
        }

        public XvmLogin Data { get; set; }
    }
    public class XvmSyncBasic : XSync
    {
        public XvmSyncBasic()
        {
            Data = new XvmBasicInfo();
        }

        public XvmSyncBasic(XSync copy) : base(copy)
        {
            Data = new XvmBasicInfo();
        }

        public XvmBasicInfo Data { get; set; }
    }
    public class XvmSyncMain : XSync
    {
        public XvmSyncMain()
        {
            Data = new XvmMain();
        }

        public XvmSyncMain(XSync copy) : base(copy)
        {
            Data = new XvmMain();
        }

        public XvmMain Data { get; set; }
    }
    /// <summary>
    /// The constructor creates a new XUser, so User is not null after construction.
    /// </summary>
    public class XvmLogin : XvmBase
    {
        public XvmLogin()
        {
            User = new XUser();
        }

        public XUser User { get; set; }
    }
    public class XvmBasicInfo : XvmBase
    {
        public XvmBasicInfo()
        {
            Suppliers = new List<XSupplierRoot>();
            Statuses = new List<XStatus>();
            IssueCategories = new List<XIssueCategory>();
            Users = new List<XUser>();
            MultiProperties = new List<XUserPropertyLink>();
            IssueCategory_UserLinks = new List<XIssueCategory_UserLink>();
        }

        public List<XSupplierRoot> Suppliers { get; set; }
        public List<XStatus> Statuses { get; set; }
        public List<XIssueCategory> IssueCategories { get; set; }
        public List<XUser> Users { get; set; }
        public List<XUserPropertyLink> MultiProperties { get; set; }
        public List<XIssueCategory_UserLink> IssueCategory_UserLinks { get; set; }
    }
    /// <summary>
    /// Inherits the lists of XvmBasicInfo and XvmBase, so a full payload carries all of them plus
    /// issues and issue responses.
    /// </summary>
    public class XvmMain : XvmBasicInfo
    {
        public XvmMain()
        {
            Issues = new List<XIssue>();
            IssueResponses = new List<XIssueResponse>();
        }

        public List<XIssue> Issues { get; set; }
        public List<XIssueResponse> IssueResponses { get; set; }
    }

    public class XvmBase
    {
        public XvmBase()
        {
            Properties = new List<XProperty>();
            UserPropertyLinks = new List<XUserPropertyLink>();
        }

        public List<XProperty> Properties { get; set; }
        public List<XUserPropertyLink> UserPropertyLinks { get; set; }
    }
}
