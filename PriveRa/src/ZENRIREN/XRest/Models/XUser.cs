/*
 * Defines user records and file attachments. XUserBase holds the core user columns, and XUser
 * extends it with property details, credentials and name parts. FullName joins the name parts for
 * display and is left out of JSON. XDocument carries a file name and its contents as Base64 text,
 * and derives the extension from the name when none has been set.
 */
using SQLite;
using Newtonsoft.Json;
using SQLiteNetExtensions.Attributes;

namespace ZENRIREN.XRest.Models
{
    public class XUserBase
    {
        [PrimaryKey]
        public int UserKey { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public bool AllowAssignToIssueOnly { get; set; }
        public int AdminLevel { get; set; }
    }

    public class XDocument
    {
        string _Extension;
        public string Name { get; set; }
        public string Data { get; set; }
        /// <summary>
        /// When no extension has been set, returns the end of the name from the last dot, including
        /// the dot: "report.final.pdf" gives ".pdf". A name with no dot, or whose only dot is the
        /// first character, returns the unset value instead. Name must not be null on this path.
        /// </summary>
        public string Extension
        {
            get
            {
                if (string.IsNullOrEmpty(_Extension))
                {
                    if (Name.Length > 0 && Name.LastIndexOf('.') > 0)
                    {
                        return Name.Substring(Name.LastIndexOf('.'), (Name.Length - Name.LastIndexOf('.')));
                    }
                }

                return _Extension;
            }
            set
            {
                _Extension = value;
            }
        }
        public System.DateTime DOE { get; set; }
        /// <summary>
        /// DOE is stamped with the local time at construction, and the two-argument constructor
        /// keeps that stamp.
        /// </summary>
        public XDocument()
        {
            DOE = System.DateTime.Now;
        }
        public XDocument(string fileName, string fileData) : this()
        {
            Data = fileData;
            Name = fileName;
        }
        /// <summary>
        /// Decodes Data from Base64 on every read. Null Data or text that is not valid Base64
        /// throws an exception.
        /// </summary>
        [JsonIgnore]
        public byte[] DataArray
        {
            get
            {
                return System.Convert.FromBase64String(Data);
            }
        }
    }
    public class XUser : XUserBase
    {
        public string GUID { get; set; }
        [ForeignKey(typeof(XProperty))]
        public int PropertyKey { get; set; }
        public string PropertyName { get; set; }
        public int? PropertyDefaultUserKey { get; set; }
        public bool? PropertyAssetMgmtUniqueAssetID { get; set; }
        public string Password { get; set; }
        public string PasswordHash { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool IsMultisite { get; set; }
        public bool IsActive { get; set; }
        public bool CurrentlyLoggedIn { get; set; }
        /// <summary>
        /// Null name parts become empty strings before joining, and the result is trimmed. For
        /// example, FirstName "Ann" with a null LastName gives "Ann".
        /// </summary>
        [JsonIgnore]
        public string FullName { get { return string.Format("{0} {1}", FirstName ?? string.Empty, LastName ?? string.Empty).Trim(); } }
    }
}
