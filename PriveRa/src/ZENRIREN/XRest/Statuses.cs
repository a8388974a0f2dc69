/*
 * Defines status enums for audit entries, logins and sync checks. AuditSessionEntry runs from
 * NoAction at 0 to Removed at 4. Login starts at 1, and its names carry the same numbers as the
 * matching SyncStatus members.
 */
namespace ZENRIREN.XRest
{
    public class Statuses
    {
        public Statuses()
        {
        }

        public enum AuditSessionEntry
        {
            NoAction, MarkAsChecked, Inserted, LocationChanged, Removed
        }

        public enum Login
        {
            Ok = 1, Invalid_SecurityCode, Invalid_Password, User_Not_Active
        }

        public enum Sync
        {
            Ok = 1, Invalid_SecurityCode, Invalid_Guid
        }
    }
}
