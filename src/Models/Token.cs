/*
 * Holds an access token and a refresh token with their type, an expiry kept as a string and an
 * array of scopes.
 */
namespace velvoVel.Models
{
    public class Token
    {
        public decimal token_id { get; set; }
        public string token_type { get; set; }
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string[] scope { get; set; }
        public string refresh_Token { get; set; }
    }
}
