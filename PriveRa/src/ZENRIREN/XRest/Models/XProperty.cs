/*
 * Stores suppliers and properties as SQLite rows. XProperty keeps its identity and settings in the
 * table. Its activity counts and display helpers are marked [Ignore], so they are not stored.
 */
using System;
using SQLite;

namespace ZENRIREN.XRest.Models
{
    public class XSupplierRoot
    {
        [PrimaryKey]
        public int SupplierRootKey { get; set; }
        public string CompanyName { get; set; }
        public string Email { get; set; }
        public int? SupplierPropertyConnectionKey { get; set; }
    }

    public class XProperty
	{
		[PrimaryKey]
		public int PL1Key { get; set; }
		public Guid GUID { get; set; }
		public int? DefaultUserKey { get; set; }
		public string PL1Name { get; set; }
        public bool EnableEditIssueStayOnPage { get; set; }
        public bool CurrentlyLoggedIn { get; set; }

        [Ignore]
        public int ActivitiesOverdueCount { get; set; }

        [Ignore]
        public int ActivitiesDueIn4WeeksCount { get; set; }

        [Ignore]
        public int ActivitiesDueIn12WeeksCount { get; set; }

        /// <summary>
        /// Returns a new random value from 0 to 149 on each read, so two reads can differ.
        /// </summary>
        [Ignore]
        public int DueIn4WeeksRandCount
        {
            get
            {
                return new Random().Next(0, 150);
            }
        }

        [Ignore]
        public int DueIn12WeeksRandCount
        {
            get
            {
                return new Random().Next(0, 150);
            }
        }

        /// <summary>
        /// Draws a number from 0 to 9 on each read: an even draw gives "fa-building-o" and an odd
        /// draw gives "fa-users". The icon can therefore change between reads.
        /// </summary>
        [Ignore]
        public string Icon
        {
            get
            {
                int result = new Random().Next(0, 10);

                if (result % 2 == 0)
                {
                    return "fa-building-o";
                }
                else
                {
                    return "fa-users";
                }
            }
        }
    }
}
