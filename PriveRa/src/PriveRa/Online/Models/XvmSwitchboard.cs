/*
 * Models a switchboard screen: the current settings plus a list of items. Each item has a title,
 * an icon and up to three labelled options, and an option is visible only when its label is set.
 * The sync flags are layered, so a pending initial sync hides the ordinary sync flag.
 */
using System;
using System.Collections.Generic;

namespace PriveRa.Online.Models
{
    public class XvmSwitchboard
    {
        public XSettings CurrentSettings { get; set; }
        public List<XSwitchboardItems> Items { get; set; }
    }

    public class XSwitchboardItems
    {
        /// <summary>
        /// Backing value for SyncNeeded, kept apart because the getter masks it.
        /// </summary>
        private bool _syncNeeded;

        public string Title { get; set; }
        /// <summary>
        /// Blank labels hide the option: null, "" or " " all give false.
        /// </summary>
        public bool Opt1Visible { get { return !String.IsNullOrWhiteSpace(Opt1Label); } }
        public string Opt1Label { get; set; }
        public int Opt1Value { get; set; }
        public bool Opt2Visible { get { return !String.IsNullOrWhiteSpace(Opt2Label); } }
        public string Opt2Label { get; set; }
        public int Opt2Value { get; set; }
        public bool Opt3Visible { get { return !String.IsNullOrWhiteSpace(Opt3Label); } }
        public string Opt3Label { get; set; }
        public int Opt3Value { get; set; }
        public string Icon { get; set; }
        public bool InitialSyncNeeded {get; set;}
        public bool SyncNeeded
        {
            // Reports the stored flag only when no initial sync is pending. InitialSyncNeeded true
            // with _syncNeeded true reads false; the stored value shows again once
            // InitialSyncNeeded is cleared.
            get {return InitialSyncNotNeeded && _syncNeeded;}
            set {_syncNeeded = value;}
        }

        public bool InitialSyncNotNeeded { get{ return !InitialSyncNeeded; } }

        public XSwitchboardItems()
        {
            InitialSyncNeeded = false;
            SyncNeeded = false;
        }
    }
}
