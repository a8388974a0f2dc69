/*
 * Defines a response record that is stored as a SQLite row and serialized with Newtonsoft.Json,
 * plus a small id and label hint class. The constructor stamps the log time. Attributes keep the
 * respondee key and the two local flags out of JSON and the logger name out of the table.
 * Read-only properties format the record for display.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace ZENRIREN.XRest.Models
{
    public class XIssueResponse
    {
        #region Constructors
        
        public XIssueResponse()
        {
            // Local clock time; any value assigned after construction replaces it.
            DateLogged = DateTime.Now;
        }

        #endregion

        [PrimaryKey]
        public int IssueResponseKey { get; set; }
        // ReSharper disable once InconsistentNaming
        public int IssueKey { get; set; }
        public string Response { get; set; }
		public string ResponseHtml { get; set; }

        [JsonIgnore]
        public int RespondeeKey { get; set; }
        public int StatusKey { get; set; }

        public DateTime DateLogged { get; set; }
        public double EstCost { get; set; }

        [Ignore]
        public string LoggedByName { get; set; }

        [JsonIgnore]
        public bool IsUpdated { get; set; }
        [JsonIgnore]
        public bool IsLocked { get; set; }

        [JsonIgnore]
		public string DetailedInfo
		{
			get
			{
				return string.Format("{0} by {1}", DateLogged.ToString("dd MMM yyyy HH:mm"), LoggedByName);
			}
		}

        [JsonIgnore]
        public string StatusName
        {
            get
            {
              // Only status key 5 reads as Open; every other key, including 0, reads as Closed.
              return  StatusKey != 5   ? "Closed" : "Open";
            }
        }

        [JsonIgnore]
        public string NotesTruncated
        {
            get
            {
                if (!string.IsNullOrEmpty(Response))
                {
                    // Only the last CRLF is removed, so "a\r\n\r\n" becomes "a\r\n".
                    if (Response.EndsWith("\r\n")) // if the last 2 chars are 'new line' then remove them... 
                    {
                        return Response.Substring(0, Response.LastIndexOf("\r\n"));
                    }
                    return Response;
                }
                return Response;
            }
        }
    }

	public class XIssueHintForCompletion
	{
		public int Id { get; set; }
		public string Label { get; set; }
		public string Descripption { get; set; }

	}

}
