/*
 * Carries an event name plus data and auth objects; @event escapes the keyword.
 */
namespace Brimero.Models
{
    public class HandlerModel
    {
        public string @event { get; set; }

        public HandlerModelData data { get; set; }

        public HandlerModelAuth auth { get; set; }
    }
}
