/*
 * Defines two models built around a newly constructed XAssetNotes. The first pairs it with an
 * empty list of notes and the second with the asset passed in. Both start with a non-null note.
 */
using System.Collections.Generic;

namespace PriveRa.Offline
{
    public class XvmAssetNotes
    {
        public XvmAssetNotes()
        {
            Note = new XAssetNotes();
            AssetNotes = new List<XAssetNotes>();
        }

        public XAssetNotes Note { get; set; }
        public List<XAssetNotes> AssetNotes { get; set; }
    }

    public class XvmAssetNote
    {
        public XvmAssetNote(XAsset asset)
        {
            Note = new XAssetNotes();
            this.Asset = asset;
        }

        public XAssetNotes Note { get; set; }
        public XAsset Asset { get; set; }
    }
}
