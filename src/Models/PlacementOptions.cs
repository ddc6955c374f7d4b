/*
 * Carries ten string properties about a call: its id, phone and line, its CRM entity and activity,
 * and its direction, state and list mode.
 */
namespace Brimero.Models
{
    public class PlacementOptions
    {
        public string CALL_ID { get; set; }

        public string PHONE_NUMBER { get; set; }

        public string LINE_NUMBER { get; set; }

        public string LINE_NAME { get; set; }

        public string CRM_ENTITY_TYPE { get; set; }

        public string CRM_ENTITY_ID { get; set; }

        public string CRM_ACTIVITY_ID { get; set; }

        public string CALL_DIRECTION { get; set; }

        public string CALL_STATE { get; set; }

        public string CALL_LIST_MODE { get; set; }
    }
}
