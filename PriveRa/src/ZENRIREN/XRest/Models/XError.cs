/*
 * Records an exception as a SQLite row: where it happened, its message and stack trace with the
 * inner ones, and the user and property it relates to. The user and property are declared as
 * SQLiteNetExtensions foreign keys.
 */
using System;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ZENRIREN.XRest.Models
{
    public class XError
    {
        [PrimaryKey]
        public int ErrorKey { get; set; }
        public string Location { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string InnerMessage { get; set; }
        public string InnerStackTrace { get; set; }
        [ForeignKey(typeof(XUser))]
        public int UserKey { get; set; }
        [ForeignKey(typeof(XProperty))]
        public int PropertyKey { get; set; }
        public DateTime DOE { get; set; }
    }
}
