/*
 * Holds the signed-in session as one SQLite row: the access and refresh tokens plus the current
 * user and property. UpdateFromXUserSettings copies the user and property fields from an XUser. It
 * leaves the tokens and the row key as they are, so stored tokens survive the update.
 */
using System;
using ZENRIREN.XRest.Models;
using SQLite;

namespace PriveRa.Online.Models
{
	public class XSettings
	{
        /// <summary>
        /// AutoIncrement lets SQLite assign the key when the row is inserted.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int SettingKey { get; set; }

        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }

        public int? CurrentPropertyKey { get; set; }
        public string CurrentPropertyName { get; set; }
        public int? CurrentPropertyDefaultUserKey { get; set; }
        public bool? CurrentPropertyAssetMgmtUniqueAssetID { get; set; }

        public int? CurrentUserKey { get; set; }
        public int CurrentUserAdminLevel { get; set; }
        public string CurrentUserFirstName { get; set; }
        public string CurrentUserLastName { get; set; }
        public string CurrentUserEmail { get; set; }
        public bool CurrentUserIsMultisite { get; set; }

        /// <summary>
        /// Trim drops the joining space when a name is missing: a null first name and "Lee" give
        /// "Lee".
        /// </summary>
        public string CurrentUserFullName { get { return string.Format("{0} {1}", this.CurrentUserFirstName, CurrentUserLastName).Trim(); } }

        public void UpdateFromXUserSettings(XUser user)
        {
            // A null user throws here, before any field has changed.
            CurrentUserEmail = user.Email;
            CurrentUserFirstName = user.FirstName;
            CurrentUserLastName = user.LastName;
            CurrentUserKey = user.UserKey;

            CurrentUserIsMultisite = user.IsMultisite;

            CurrentPropertyKey = user.PropertyKey;
            CurrentPropertyName = user.PropertyName;
            CurrentUserAdminLevel = user.AdminLevel;

            CurrentPropertyDefaultUserKey = user.PropertyDefaultUserKey;
            CurrentPropertyAssetMgmtUniqueAssetID = user.PropertyAssetMgmtUniqueAssetID;
        }
	}
}
