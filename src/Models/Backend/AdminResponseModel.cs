/*
 * Holds a single boolean result flag read from a response.
 */
namespace Brimero.Models.Backend
{
    public class AdminResponseModel
    {
        public bool result { get; set; }
    }
}
