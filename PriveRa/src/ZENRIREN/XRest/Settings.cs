/*
 * Holds shared static settings and the enums used by the sync envelopes, app identification and
 * user levels.
 */
namespace ZENRIREN.XRest
{
    public class Settings
    {
        public Settings()
        {
        }

        public static string AppKey = "<APP_KEY>";
        /// <summary>
        /// Date format string: two-digit day, abbreviated month name, four-digit year, then hours
        /// and minutes on a 24-hour clock.
        /// </summary>
        public static string DateTimeFormat = "dd MMM yyyy HH:mm";

        /// <summary>
        /// Many names are aliases for the first four values. mobileDevApp continues numbering from
        /// Assets, so it is 4 and patientPledgeApp is 5.
        /// </summary>
        public enum AppNames
        {
            All, Activities, Issues, Assets,
            None = All, Every = All, Asset = Assets, mobileLiveApp = All, xVikingWaterMgmt = All,
            xVikingPlanning = Activities, xVikingPlasant = Issues, xVikingAssetMgmt = Assets,
            mobileDevApp, patientPledgeApp
        }

        /// <summary>
        /// Values run from SendFromDevice at 0 to Error_Synchronization at 7. The later names are
        /// aliases, so Success equals Ok and Draft equals SendFromDevice.
        /// </summary>
        public enum SyncStatus
        {
            SendFromDevice, Ok, Invalid_SecurityCode, Invalid_Password, User_Not_Active, Invalid_SyncData,
            Invalid_PropertyForUser, Error_Synchronization,
            Processing = SendFromDevice, Draft = SendFromDevice, Success = Ok,
            NotSecure = Invalid_SecurityCode, InvalidToken = Invalid_SecurityCode
        }

        /// <summary>
        /// Numbering starts at 1, from Login at 1 to Asset at 4, so 0 is not a named value.
        /// </summary>
        public enum SyncType
        {
            Login = 1, Basic, Main, Asset,
            BasicInfo = Basic, FullSync = Main
        }

        public enum AdminLevel
        {
            Supplier = 5, IssuesOnly = 10, Basic = 15, Standard = 20, Admin = 30, SuperAdmin = 40
        }
    }
}
