/*
 * Result of a web API call: the raw HTTP response, its body text, and a status that starts as Ok
 * with RequireLogin false until the calling code marks a failure.
 */
using System.Net.Http;

namespace RenriTec
{
    public class WebApiResponse
    {
        public WebApiResponse()
        {
            this.Status = Statuses.Ok;
            this.RequireLogin = false;
        }

        public HttpResponseMessage Response { get; set; }
        public bool RequireLogin { get; set; }
        public string ResponseContent { get; set; }

        public Statuses Status { get; set; }

        public enum Statuses
        {
            Ok = 1,

            RequireLogin = 2,

            Error = 3
        }
    }
}
