/*
 * Holds one note on an activity record as read from JSON. It also has two display-only properties
 * that are not serialized: a timestamp-and-author line, and the note text with a trailing line
 * break removed.
 */
using System;
using Newtonsoft.Json;


namespace PriveRa.Online.Models
{
    public class XActivityNote
    {
        public int ActivityNotesKey { get; set; }
        public int ActivityRecordKey { get; set; }
        public string ActivityNotes{ get; set; }
        public string ActivityNotesHtml{ get; set; }
        public string OwnerFullName{ get; set; }
        public DateTime DOE { get; set; }

        [JsonIgnore]
        public string DetailedInfo {
            // Uses the current culture's month names, so output varies by device language.
            get { return string.Format("{0} by {1}", DOE.ToString("dd MMM yyyy HH:mm") , OwnerFullName); }
        }

        [JsonIgnore]
        public string ActivityNotesTruncated {
            get {
                if (!string.IsNullOrEmpty(ActivityNotes))
                {
                    // Removes only one trailing CRLF: "Fixed\r\n" gives "Fixed", but "a\r\n\r\n"
                    // gives "a\r\n". Null or empty text is returned as it is.
                    if (ActivityNotes.EndsWith("\r\n"))
                    {
                        return ActivityNotes.Substring(0, ActivityNotes.LastIndexOf("\r\n"));
                    }
                    else
                    {
                        return ActivityNotes;
                    }
                }
                else
                {
                    return ActivityNotes;
                }
            }
        }
        
    }
}
