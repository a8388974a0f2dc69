/*
 * Shape of the OAuth2 token endpoint's JSON reply, which Json.NET matches through the snake_case
 * property names. A refresh attempt compares error against invalidRefreshTokenErr to decide that a
 * new login is needed.
 */
namespace RenriTec
{
    public class WebApiOauth2Ticket
    {
        public const string invalidAccessTokenMsg = "Authorization has been denied for this request.";
        public const string invalidRefreshTokenErr = "invalid_grant";
        public const string loginRequest = "user_login_needed";

        public string access_token { get; set; }
        public string token_type { get; set; }
        public string refresh_token { get; set; }
        public int? expires_in { get; set; }
        public string error { get; set; }
        public string messsage { get; set; }
    }
}
