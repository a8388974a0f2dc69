/*
 * Holds what a sync screen needs to choose between a first full sync, an incremental sync or
 * nothing: the stored sync records, the locally changed assets, notes, quantity changes and
 * documents, and a list of statistic rows that starts empty. The Boolean properties are computed
 * from the list counts on every read, so each list must be non-null whenever one of them is read.
 */
using System.Collections.Generic;
using PriveRa.Offline;
using PriveRa.Offline.Models;
using PriveRa.Online.Models;
using ZENRIREN.XRest.Models;
using Xamarin.Forms;

namespace RenriTec.ViewModels.AM
{
    public class XvmSync
    {
        public XvmSync( XSettings currentSettings, List<XSync> syncs, List<XAsset> changedAssets, List<XAssetNotes> changedNotes, List<XAssetQuantityChanges> changedDisposals, List<XAssetDocument> changedDocuments)
        {
            this.CurrentSettings = currentSettings;
            this.Syncs = syncs;
            this.ChangedAssets = changedAssets;
            this.ChangedNotes = changedNotes;
            this.ChangedDocuments = changedDocuments;
            this.ChangedDisposals = changedDisposals;

            this.Items = new List<StatisticItem>();
        }

        public XSettings CurrentSettings { get; set; }

        public List<StatisticItem> Items { get; set; }

        public List<XSync> Syncs { get; set; }

        public List<XAsset> ChangedAssets { get; set; }
        public List<XAssetNotes> ChangedNotes { get; set; }
        public List<XAssetDocument> ChangedDocuments { get; set; }
        public List<XAssetQuantityChanges> ChangedDisposals { get; set; }

        public bool InitialSyncNeeded => this.Syncs.Count == 0;

        public bool InitialSyncNotNeeded => !this.InitialSyncNeeded;

        /// <summary>
        /// Exactly one of InitialSyncNeeded, SyncNeeded and SyncNotNeeded is true. For example,
        /// with one sync record, 2 changed assets and 1 note the total is 3, which is above 0, so
        /// SyncNeeded is true. With no sync records only InitialSyncNeeded is true, whatever the
        /// changes.
        /// </summary>
        public bool SyncNeeded => !this.InitialSyncNeeded && (this.ChangedAssets.Count + this.ChangedNotes.Count + this.ChangedDisposals.Count + this.ChangedDocuments.Count > 0);

        public bool SyncNotNeeded => !this.InitialSyncNeeded && !this.SyncNeeded;
    }

    public class StatisticItem
    {
        public string Name { get; set; }
        public int CountNew { get; set; }

        public int CountUpdated { get; set; }

        /// <summary>
        /// A count of zero or below hides the matching figure.
        /// </summary>
        public bool ShowUpdated => this.CountUpdated > 0;
        public bool ShowNew => this.CountNew > 0;
    }
}
