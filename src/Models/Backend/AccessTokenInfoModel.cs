/*
 * Parses a token response JSON into the access token, its lifetime and the refresh token; Code is
 * never filled by parsing and must be set separately.
 */
using System.Dynamic;
using Newtonsoft.Json.Linq;

namespace Brimero.Models.Backend
{
    public class AccessTokenInfoModel
    {
        public AccessTokenInfoModel(string json)
        {
            JObject obj = JObject.Parse(json);

            AccessTokenInfo = (string)obj["access_token"];
            // The long cast throws when expires_in is absent or null, while the string casts just
            // yield null.
            ExpiresIn = (long)obj["expires_in"];
            RefreshTokenInfo = (string)obj["refresh_token"];
        }
        public string AccessTokenInfo { get; set; }
        public long ExpiresIn { get; set; }
        public string RefreshTokenInfo { get; set; }
        public string Code { get; set; }
    }
}
