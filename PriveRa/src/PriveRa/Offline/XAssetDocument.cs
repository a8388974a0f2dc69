/*
 * Describes a file attached to a record, stored as a SQLite row and serialized to JSON. The
 * parameterless constructor stamps the posting time as text in the REST library's date format and
 * sets a new GUID, an image/jpg type and the asset source type. The two-argument constructor
 * applies those defaults first and then sets the owning record key and property key.
 * DocumentSizeHuman turns the byte count into a short label.
 */
using System;
using ZENRIREN.XRest;
using ZENRIREN.XRest.Models;

using Newtonsoft.Json;

using PriveRa.Offline.Models;
namespace PriveRa.Offline
{
    public class XAssetDocument : IXSyncable
    {
        public XAssetDocument()
        {
            DatePosted = DateTime.Now.ToString(XRest.Settings.DateTimeFormat);
            GUID = Guid.NewGuid();
            Type = "image/jpg";
            SourceType = (int)DocumentSourceType.Asset;
            ResponseHtml = string.Empty;
        }

        public XAssetDocument(int sourceKey, int propertyKey)
            : this()
        {
            SourceKey = sourceKey;
            PropertyKey = propertyKey;
        }

        [SQLite.PrimaryKey]
        public int DocumentKey { get; set; }

        public int SourceKey { get; set; }

        public int SourceType { get; set; }

        public string Name { get; set; }

        public string DatePosted { get; set; }

        public string Type { get; set; }

        public long Size { get; set; }

        public Guid GUID { get; set; }

        [JsonIgnore]
        public string Fullpath{ get; set;}
        
        public string Url { get; set; }

        public string ResponseHtml { get; set; }

        /// <summary>
        /// Integer division picks the unit: 1572864 gives "1.5MB", 2048 gives "2KB", 500 gives
        /// "500B"; sizes of zero or below fall through to bytes.
        /// </summary>
        public string DocumentSizeHuman { get {if (Size / (1048576) > 0) // 1 MB
            {
                return string.Format("{0:#.##}MB", Size / (float)(1048576));

            }
            else if (Size / (1024) > 0) // 1 KB
            {
                return string.Format("{0:#.##}KB", Size / (float)(1024));

            }

            return string.Format("{0}B", Size);
            } }

        public int? PropertyKey { get; set; }

        /// <summary>
        /// Kept out of JSON, while DataBase64 is serialized.
        /// </summary>
        [JsonIgnore]
        public byte[] Data { get; set; }

        public string DataBase64 { get; set; }


        public bool IsUpdated { get; set; }
        public bool IsLocked { get; set; }
    }

}
