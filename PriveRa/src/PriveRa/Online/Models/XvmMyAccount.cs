using System;
using SQLite;

namespace PriveRa.Online.Models
{
    /// <summary>
    /// Model for the account screen, combining stored settings with app details.
    /// </summary>
    public class XvmMyAccount
    {
        public XSettings Settings { get; set; }

        public XAppSettings AppSettings { get; set; }

        /// <summary>
        /// The version of the app
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// The build number of the app
        /// </summary>
        public string BuildNumber { get; set; }

        /// <summary>
        /// The team email which can be changed per application variant
        /// </summary>
        public string TeamEmail { get; set; }

        /// <summary>
        /// The team telephone which can be changed per application variant
        /// </summary>
        public string TeamTelephone { get; set; }

        public bool ShowTorchSettings { get; set; } = true;
    }

	/// <summary>
	/// Device-local preferences stored in SQLite with an auto-incremented key. The torch is on by
	/// default.
	/// </summary>
	public class XAppSettings
    {
        public XAppSettings()
        {
            TorchOnWhenScan = true;
        }

        [SQLite.PrimaryKey,SQLite.AutoIncrement]
        public int AppSettingsKey { get; set; }

        public Boolean TorchOnWhenScan { get; set; }

    }

}
