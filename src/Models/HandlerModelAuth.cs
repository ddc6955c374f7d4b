/*
 * Binds token fields whose snake_case names match the incoming keys directly.
 */
namespace Brimero.Models
{
    public class HandlerModelAuth
    {
        public string access_token { get; set; }
        public long expires_in { get; set; }
        public string refresh_token { get; set; }
    }
}
