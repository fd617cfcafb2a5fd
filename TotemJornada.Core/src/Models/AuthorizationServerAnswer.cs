/*
 * Holds the fields of an OAuth 2.0 token endpoint response, success or error, as strings.
 */
namespace TotemJornada.Core.Models
{
    public class AuthorizationServerAnswer
    {
        public string access_token { get; set; }

        public string expires_in { get; set; }

        public string token_type { get; set; }

        public string error { get; set; }

        public string error_description { get; set; }
    }
}
