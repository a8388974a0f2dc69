/*
 * Plain data holder for an access token, its type and an expiry value.
 */
namespace RenriTec.Pages
{
    public class JWT
    {
        public string access_token { get; set; }

        public string token_type { get; set; }

        public int expires_in { get; set; }
    }
}
