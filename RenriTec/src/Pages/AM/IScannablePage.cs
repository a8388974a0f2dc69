using System.Threading.Tasks;
using ZENRIREN.XRest;

namespace RenriTec.Pages.AM
{
    /// <summary>A page that takes the code ScanCustom read.</summary>
    public interface IScannablePage
    {
        bool IsComeFromScan { get; set; }
        Task<bool> SetAssetVisibleID(string code);
        Task<bool> SetSerialNumber(string code);
    }

    /// <summary>What a scan fills in.</summary>
    public enum ScanModes
    {
        AssetVisibleID, SerialNumber
    }

    /// <summary>What an asset list is filtered by.</summary>
    public enum AssetFilterTypes
    {
        Asset, AssetType, Location, Department
    }

    /// <summary>Audit entry kinds (Statuses.AuditSessionEntry) as stored in TypeOfAction.</summary>
    public static class AssetAuditSessionStatuses
    {
        public const int InAudit = (int)Statuses.AuditSessionEntry.NoAction;
        public const int Verified = (int)Statuses.AuditSessionEntry.MarkAsChecked;
        public const int LocationChanged = (int)Statuses.AuditSessionEntry.LocationChanged;
    }

    public static class AuditingType
    {
        public const int Edit = (int)Statuses.AuditSessionEntry.Inserted;
    }
}
