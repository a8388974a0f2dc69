/*
 * Defines the asset sync envelope: the XSync header plus lists of asset records, a reset flag and
 * an error count, with GetBase to get back a plain header. It also defines the app version
 * payload.
 */
using System.Collections.Generic;
using PriveRa.Offline;
using ZENRIREN.XRest;
using ZENRIREN.XRest.Models;

namespace PriveRa.Offline.Models
{
    public class XvmAssetSync : XSync
    {
        /// <summary>
        /// Neither constructor creates these lists, so each one is null until assigned.
        /// </summary>
        public List<XAsset> Assets { get; set; }
        public List<XLocation> Locations { get; set; }
        public List<XAssetType> AssetTypes { get; set; }
        public List<XAssetDepartment> AssetDepartments { get; set; }
        public List<XAssetQuantityChanges> QuantityChanges { get; set; }
        public List<XAssetNotes> AssetNotes { get; set; }
        public List<XAssetDocument> AssetDocuments { get; set; }
        public List<XAssetDescAssetTypeQuestions> DescAssetTypeQuestions { get; set; }
        public List<XAssetDescAnswer> DescAnswers { get; set; }
        public List<XAssetDescQuestion> DescQuestions { get; set; }
        public List<XAssetAuditSessions> AuditSessions { get; set; }
        public List<XAssetAuditSessionEntries> AuditSessionEntries { get; set; }
        public List<XAssetNotSynced> AssetsNotSynced { get; set; }
        public bool InvokeSyncReset { get; set; }
        public int ErrorsAfterSync { get; set; }

        public XvmAssetSync()
        {

        }

        public XvmAssetSync(XSync copy) : base(copy)
        {

        }

        /// <summary>
        /// Builds a new plain XSync with the copy constructor. This drops every asset list and flag
        /// and keeps the header fields except SyncKey.
        /// </summary>
        public XSync GetBase()
        {
            return new XSync(this);
        }
    }

    public class XvmVersion
    {
        public string Version { get; set; }
        public string BuildNumber { get; set; }
        public Settings.AppNames AppName { get; set; }
        public string OS { get; set; }
    }
}
